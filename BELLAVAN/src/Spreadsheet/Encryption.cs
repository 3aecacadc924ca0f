using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace BELLAVAN.Spreadsheet
{
	/// <summary>
	/// Decrypts the records of a workbook stream encrypted with BIFF8 RC4. The key stream runs
	/// over the whole workbook stream from its start and is rekeyed every 1024 bytes with the
	/// block number; record headers are not encrypted but use up key stream, as do the records
	/// that are never encrypted (BOF, FILEPASS and a few others) and the stream position at the
	/// start of BOUNDSHEET.
	/// </summary>
	internal class BiffDecrypter
	{
		const int BlockSize = 1024;

		FilePassRecord filePass;
		byte[] baseKey;
		RC4 rc4;
		int block;
		int blockPosition;

		/// <summary>
		/// A decrypter for a workbook that is not encrypted; it is not used.
		/// </summary>
		internal BiffDecrypter()
		{
		}

		/// <summary>
		/// Derives the key of the password and the FILEPASS salt: the first 5 bytes of the MD5 of
		/// the UTF-16 password, then the first 5 bytes of the MD5 of 16 repeats of those bytes and
		/// the salt.
		/// </summary>
		internal BiffDecrypter(FilePassRecord filePass, string password)
		{
			this.filePass = filePass;
			using (MD5 md5 = MD5.Create())
			{
				byte[] passwordHash = md5.ComputeHash(Encoding.Unicode.GetBytes(password ?? string.Empty));
				byte[] buffer = new byte[16 * 21];
				for (int i = 0; i < 16; i++)
				{
					Array.Copy(passwordHash, 0, buffer, i * 21, 5);
					Array.Copy(filePass.Salt, 0, buffer, i * 21 + 5, 16);
				}
				baseKey = new byte[5];
				Array.Copy(md5.ComputeHash(buffer), baseKey, 5);
			}
		}

		/// <summary>
		/// True when the password is right: the verifier decrypted with the key of block 0 has the
		/// MD5 that the verifier hash decrypts to.
		/// </summary>
		internal bool EncryptionKeyVerification()
		{
			InitRC4(0);
			byte[] verifier = (byte[])filePass.EncryptedVerifier.Clone();
			byte[] verifierHash = (byte[])filePass.EncryptedVerifierHash.Clone();
			rc4.Transform(verifier, 0, verifier.Length);
			rc4.Transform(verifierHash, 0, verifierHash.Length);
			using (MD5 md5 = MD5.Create())
			{
				byte[] expected = md5.ComputeHash(verifier);
				for (int i = 0; i < expected.Length; i++)
					if (expected[i] != verifierHash[i])
						return false;
			}
			return true;
		}

		/// <summary>
		/// Starts the key stream of a block: RC4 with the MD5 of the base key and the 4-byte block number.
		/// </summary>
		internal void InitRC4(int blockNumber)
		{
			byte[] keyInput = new byte[9];
			Array.Copy(baseKey, keyInput, 5);
			Array.Copy(BitConverter.GetBytes(blockNumber), 0, keyInput, 5, 4);
			using (MD5 md5 = MD5.Create())
				rc4 = new RC4(md5.ComputeHash(keyInput));
			block = blockNumber;
			blockPosition = 0;
		}

		/// <summary>
		/// Uses up key stream for bytes that are not encrypted.
		/// </summary>
		internal void Skip(int count)
		{
			Transform(new byte[count], 0, count);
		}

		/// <summary>
		/// Decrypts a record's body (after the key stream of its header) and marks the record with
		/// this decrypter.
		/// </summary>
		internal GenericBiff Decrypt(GenericBiff biff)
		{
			biff.Decrypter = this;
			Skip(4);
			switch ((ushort)biff.Id)
			{
				case (ushort)RecordID.BOF:
				case (ushort)RecordID.FILEPASS:
				case 0x0194: // USREXCL
				case 0x0195: // FILELOCK
				case 0x00E1: // INTERFACEHDR
				case 0x0196: // RRDINFO
				case 0x0138: // RRDHEAD
					Skip(biff.Length);
					break;
				case (ushort)RecordID.BOUNDSHEET: // the stream position is not encrypted
					int plain = Math.Min(4, biff.Length);
					Skip(plain);
					Transform(biff.Data, plain, biff.Length - plain);
					break;
				default:
					Transform(biff.Data, 0, biff.Length);
					break;
			}
			return biff;
		}

		void Transform(byte[] data, int offset, int count)
		{
			while (count > 0)
			{
				if (blockPosition == BlockSize)
					InitRC4(block + 1);
				int part = Math.Min(count, BlockSize - blockPosition);
				rc4.Transform(data, offset, part);
				blockPosition += part;
				offset += part;
				count -= part;
			}
		}

		/// <summary>
		/// The RC4 stream cipher.
		/// </summary>
		class RC4
		{
			readonly byte[] state = new byte[256];
			int i;
			int j;

			internal RC4(byte[] key)
			{
				for (int n = 0; n < 256; n++)
					state[n] = (byte)n;
				for (int n = 0, m = 0; n < 256; n++)
				{
					m = (m + state[n] + key[n % key.Length]) & 0xFF;
					Swap(n, m);
				}
			}

			void Swap(int a, int b)
			{
				byte t = state[a];
				state[a] = state[b];
				state[b] = t;
			}

			/// <summary>
			/// XORs the bytes with the key stream, in place.
			/// </summary>
			internal void Transform(byte[] data, int offset, int count)
			{
				for (int n = offset; n < offset + count; n++)
				{
					i = (i + 1) & 0xFF;
					j = (j + state[i]) & 0xFF;
					Swap(i, j);
					data[n] ^= state[(state[i] + state[j]) & 0xFF];
				}
			}
		}
	}

	/// <summary>
	/// The FILEPASS record of a workbook encrypted with RC4: the salt and the encrypted verifier
	/// and verifier hash that show whether a password is right.
	/// </summary>
	internal class FilePassRecord
	{
		internal byte[] Salt;

		internal byte[] EncryptedVerifier;

		internal byte[] EncryptedVerifierHash;

		/// <summary>
		/// Reads the encryption type (1: RC4), the version (1.1: RC4 without CryptoAPI), the salt,
		/// the verifier and its hash, 16 bytes each.
		/// </summary>
		internal FilePassRecord(GenericBiff biff)
		{
			BinaryReader reader = new BinaryReader(new MemoryStream(biff.Data));
			int type = reader.ReadUInt16();
			int major = type == 1 ? reader.ReadUInt16() : 0;
			int minor = type == 1 ? reader.ReadUInt16() : 0;
			if (type != 1 || major != 1 || minor != 1)
				throw new ExcelException("Only the RC4 encryption of Excel 97-2003 workbooks is supported.");
			Salt = reader.ReadBytes(16);
			EncryptedVerifier = reader.ReadBytes(16);
			EncryptedVerifierHash = reader.ReadBytes(16);
		}
	}
}
