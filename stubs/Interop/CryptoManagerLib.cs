// STAND-IN for the CryptoManagerLib COM library: the TPM's seal, unseal and quote, done with the
// key pair of the MigrationManager.CTrustedKey handed in. The stand-in TPM's 24 PCRs each hold 20
// zero bytes, as after a reset.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using MigrationManager;

namespace CryptoManagerLib
{
	public class CryptoMgrClass
	{
		private static readonly byte[] resetPcrValue = new byte[20];

		public object SealWithKeyUsingCurrentPcrs(ref object key, Array data, Array pcrs, Array secret)
		{
			return ((CTrustedKey)key).KeyPair.Encrypt((byte[])data, true);
		}

		public object UnsealWithKey(ref object key, Array secret, Array data)
		{
			return ((CTrustedKey)key).KeyPair.Decrypt((byte[])data, true);
		}

		/// <summary>
		/// tbqData is a TPM_QUOTE_INFO: version 1.1.0.0, "QUOT", the digest of the quoted PCRs and
		/// the nonce; the quote is the key's signature over its SHA1.
		/// </summary>
		public void QuoteWithKeyEx(ref object key, Array data, Array pcrs, out Array tbqData, out Array quote)
		{
			MemoryStream info = new MemoryStream();
			info.Write(new byte[] { 1, 1, 0, 0 }, 0, 4);
			info.Write(Encoding.ASCII.GetBytes("QUOT"), 0, 4);
			info.Write(CompositeDigest(pcrs), 0, 20);
			info.Write((byte[])data, 0, data.Length);
			byte[] tbq = info.ToArray();
			tbqData = tbq;
			quote = ((CTrustedKey)key).KeyPair.SignHash(SHA1.Create().ComputeHash(tbq), CryptoConfig.MapNameToOID("SHA1"));
		}

		/// <summary>
		/// The SHA1 of a TPM_PCR_COMPOSITE: the 3-byte selection, the values' size, the values.
		/// </summary>
		private static byte[] CompositeDigest(Array pcrs)
		{
			byte[] select = new byte[3];
			int count = 0;
			if (pcrs != null)
			{
				foreach (uint index in pcrs)
					select[index / 8] |= (byte)(1 << (int)(index % 8));
			}
			for (int i = 0; i < 24; i++)
				count += (select[i / 8] >> (i % 8)) & 1;
			MemoryStream composite = new MemoryStream();
			composite.Write(new byte[] { 0, 3 }, 0, 2);
			composite.Write(select, 0, 3);
			composite.Write(new byte[] { 0, 0, (byte)(count * 20 >> 8), (byte)(count * 20) }, 0, 4);
			for (int i = 0; i < count; i++)
				composite.Write(resetPcrValue, 0, 20);
			return SHA1.Create().ComputeHash(composite.ToArray());
		}
	}
}
