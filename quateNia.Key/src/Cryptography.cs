using System;
using System.Security.Cryptography;
using System.Text;

namespace quateNia.Key
{
	/// <summary>
	/// Static helper that turns text into Base64 ciphertext and back with one fixed AES
	/// configuration. The private constructor keeps it from being instantiated.
	/// </summary>
	public class Cryptography
	{
        /// <summary>
        /// Initializes a new instance of the <see cref="Cryptography"/> class.
        /// </summary>
        private Cryptography()
		{
		}

		// Change this key to make it unique to your solution.
		// The key cannot be changed once your solution has been deployed 
		// else the encrypted buffers will not be decrypted correctly.
		private const string defaultKey = "REPLACE_WITH_32_CHAR_SECRET_KEY2";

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
		static readonly RijndaelManaged rijnManaged = new RijndaelManaged();

        /// <summary>
        /// Initializes the <see cref="Cryptography"/> class.
        /// </summary>
        static Cryptography()
		{
			// The key and IV passed to CreateEncryptor and CreateDecryptor must fit these sizes: a
			// 32-byte key and a 16-byte IV. A 32-character ASCII key and GenerateIVFromKey produce
			// exactly those sizes.
			rijnManaged.BlockSize = blockSize;
			rijnManaged.Mode = CipherMode.CBC;
			rijnManaged.Padding = PaddingMode.PKCS7;
			rijnManaged.KeySize = keySize;
		}

		/// <summary>
		/// Encrypts the specified normal text.
		/// </summary>
		/// <param name="token">The normal text.</param>
		/// <returns>
		/// An encoded string containing the encrypted value of the given
		/// normal text.
		/// </returns>
		public static string Encrypt(string token)
		{
			// Text encrypted here can be read back only by Decrypt(string), or by Decrypt with
			// this same default key.
			return Encrypt(token, defaultKey);
		}

		/// <summary>
		/// Encrypts the specified normal text.
		/// </summary>
		/// <param name="token">The normal text.</param>
		/// <param name="key">The key.</param>
		/// <returns>
		/// An encoded string containing the encrypted value of the given
		/// normal text.
		/// </returns>
		public static string Encrypt(string token, string key)
		{
			// The argument checks sit inside the try, but only CryptographicException is caught,
			// so argument exceptions reach the caller unwrapped. The IV is the key's last 16 bytes
			// in reverse order, each with its nibbles swapped (0x4B becomes 0xB4). The same token
			// and key therefore always give the same Base64 output.
			try
			{
				// Check for missing data
				if (token == null)
					throw new ArgumentNullException("token");
				// An empty token is rejected here rather than being encrypted to a single padding
				// block.
				if (token.Length == 0)
					throw new ArgumentException("token");
				if (key == null)
					throw new ArgumentNullException("key");
				// The length is counted in characters. ASCII encoding turns each character into
				// one byte, so 32 characters give the 32-byte AES-256 key. Characters outside
				// ASCII still count as one byte each.
				if (key.Length != 32)
					throw new ArgumentException("key");

				// Generate the validation key's bytes from the specified key
				byte[] keyBytes = Encoding.ASCII.GetBytes(key);

				// Then generate the initialization vector from the key bytes.
				// Using a dynamically generated IV based off the key helps to
				// confuse encrypted buffers.
				byte[] ivBytes = Cryptography.GenerateIVFromKey(keyBytes);

				// Create the encrypter to encode the text, using the key and
				// the generated IV array.
				using (ICryptoTransform transform = rijnManaged.CreateEncryptor(keyBytes, ivBytes))
				{
					// Get the text bytes from the specified string
					byte[] textBytes = Encoding.UTF8.GetBytes(token);

					// Encrypt the string
					return Convert.ToBase64String(transform.TransformFinalBlock(textBytes, 0, textBytes.Length));
				}
			}
			catch (CryptographicException cryptExc)
			{
				throw new CryptographicException("Invalid token and/or key", cryptExc);
			}
		}

		/// <summary>
		/// Decrypts the specified encrypted text.
		/// </summary>
		/// <param name="token">The encrypted text.</param>
		/// <returns>
		/// A normal text string containing the decrypted value of the given
		/// encrypted string.
		/// </returns>
		public static string Decrypt(string token)
		{
			// Uses the same default key as Encrypt(string), so only output made with that key
			// decrypts here.
			return Decrypt(token, defaultKey);
		}

		/// <summary>
		/// Decrypts the specified encrypted text.
		/// </summary>
		/// <param name="token">The encrypted text.</param>
		/// <param name="key">The key.</param>
		/// <returns>
		/// A normal text string containing the decrypted value of the given
		/// encrypted string.
		/// </returns>
		public static string Decrypt(string token, string key)
		{
			// Both bad Base64 and wrong key or padding surface as CryptographicException, so
			// callers need to handle only that one type.
			try
			{
				// Check for missing data
				if (token == null)
					throw new ArgumentNullException("token");
				if (token.Length == 0)
					throw new ArgumentException("token");
				if (key == null)
					throw new ArgumentNullException("key");
				// This is the same rule as in Encrypt, so any key accepted there is also accepted
				// here.
				if (key.Length != 32)
					throw new ArgumentException("key");

				// Generate the validation key's bytes from the specified key
				byte[] keyBytes = Encoding.ASCII.GetBytes(key);

				// Then generate the initialization vector from the key bytes.
				// Using a dynamically generated IV based off the key helps to
				// confuse encrypted buffers.
				byte[] ivBytes = Cryptography.GenerateIVFromKey(keyBytes);

				// Create the decrypter to encode the text, using the key and
				// the generated IV array.
				using (ICryptoTransform transform = rijnManaged.CreateDecryptor(keyBytes, ivBytes))
				{
					// Get the buffer from the Base64 encoded string.
					// Method will throw a Format error if the specified string is
					// not a valid Base64 encoded string
					byte[] cryptBytes = Convert.FromBase64String(token);

					// Decrypt the string
					return Encoding.UTF8.GetString(transform.TransformFinalBlock(cryptBytes, 0, cryptBytes.Length));
				}
			}
			catch (FormatException formatExc)
			{
				// The buffer's characters are not a multiple of 4. The buffer
				// is not a valid BASE64 encoded array. Invalid data buffer
				// specified, cannot decrypt.
				throw new CryptographicException("Invalid token format", formatExc);
			}
			catch (CryptographicException cryptExc)
			{
				// The buffer's characters are not correct for this algorithm.
				// This typically means that the string has been tampered with.
				// Invalid key specified, cannot decrypt.
				throw new CryptographicException("Invalid token and/or key", cryptExc);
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
			byte[] ivBytes = new Byte[keyBytes.Length / 2];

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
