/*
 * Turns the two streams of a password-protected package into the plain zip bytes. The constructor
 * copies both streams into arrays. Decrypt reads the version at the start of the encryption info
 * and picks the Standard or Agile path. Each path derives a key from the password through
 * IterateHash, checks it against the stored verifier, throws WrongPassword on a mismatch, and only
 * then decrypts the package from byte 8 on. Decryption works in whole AES blocks, so the result is
 * cut to the plain size held in the package's first 8 bytes.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Xml;

namespace BELLAVAN.Spreadsheet
{
	/// <summary>
	/// Decrypts a password-protected .xlsx: the EncryptionInfo and EncryptedPackage streams of its
	/// compound file, with ECMA-376 Standard or Agile encryption (MS-OFFCRYPTO 2.3.4).
	/// </summary>
	internal class PackageDecrypter
	{
		#region Fields

		/// <summary>
		/// Agile packages are decrypted in segments of this many bytes, and each segment's IV comes
		/// from its index.
		/// </summary>
		const int SegmentLength = 4096;
		/// <summary>
		/// In DecryptKeyValue each block key is hashed with the password hash, so each of the three
		/// encrypted values gets its own key.
		/// </summary>
		static readonly byte[] VerifierInputBlockKey = { 0xfe, 0xa7, 0xd2, 0x76, 0x3b, 0x4b, 0x9e, 0x79 };
		static readonly byte[] VerifierHashBlockKey = { 0xd7, 0xaa, 0x0f, 0x6d, 0x30, 0x61, 0x34, 0x4e };
		static readonly byte[] KeyValueBlockKey = { 0x14, 0x6e, 0x0b, 0xe7, 0xab, 0xac, 0xd0, 0xd6 };

		/// <summary>
		/// Neither array is changed after construction, so Decrypt can be called again, for
		/// instance with another password after a failure.
		/// </summary>
		readonly byte[] encryptionInfo;
		readonly byte[] encryptedPackage;

		#endregion

		internal PackageDecrypter(Stream encryptionInfoStream, Stream encryptedPackageStream)
		{
			// ReadAll sets each stream's Position to 0 before copying, so both streams must be
			// seekable.
			encryptionInfo = ReadAll(encryptionInfoStream);
			encryptedPackage = ReadAll(encryptedPackageStream);
		}

		/// <summary>
		/// The decrypted package (a zip) as a stream at position 0; an ExcelException when the password
		/// is not correct.
		/// </summary>
		internal Stream Decrypt(string password)
		{
			// The version is two little-endian 16-bit values. 4.4 selects Agile, and minor 2 with
			// major 2 to 4 selects Standard.
			int major = BitConverter.ToUInt16(encryptionInfo, 0);
			int minor = BitConverter.ToUInt16(encryptionInfo, 2);
			byte[] package;
			if (major == 4 && minor == 4)
				package = DecryptAgile(password);
			else if (minor == 2 && major >= 2 && major <= 4)
				package = DecryptStandard(password);
			else
				throw new ExcelException("Unsupported encryption version " + major + "." + minor + ".");

			// Example: a 1000-byte zip is stored as the size 1000 followed by 1008 encrypted bytes
			// (63 blocks). Decrypting gives 1008 bytes, and the stream exposes only the first
			// 1000.
			long size = BitConverter.ToInt64(encryptedPackage, 0);
			return new MemoryStream(package, 0, (int)Math.Min(size, package.Length), false);
		}

		#region Standard encryption

		/// <summary>
		/// Standard encryption: AES in ECB mode with a SHA-1 key derived from the password (2.3.4.5-2.3.4.7).
		/// </summary>
		byte[] DecryptStandard(string password)
		{
			// The header starts at 12, after this 4-byte size. The algorithm sits 8 bytes into the
			// header, the key size in bits 16 bytes in, and the verifier follows the header.
			int headerSize = BitConverter.ToInt32(encryptionInfo, 8);
			int header = 12;
			int algorithm = BitConverter.ToInt32(encryptionInfo, header + 8);
			int keyBits = BitConverter.ToInt32(encryptionInfo, header + 16);
			if (algorithm != 0x660E && algorithm != 0x660F && algorithm != 0x6610)
				throw new ExcelException("Unsupported encryption algorithm of the package.");

			// Verifier layout: a 4-byte salt size, the salt, a 16-byte encrypted verifier, a
			// 4-byte hash size, then 32 bytes of encrypted hash. With a 16-byte salt the hash size
			// is at +36 and the encrypted hash at +40.
			int verifier = header + headerSize;
			int saltSize = BitConverter.ToInt32(encryptionInfo, verifier);
			byte[] salt = Slice(encryptionInfo, verifier + 4, saltSize);
			byte[] encryptedVerifier = Slice(encryptionInfo, verifier + 4 + saltSize, 16);
			int verifierHashSize = BitConverter.ToInt32(encryptionInfo, verifier + 20 + saltSize);
			byte[] encryptedVerifierHash = Slice(encryptionInfo, verifier + 24 + saltSize, 32);

			using (HashAlgorithm sha1 = SHA1.Create())
			{
				// Standard uses a fixed count of 50000 rounds, then hashes once more with a 4-byte
				// block number 0 appended.
				byte[] hash = IterateHash(sha1, salt, password, 50000);
				hash = sha1.ComputeHash(Concat(hash, BitConverter.GetBytes(0)));
				// Both 64-byte buffers hold the hash XORed with 0x36 or 0x5c, zero-filled past the
				// 20 hash bytes. The two results give 40 bytes, and keyBits/8 of them are kept,
				// for example 16 bytes for a 128-bit key.
				byte[] buffer = new byte[64];
				for (int i = 0; i < 64; i++)
					buffer[i] = (byte)(0x36 ^ (i < hash.Length ? hash[i] : 0));
				byte[] x1 = sha1.ComputeHash(buffer);
				for (int i = 0; i < 64; i++)
					buffer[i] = (byte)(0x5c ^ (i < hash.Length ? hash[i] : 0));
				byte[] x2 = sha1.ComputeHash(buffer);
				byte[] key = Slice(Concat(x1, x2), 0, keyBits / 8);

				byte[] plainVerifier = Aes(key, null, encryptedVerifier, 0, encryptedVerifier.Length);
				byte[] plainHash = Aes(key, null, encryptedVerifierHash, 0, encryptedVerifierHash.Length);
				// SameBytes compares only the first verifierHashSize bytes and returns false when
				// either array is shorter.
				if (!SameBytes(sha1.ComputeHash(plainVerifier), plainHash, verifierHashSize))
					throw WrongPassword();

				// Data starts after the 8-byte size and is rounded down to whole 16-byte blocks,
				// because Aes uses no padding. Example: 1013 stored bytes leave 1005, which
				// becomes 992.
				int length = (encryptedPackage.Length - 8) / 16 * 16;
				return Aes(key, null, encryptedPackage, 8, length);
			}
		}

		#endregion

		#region Agile encryption

		/// <summary>
		/// Agile encryption: an XML descriptor, a password key that decrypts the verifier and the secret
		/// key, and the package in 4096-byte segments, each with its own IV (2.3.4.10-2.3.4.15).
		/// </summary>
		byte[] DecryptAgile(string password)
		{
			XmlDocument document = new XmlDocument();
			// With no resolver, external resources referenced by the descriptor are not loaded.
			document.XmlResolver = null;
			// The XML descriptor starts 8 bytes in, after the version and four more bytes.
			document.Load(new MemoryStream(encryptionInfo, 8, encryptionInfo.Length - 8));
			XmlElement keyData = null, encryptedKey = null;
			// Elements are matched by local name, so prefixes do not matter, and a later duplicate
			// replaces an earlier one. Only a key encryptor whose namespace ends in "/password" is
			// taken.
			foreach (XmlNode node in document.GetElementsByTagName("*"))
				if (node.LocalName == "keyData")
					keyData = (XmlElement)node;
				else if (node.LocalName == "encryptedKey" && node.NamespaceURI.EndsWith("/password"))
					encryptedKey = (XmlElement)node;
			if (keyData == null || encryptedKey == null)
				throw new ExcelException("The package is not encrypted with a password.");

			using (HashAlgorithm keyHash = CreateHash(encryptedKey))
			{
				int keyBytes = int.Parse(encryptedKey.GetAttribute("keyBits")) / 8;
				int hashSize = int.Parse(encryptedKey.GetAttribute("hashSize"));
				byte[] salt = Convert.FromBase64String(encryptedKey.GetAttribute("saltValue"));
				// ComputeHash starts afresh on each call, so one hash object serves every step
				// that derives from the password.
				byte[] hash = IterateHash(keyHash, salt, password, int.Parse(encryptedKey.GetAttribute("spinCount")));

				// All three values share the salt-based IV, but each is decrypted with a key from
				// a different block key.
				byte[] verifierInput = DecryptKeyValue(keyHash, hash, VerifierInputBlockKey, keyBytes, salt, encryptedKey, "encryptedVerifierHashInput");
				byte[] verifierHash = DecryptKeyValue(keyHash, hash, VerifierHashBlockKey, keyBytes, salt, encryptedKey, "encryptedVerifierHashValue");
				int saltSize = int.Parse(encryptedKey.GetAttribute("saltSize"));
				// The decrypted input is whole blocks, so only its first saltSize bytes are
				// hashed.
				if (!SameBytes(keyHash.ComputeHash(verifierInput, 0, saltSize), verifierHash, hashSize))
					throw WrongPassword();
				// The package is decrypted with this secret key, not with the password-derived
				// key.
				byte[] secretKey = Slice(DecryptKeyValue(keyHash, hash, KeyValueBlockKey, keyBytes, salt, encryptedKey, "encryptedKeyValue"), 0, keyBytes);

				using (HashAlgorithm dataHash = CreateHash(keyData))
				{
					byte[] dataSalt = Convert.FromBase64String(keyData.GetAttribute("saltValue"));
					int blockSize = int.Parse(keyData.GetAttribute("blockSize"));
					MemoryStream package = new MemoryStream();
					// Segment n starts at 8 + 4096·n. Example: with 10000 bytes, the segments at
					// 8, 4104 and 8200 decrypt 4096, 4096 and 1792 bytes, since the 1800-byte
					// remainder is rounded down to blockSize 16.
					for (int offset = 8, segment = 0; offset < encryptedPackage.Length; offset += SegmentLength, segment++)
					{
						int length = Math.Min(SegmentLength, encryptedPackage.Length - offset) / blockSize * blockSize;
						// A remainder shorter than one block gives length 0 and ends the loop.
						if (length == 0)
							break;
						// The IV is hash(dataSalt + segment number as 4 bytes in platform byte
						// order), cut or padded with 0x36 to blockSize.
						byte[] iv = FitLength(dataHash.ComputeHash(Concat(dataSalt, BitConverter.GetBytes(segment))), blockSize, 0x36);
						byte[] plain = Aes(secretKey, iv, encryptedPackage, offset, length);
						package.Write(plain, 0, plain.Length);
					}
					return package.ToArray();
				}
			}
		}

		/// <summary>
		/// Decrypts one base64 value of the password key encryptor with the key made from the password
		/// hash and a block key; the IV is the encryptor's salt.
		/// </summary>
		static byte[] DecryptKeyValue(HashAlgorithm hash, byte[] passwordHash, byte[] blockKey, int keyBytes,
			byte[] salt, XmlElement encryptedKey, string attribute)
		{
			// The key is hash(password hash + block key), fitted to keyBytes. Example: a 20-byte
			// SHA-1 result for a 32-byte key gets 12 pad bytes of 0x36.
			byte[] key = FitLength(hash.ComputeHash(Concat(passwordHash, blockKey)), keyBytes, 0x36);
			byte[] value = Convert.FromBase64String(encryptedKey.GetAttribute(attribute));
			int blockSize = int.Parse(encryptedKey.GetAttribute("blockSize"));
			return Aes(key, FitLength(salt, blockSize, 0x36), value, 0, value.Length);
		}

		static HashAlgorithm CreateHash(XmlElement descriptor)
		{
			// Only AES is accepted. The caller owns and disposes the returned hash object.
			if (descriptor.GetAttribute("cipherAlgorithm") != "AES")
				throw new ExcelException("Unsupported encryption algorithm " + descriptor.GetAttribute("cipherAlgorithm") + ".");
			switch (descriptor.GetAttribute("hashAlgorithm"))
			{
				case "SHA1": return SHA1.Create();
				case "SHA256": return SHA256.Create();
				case "SHA384": return SHA384.Create();
				case "SHA512": return SHA512.Create();
				case "MD5": return MD5.Create();
				default: throw new ExcelException("Unsupported hash algorithm " + descriptor.GetAttribute("hashAlgorithm") + ".");
			}
		}

		#endregion

		#region Helpers

		/// <summary>
		/// H0 = H(salt + password as UTF-16LE), then Hn = H(iterator + Hn-1) for each iteration.
		/// </summary>
		static byte[] IterateHash(HashAlgorithm hash, byte[] salt, string password, int iterations)
		{
			// Encoding.Unicode gives the UTF-16LE bytes. Each round reuses the buffer: the round
			// number goes in its first 4 bytes and the previous hash after them.
			byte[] value = hash.ComputeHash(Concat(salt, Encoding.Unicode.GetBytes(password)));
			byte[] buffer = new byte[4 + value.Length];
			for (int i = 0; i < iterations; i++)
			{
				BitConverter.GetBytes(i).CopyTo(buffer, 0);
				value.CopyTo(buffer, 4);
				value = hash.ComputeHash(buffer);
			}
			return value;
		}

		/// <summary>
		/// AES without padding, in CBC mode with the IV or in ECB mode when it is null.
		/// </summary>
		static byte[] Aes(byte[] key, byte[] iv, byte[] data, int offset, int length)
		{
			using (Aes aes = System.Security.Cryptography.Aes.Create())
			{
				// Padding is None, so length must be a multiple of the block size or the transform
				// throws.
				aes.Mode = iv == null ? CipherMode.ECB : CipherMode.CBC;
				aes.Padding = PaddingMode.None;
				aes.Key = key;
				if (iv != null)
					aes.IV = iv;
				using (ICryptoTransform decryptor = aes.CreateDecryptor())
					return decryptor.TransformFinalBlock(data, offset, length);
			}
		}

		/// <summary>
		/// Truncates the bytes to the length, or pads them with the pad byte up to it.
		/// </summary>
		static byte[] FitLength(byte[] bytes, int length, byte pad)
		{
			byte[] result = new byte[length];
			for (int i = 0; i < length; i++)
				result[i] = i < bytes.Length ? bytes[i] : pad;
			return result;
		}

		static byte[] Concat(byte[] first, byte[] second)
		{
			byte[] result = new byte[first.Length + second.Length];
			first.CopyTo(result, 0);
			second.CopyTo(result, first.Length);
			return result;
		}

		static byte[] Slice(byte[] bytes, int offset, int length)
		{
			byte[] result = new byte[length];
			Array.Copy(bytes, offset, result, 0, length);
			return result;
		}

		static bool SameBytes(byte[] first, byte[] second, int length)
		{
			// Only a prefix of the given length is compared, so longer arrays still match.
			if (first.Length < length || second.Length < length)
				return false;
			for (int i = 0; i < length; i++)
				if (first[i] != second[i])
					return false;
			return true;
		}

		static byte[] ReadAll(Stream stream)
		{
			MemoryStream copy = new MemoryStream();
			// The stream is rewound first, so a stream that has already been read is still copied
			// whole.
			stream.Position = 0;
			stream.CopyTo(copy);
			return copy.ToArray();
		}

		static ExcelException WrongPassword()
		{
			return new ExcelException("The password is not correct.");
		}

		#endregion
	}
}
