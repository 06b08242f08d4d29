/*
 * Exercises TcgCryptoServiceProvider key generation, loading, binding, signing and random
 * generation against the platform key store. Each test makes its key under a unique name from
 * NewKeyName, so containers never collide between tests. A provider must have a key generated or
 * loaded before Bind, UnBind, SignHash or VerifyHash are called. Usage flags are passed to
 * GenerateKey as raw integers and compared with what the provider reports afterwards.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Wave.TCG.ClientServices.Tests
{
	public class CryptoServiceProviderTests : TcgTest
	{
		/// <summary>
		/// Raw usage flags passed to GenerateKey and compared with the reported Usage; 0x80 in the
		/// refusal test is none of these and so counts as an unknown usage.
		/// </summary>
		private const int SIGNING = 0x20, BIND = 0x200, LEGACY = 0x400, QUOTE = 0x800, SEAL = 0x1000;

		/// <summary>
		/// Each row is the usage asked for, the key size, the usage the provider then reports, and
		/// the key number it files the key under. A quote key comes back as a signing key (QUOTE
		/// in, SIGNING out) in the signature slot, while bind, seal and legacy keys take the
		/// exchange slot.
		/// </summary>
		[Theory]
		[InlineData(SIGNING, 1024, SIGNING, TcgCryptoServiceProvider.KEY_SIGNATURE)]
		[InlineData(QUOTE, 1024, SIGNING, TcgCryptoServiceProvider.KEY_SIGNATURE)]
		[InlineData(BIND, 1024, BIND, TcgCryptoServiceProvider.KEY_EXCHANGE)]
		[InlineData(SEAL, 2048, SEAL, TcgCryptoServiceProvider.KEY_EXCHANGE)]
		[InlineData(LEGACY, 512, LEGACY, TcgCryptoServiceProvider.KEY_EXCHANGE)]
		public void GenerateKeyReportsTheKey(int usage, int size, int reportedUsage, int keyNumber)
		{
			string name = NewKeyName();
			TcgCryptoServiceProvider csp = new TcgCryptoServiceProvider();
			// Arguments are name, size, usage, storage type, migratory and a final false flag;
			// only the bind row asks for a migratory key, and Migratory is checked against the
			// same usage == BIND expression.
			csp.GenerateKey(name, size, usage, TcgCryptoServiceProvider.KEY_STORE_SYSTEM, usage == BIND, false);

			Assert.Equal(name, csp.Name);
			// A generated key gets a non-empty UUID, which other tests use to find, load or remove
			// it.
			Assert.NotEqual(Guid.Empty, csp.UUID);
			Assert.Equal(size, csp.Length);
			Assert.Equal(reportedUsage, csp.Usage);
			Assert.Equal(keyNumber, csp.KeyNumber);
			Assert.Equal(TcgCryptoServiceProvider.KEY_STORE_SYSTEM, csp.StorageType);
			Assert.Equal(usage == BIND, csp.Migratory);
		}

		[Fact]
		public void GenerateKeyRefusesUnknownUsageAndStorageKeysOfOtherSizes()
		{
			TcgCryptoServiceProvider csp = new TcgCryptoServiceProvider();
			// Both calls must fail: the first with an unknown usage, the second with a
			// storage-usage key at 1024 bits.
			Assert.Throws<CryptographicException>(() => csp.GenerateKey(NewKeyName(), 1024, 0x80, 1, false, false));
			Assert.Throws<CryptographicException>(() => csp.GenerateKey(NewKeyName(), 1024, TcgCryptoServiceProvider.KEY_USAGE_STORAGE, 1, false, false));
		}

		[Fact]
		public void GenerateKeyRefusesANameInUseAndKeepsItsContainer()
		{
			string name = NewKeyName();
			TcgCryptoServiceProvider csp = new TcgCryptoServiceProvider();
			csp.GenerateKey(name, 1024, BIND, 1, false, false);
			Guid uuid = csp.UUID;

			// A second provider asking for the same name must fail with HRESULT 0x8009000F, the
			// CryptoAPI code for an object that already exists.
			CryptographicException e = Assert.Throws<CryptographicException>(() => new TcgCryptoServiceProvider().GenerateKey(name, 1024, BIND, 1, false, false));
			Assert.Equal(unchecked((int)0x8009000F), e.HResult);
			// A request refused before the container is opened leaves it too.
			Assert.Throws<CryptographicException>(() => new TcgCryptoServiceProvider().GenerateKey(name, 1024, TcgCryptoServiceProvider.KEY_USAGE_STORAGE, 1, false, false));

			// Loading by name afterwards still yields the first key's UUID, so neither refused
			// request replaced or removed the container.
			TcgCryptoServiceProvider loaded = new TcgCryptoServiceProvider();
			loaded.LoadKey(name, TcgCryptoServiceProvider.KEY_EXCHANGE);
			Assert.Equal(uuid, loaded.UUID);
		}

		[Fact]
		public void LoadKeyFindsAGeneratedKeyAndRefusesAnUnknownName()
		{
			string name = NewKeyName();
			TcgCryptoServiceProvider csp = new TcgCryptoServiceProvider();
			// The fifth argument is true, so this key is migratory and the loaded copy must report
			// it.
			csp.GenerateKey(name, 1024, SIGNING, 1, true, false);

			TcgCryptoServiceProvider loaded = new TcgCryptoServiceProvider();
			loaded.LoadKey(name, TcgCryptoServiceProvider.KEY_SIGNATURE);
			Assert.Equal(csp.UUID, loaded.UUID);
			Assert.Equal(SIGNING, loaded.Usage);
			Assert.True(loaded.Migratory);
			// A key number the container does not hold is refused too.
			Assert.Throws<CryptographicException>(() => loaded.LoadKey(name, TcgCryptoServiceProvider.KEY_EXCHANGE));
			// A name no key was generated under has no container, so loading it throws.
			Assert.Throws<CryptographicException>(() => loaded.LoadKey(NewKeyName(), TcgCryptoServiceProvider.KEY_SIGNATURE));
		}

		[Fact]
		public void BindThenUnBindGivesTheDataBack()
		{
			byte[] data = Encoding.UTF8.GetBytes("bound secret");
			TcgCryptoServiceProvider csp = new TcgCryptoServiceProvider();
			// Before any key is generated or loaded, Bind throws with this exact message.
			CryptographicException e = Assert.Throws<CryptographicException>(() => csp.Bind(data));
			Assert.Equal("No key has been loaded", e.Message);

			csp.GenerateKey(NewKeyName(), 1024, BIND, 1, false, false);
			byte[] bound = csp.Bind(data);
			// Bound output must differ from the input, and UnBind with the same key must return
			// the original bytes.
			Assert.NotEqual(data, bound);
			Assert.Equal(data, csp.UnBind(bound));
		}

		[Fact]
		public void SignHashThenVerifyHash()
		{
			TcgCryptoServiceProvider csp = new TcgCryptoServiceProvider();
			csp.GenerateKey(NewKeyName(), 1024, SIGNING, 1, false, false);
			// SignHash takes an already computed SHA-1 digest plus the algorithm name, not the raw
			// data.
			byte[] hash = SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes("signed"));
			byte[] signature = csp.SignHash(hash, "SHA1");

			Assert.True(csp.VerifyHash(hash, "SHA1", signature));
			// Flipping the low bit of the first digest byte must make verification fail.
			hash[0] ^= 1;
			Assert.False(csp.VerifyHash(hash, "SHA1", signature));
		}

		[Fact]
		public void GenerateRandomGivesBytesAndKeepsTheLoadedKey()
		{
			string name = NewKeyName();
			TcgCryptoServiceProvider csp = new TcgCryptoServiceProvider();
			csp.GenerateKey(name, 1024, BIND, 1, false, false);

			byte[] first = csp.GenerateRandom(32);
			Assert.Equal(32, first.Length);
			// Two 32-byte draws are expected to differ, and drawing random bytes must leave the
			// loaded key in place, as Name still shows.
			Assert.NotEqual(first, csp.GenerateRandom(32));
			Assert.Equal(name, csp.Name);
		}
	}
}
