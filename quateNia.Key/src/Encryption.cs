using System;
using System.Security.Cryptography;
using System.Text;

namespace quateNia.Key
{
	/// <summary>
	/// Encryption object.
	/// </summary>
	public class Encryption
	{
		/// <summary>
		/// Initializes a new instance of the <see cref="Encryption"/> class.
		/// </summary>
		private Encryption()
		{
		}

		// Change this key to make it unique to your solution.
		// The key cannot be changed once your solution has been deployed 
		// else the encrypted buffers will not be decrypted correctly.
		private const string encryptionKey = "REPLACE_WITH_32_CHAR_SECRET_KEY1";

		// The block size defines the number of bits that are encrypted at once.
		// The AES encryption algorithm can only alter 128 bits of data
		// at any time.
		private const int blockSize = 128;

		// The key size defines the key length the encryption process will use.
		// 256 is supposed to be the most secure.
		private const int keySize = 256;
		
		// Create a new managed encryption provider instance.
		// This can also be declared as an instance variable if multiple
		// encryption methods are going to be used.
		static readonly RijndaelManaged EncryptAlg = new RijndaelManaged();

		/// <summary>
		/// Initializes the <see cref="Encryption"/> class.
		/// </summary>
		static Encryption()
		{
			// The key and IV given to the transforms must be 32 and 16 bytes. Only a 32-character
			// key yields both, because the IV is half the key length.
			EncryptAlg.BlockSize = blockSize;
			EncryptAlg.Mode = CipherMode.CBC;
			EncryptAlg.Padding = PaddingMode.PKCS7;
			EncryptAlg.KeySize = keySize;
		}

		/// <summary>
		/// Encrypts the specified buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <returns>
		/// A buffer containing the encrypted value of the given
		/// buffer.
		/// </returns>
		public static byte[] Encrypt(byte[] buffer)
		{
			// This uses this class's own default key, not the one in Cryptography. Buffers written
			// with one class's default key cannot be read with the other's.
			return Encrypt(buffer, encryptionKey);
		}

		/// <summary>
		/// Encrypts the specified buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="key">The key.</param>
		/// <returns>
		/// A buffer containing the encrypted value of the given
		/// buffer.
		/// </returns>
		public static byte[] Encrypt(byte[] buffer, string key)
		{
			// There are no argument checks here. A null buffer or key throws outside the wrapped
			// exception type. PKCS7 always adds padding up to the next multiple of 16 bytes. For
			// example, 20 bytes become 32, 16 bytes become 32, and an empty buffer becomes 16.
			try
			{
				// Generate the validation key's bytes from the specified key
				byte[] keyBytes = Encoding.ASCII.GetBytes(key);

				// Then generate the initialization vector from the key bytes.
				// Using a dynamically generated IV based off the key helps to
				// confuse encrypted buffers.
				byte[] ivBytes = Encryption.GenerateIVFromKey(keyBytes);

				// Create the encrypter to encode the text, using the key and
				// the generated IV array.
				ICryptoTransform transform = EncryptAlg.CreateEncryptor(keyBytes, ivBytes);

				// Encrypt the string
				return transform.TransformFinalBlock(buffer, 0, buffer.Length);
			}
			catch (CryptographicException cryptExc)
			{
				throw new CryptographicException("Invalid data", cryptExc);
			}
		}

		/// <summary>
		/// Decrypts the specified buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <returns>
		/// A buffer containing the decrypted value of the given
		/// encrypted buffer.
		/// </returns>
		public static byte[] Decrypt(byte[] buffer)
		{
			// Reverses Encrypt(byte[]) only, because both use the same default key and the same IV
			// derivation.
			return Decrypt(buffer, encryptionKey);
		}

		/// <summary>
		/// Decrypts the specified buffer.
		/// </summary>
		/// <param name="buffer">The buffer.</param>
		/// <param name="key">The key.</param>
		/// <returns>
		/// A buffer containing the decrypted value of the given
		/// encrypted buffer.
		/// </returns>
		public static byte[] Decrypt(byte[] buffer, string key)
		{
			// The input length must be a multiple of 16 and must end in valid padding under this
			// key. Any other input fails in TransformFinalBlock and is rethrown as
			// CryptographicException.
			try
			{
				// Generate the validation key's bytes from the specified key
				byte[] keyBytes = Encoding.ASCII.GetBytes(key);

				// Then generate the initialization vector from the key bytes.
				// Using a dynamically generated IV based off the key helps to
				// confuse encrypted buffers.
				byte[] ivBytes = Encryption.GenerateIVFromKey(keyBytes);

				// Create the decrypter to encode the text, using the key and
				// the generated IV array.
				ICryptoTransform transform = EncryptAlg.CreateDecryptor(keyBytes, ivBytes);

				// Decrypt the string
				return transform.TransformFinalBlock(buffer, 0, buffer.Length);
			}
			catch (FormatException formatExc)
			{
				// Invalid data buffer specified, cannot decrypt.
				throw new CryptographicException("Invalid data", formatExc);
			}
			catch (CryptographicException cryptExc)
			{
				// The buffer's characters are not correct for this algorithm.
				// This typically means that the string has been tampered with.
				// Invalid key specified, cannot decrypt.
				throw new CryptographicException("Invalid data and/or key", cryptExc);
			}
		}

		/// <summary>
		/// Function used to generate an initialization vector taken from
		/// the specified key.
		/// </summary>
		/// <param name="keyBytes">The key array.</param>
		/// <returns>
		/// Returns an IV array containing unique values taken from the
		/// key array.
		/// </returns>
		static byte[] GenerateIVFromKey(byte[] keyBytes)
		{
			// The IV must be half the length of the key.
			byte[] ivBytes = new Byte[Convert.ToInt32(keyBytes.Length / 2)];

			// Create a variable that stores the end index of the key.
			// We will move this pointer get unique values from the key.
			int keyPtr = keyBytes.Length - 1;

			// Loop through the IV array.
			for (int i = 0; i < ivBytes.Length; i++, keyPtr--)
			{
				// Load a single byte from the key, using the pointer.
				byte keyVal = keyBytes[keyPtr];

				// Generate an IV value from the key value, using bit wise
				// operations to swap the high and low nibbles of the byte.
				// Place the generated value in the IV array.
				ivBytes[i] = (byte)(((keyVal & 0xf0) >> 4) + ((keyVal & 0x0f) << 4));
			}

			// Return the completed IV array.
			return ivBytes;
		}
	}
}
