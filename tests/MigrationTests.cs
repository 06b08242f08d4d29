/*
 * Covers key migration through TcgMigrationProvider against a local archive file. Keys are
 * generated migratory in the user store, written to an archive by Migrate, taken off the platform
 * with RemoveKey, and restored by Import or ImportWithNewGuid. With no configured URL the archive
 * lands in the working directory as DefaultArchive; WriteConfig points it at a per-test temp file
 * instead. Also covers seal, quote, load by UUID and the policy check on overriding the authority
 * URL.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace Wave.TCG.ClientServices.Tests
{
	public class MigrationTests : TcgTest
	{
		private const int BIND = 0x200;
		/// <summary>
		/// Where Migrate writes when no authority URL is configured, as the default-archive test
		/// checks with File.Exists.
		/// </summary>
		private static readonly string DefaultArchive = Environment.CurrentDirectory + "\\FabrikamKeyArchive.xml";
		/// <summary>
		/// A fresh temp path for each test instance, so a configured-archive test never reads
		/// another test's packages.
		/// </summary>
		private readonly string archive = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");

		public override void Dispose()
		{
			base.Dispose();
			// File.Delete does not throw for an absent file, so both paths are deleted whichever
			// one the test used.
			File.Delete(DefaultArchive);
			File.Delete(archive);
		}

		private static TcgCryptoServiceProvider NewKey(string name, int usage, int size)
		{
			TcgCryptoServiceProvider csp = new TcgCryptoServiceProvider();
			// Keys are made migratory (true) in the user store so that every test in this class
			// can pass them to Migrate.
			csp.GenerateKey(name, size, usage, TcgCryptoServiceProvider.KEY_STORE_USER, true, false);
			return csp;
		}

		/// <summary>
		/// Takes the key off the platform, as on a machine the backup is restored to.
		/// </summary>
		private static void RemoveKey(Guid uuid)
		{
			// Finds the key's entry in the trusted key collection by its UUID string and removes
			// it; after this, LoadKey by name throws until the key is imported again.
			MigrationManager.ITrustedKeyCollection keys = new MigrationManager.CManagerClass().GetTrustedKeyCollection();
			keys.Remove(keys.Find(uuid.ToString()));
		}

		private static TcgCryptoServiceProvider Load(string name, int keyNumber)
		{
			TcgCryptoServiceProvider csp = new TcgCryptoServiceProvider();
			csp.LoadKey(name, keyNumber);
			return csp;
		}

		[Fact]
		public void LoadKeyByUuid()
		{
			string name = NewKeyName();
			TcgCryptoServiceProvider csp = NewKey(name, BIND, 1024);

			TcgCryptoServiceProvider loaded = new TcgCryptoServiceProvider();
			// Loading by UUID instead of name must recover the key's name as well.
			loaded.LoadKey(csp.UUID, TcgCryptoServiceProvider.KEY_EXCHANGE);
			Assert.Equal(name, loaded.Name);
			Assert.Equal(csp.UUID, loaded.UUID);
		}

		[Fact]
		public void SealThenUnSeal()
		{
			TcgCryptoServiceProvider csp = NewKey(NewKeyName(), TcgCryptoServiceProvider.KEY_USAGE_SEAL, 2048);
			// PCR indexes 0 and 7 are selected before Seal; UnSeal on the same provider must then
			// return the input.
			csp.PCRs = new uint[] { 0, 7 };
			byte[] data = Encoding.UTF8.GetBytes("sealed secret");

			byte[] sealedData = csp.Seal(data);
			Assert.NotEqual(data, sealedData);
			Assert.Equal(data, csp.UnSeal(sealedData));
		}

		[Fact]
		public void QuoteSignsThePcrDigestAndTheNonce()
		{
			TcgCryptoServiceProvider csp = NewKey(NewKeyName(), TcgCryptoServiceProvider.KEY_USAGE_QUOTE, 1024);
			// A 20-byte nonce, which the test expects to find as the last 20 bytes of tbqData.
			byte[] nonce = csp.GenerateRandom(20);
			byte[] tbqData;

			csp.PCRs = new uint[] { 0 };
			byte[] quote = csp.Quote(nonce, out tbqData);
			Assert.Equal(nonce, tbqData.Skip(tbqData.Length - 20));
			// The quote is a signature over the SHA-1 digest of tbqData, so VerifyHash on that
			// digest must succeed.
			Assert.True(csp.VerifyHash(SHA1.Create().ComputeHash(tbqData), "SHA1", quote));

			// Another PCR selection quotes another digest.
			byte[] otherTbq;
			// Adding PCR 1 changes the selection, so the to-be-quoted data differs even with the
			// same nonce.
			csp.PCRs = new uint[] { 0, 1 };
			csp.Quote(nonce, out otherTbq);
			Assert.NotEqual(tbqData, otherTbq);
		}

		[Fact]
		public void MigrateThenImportRestoresTheKeyFromTheDefaultArchive()
		{
			string name = NewKeyName();
			TcgCryptoServiceProvider csp = NewKey(name, BIND, 1024);
			byte[] data = Encoding.UTF8.GetBytes("backed up");
			// Data bound before migration must still unbind with the restored key, which shows the
			// same key material comes back.
			byte[] bound = csp.Bind(data);

			TcgMigrationProvider migration = new TcgMigrationProvider();
			migration.Migrate(name, TcgCryptoServiceProvider.KEY_EXCHANGE);
			Assert.True(File.Exists(DefaultArchive));
			// Migrating the same key again, here through the provider overload, fails because the
			// archive already holds it.
			Exception again = Assert.Throws<Exception>(() => migration.Migrate(csp));
			Assert.Equal("Key already exist in the archive", again.Message);

			RemoveKey(csp.UUID);
			// With the key removed, loading by name fails until Import restores it under the same
			// UUID.
			Assert.Throws<CryptographicException>(() => Load(name, TcgCryptoServiceProvider.KEY_EXCHANGE));
			migration.Import(name);
			TcgCryptoServiceProvider restored = Load(name, TcgCryptoServiceProvider.KEY_EXCHANGE);
			Assert.Equal(csp.UUID, restored.UUID);
			Assert.Equal(data, restored.UnBind(bound));

			// A key whose UUID is present is replaced.
			migration.Import(name, TcgCryptoServiceProvider.KEY_EXCHANGE);
			Assert.Equal(data, Load(name, TcgCryptoServiceProvider.KEY_EXCHANGE).UnBind(bound));

			// Importing a name the archive never received fails with this message.
			Exception missing = Assert.Throws<Exception>(() => migration.Import(NewKeyName()));
			Assert.Equal("Key not found in the package", missing.Message);

			// A key the platform no longer holds is not migrated.
			TcgCryptoServiceProvider gone = NewKey(NewKeyName(), BIND, 1024);
			RemoveKey(gone.UUID);
			// A key taken off the platform before Migrate cannot be migrated at all.
			Exception notMigrated = Assert.Throws<Exception>(() => migration.Migrate(gone));
			Assert.Equal("Key not migrated: no migration ticket or trusted key matches it", notMigrated.Message);
		}

		[Fact]
		public void ImportWithNewGuidFromTheConfiguredArchive()
		{
			// The temp archive is configured before the provider is constructed, which then
			// reports it as MigrationAuthorityUrl.
			WriteConfig(archive);
			string name = NewKeyName();
			TcgCryptoServiceProvider csp = NewKey(name, BIND, 1024);
			byte[] bound = csp.Bind(new byte[] { 1, 2, 3 });

			TcgMigrationProvider migration = new TcgMigrationProvider();
			Assert.Equal(archive, migration.MigrationAuthorityUrl);
			migration.Migrate(csp);
			// The archive is a text file that names the migrated key.
			Assert.Contains(name, File.ReadAllText(archive));

			migration.ImportWithNewGuid(name);
			TcgCryptoServiceProvider first = Load(name, TcgCryptoServiceProvider.KEY_EXCHANGE);
			// ImportWithNewGuid restores the key under a fresh UUID, yet it still unbinds data
			// bound by the original, so only the identifier changes.
			Assert.NotEqual(csp.UUID, first.UUID);
			Assert.Equal(new byte[] { 1, 2, 3 }, first.UnBind(bound));

			// A second import, with the key number given, yields yet another UUID, different from
			// both earlier ones.
			migration.ImportWithNewGuid(name, TcgCryptoServiceProvider.KEY_EXCHANGE);
			Guid second = Load(name, TcgCryptoServiceProvider.KEY_EXCHANGE).UUID;
			Assert.NotEqual(first.UUID, second);
			Assert.NotEqual(csp.UUID, second);

			// An unknown name fails with the same message when a key number is given.
			Exception missing = Assert.Throws<Exception>(() => migration.ImportWithNewGuid(NewKeyName(), 1));
			Assert.Equal("Key not found in the package", missing.Message);
		}

		[Fact]
		public void MigrationAuthorityUrlNeedsTheOverridePolicy()
		{
			TcgMigrationProvider migration = new TcgMigrationProvider();
			// With Override Configuration set to False, the setter throws SecurityException and
			// writes an error event to the log.
			WritePolicy("False");
			Assert.Throws<SecurityException>(() => migration.MigrationAuthorityUrl = archive);
			Assert.True(EventLogged(EventLogEntryType.Error, "has attempted to override the Migration Authority URL"));

			WritePolicy("True");
			// Once the policy is True the setter succeeds, and later Migrate calls write to the
			// new archive.
			migration.MigrationAuthorityUrl = archive;
			Assert.Equal(archive, migration.MigrationAuthorityUrl);
			string name = NewKeyName();
			migration.Migrate(NewKey(name, BIND, 1024));
			Assert.Contains(name, File.ReadAllText(archive));

			// An http URL selects the remote authority.
			migration.MigrationAuthorityUrl = "http://127.0.0.1:1/ktm";
			// Import through an http authority throws this exact message.
			Exception remote = Assert.Throws<Exception>(() => migration.ImportWithNewGuid(name));
			Assert.Equal("KTM remote migration is not functional in this version.", remote.Message);

			// The authority CN is a settable property read back unchanged.
			migration.MigrationAuthorityCN = "Key Transfer Manager";
			Assert.Equal("Key Transfer Manager", migration.MigrationAuthorityCN);
		}
	}
}
