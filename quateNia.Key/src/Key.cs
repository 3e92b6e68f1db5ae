using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Security.Cryptography;
using System.Windows.Forms;
using Microsoft.Win32;
using System.Globalization;
using System.IO;
using System.Management;
using quateNia.Utilities;

namespace quateNia.Key
{
    /// <summary>
    /// Issues and checks 16-byte licence codes, written as 32 hex digits. It also binds a validated
    /// code to this machine's BIOS serial in an encrypted file.
    /// </summary>
    public class SecurityKey
    {
        #region Constants

        /// <summary>
        /// Byte layout, as set by CreateKey: byte 7 is the checksum; bytes 1, 5, 9 and 13 hold the
        /// options from low to high byte; bytes 3 and 6 hold the year's low and high bytes; byte 12
        /// holds the month and byte 4 the day.
        /// </summary>
        const int m_checksumByte = 7;
        const int m_serialByteLen = 16;

        /// <summary>
        /// These are option flags. GetKeyType and KeyType test demo first, so demo wins over any
        /// other bit; for example, options 9 reads as Demo.
        /// </summary>
        const uint m_demoOptionValue = 8;
        const uint m_proOptionValue = 1;
        const uint m_workstationOptionValue = 2;
        const uint m_liteOptionValue = 4;

        /// <summary>
        /// Each seed byte is added, wrapping at 256, to one field byte. CreateKey and ValidateKey
        /// must share this seed or the decoded fields shift. It must be 8 characters because
        /// indices 0 to 7 are used.
        /// </summary>
        const string m_seed = "SEED1234";
        const string m_regInstallkey = "Installation Key";
        const string m_securityKey = "REPLACE_WITH_32_CHAR_SECRET_KEY3";
        const string m_registryKey = "SOFTWARE\\quateNia";

        const string m_quateNiaAdminFileName = "\\pidsysadminfile.dat";

		/// <summary>
		/// ValidateInstallKey can also return 2, which means the key has expired.
		/// </summary>
		const int VALIDATION_FAILED = 1;
		const int VALIDATION_SUCCESS = 0;

        #endregion Constants

        /// <summary>
        /// Local machine registry object
        /// </summary>
		private RegistryKey m_localMachineRegistryKey = Registry.LocalMachine;

		#region Constructors

        public SecurityKey()
		{
		}

		#endregion Constructors

		#region Methods

        /// <summary>
        /// CreateKey
        /// </summary>
        /// <param name="options"></param>
        /// <param name="setExpiryDate"></param>
        /// <param name="expiryDate"></param>
        /// <returns></returns>
        public string CreateKey(
			uint options,
			bool setExpiryDate,
			DateTime expiryDate)
		{
            // If the seed length is not 8 chars then throw an exception
            if (m_seed.Length != 8)
                throw new Exception("The installation key seed value must be 8 characters");

            // Create random bytes for the serial number
			Random rnd = new Random(int.Parse(Guid.NewGuid().ToString().Substring(0, 8), NumberStyles.HexNumber));
			// Only bytes 0, 4, 8 and 12 get random values, each from 0 to 254. The other bytes
			// stay zero before hashing.
			byte[] serial = new byte[m_serialByteLen];
            byte[] seed = Encoding.ASCII.GetBytes(m_seed);

            // Leave a space so that we can write the
            // racodng serial number and options values
            for (int i = 0; i < m_serialByteLen; i += 4)
			    serial[i] = (byte)rnd.Next(0, 255);

            // Hash the origonal serial number
            MD5 md5 = MD5.Create();
            // MD5 always yields 16 bytes, which matches the 32 hex digits ValidateKey expects.
            // Some of these bytes are overwritten by the fields below.
            byte [] hashedSerialNumber = md5.ComputeHash(serial);

            /* We use a series of random char generation for the serial number parts.
             * Some parts use custom chars to align with byte values
			 */
			int year;
            // The year is split into two bytes. For example, 2025 is 0x07E9, so byte 3 gets
            // seed[1]+0xE9 and byte 6 gets seed[3]+0x07. A year below 256 would decode as having
            // no expiry.
            if (setExpiryDate)
            {
                year = expiryDate.Year;
				hashedSerialNumber[3] = (byte)(seed[1] + (byte)(year & 0xff));
                year >>= 8;
                hashedSerialNumber[6] = (byte)(seed[3] + (byte)(year & 0xff));
            	hashedSerialNumber[12] = (byte)(seed[5] + (byte)(expiryDate.Month & 0xff));
            	hashedSerialNumber[4] = (byte)(seed[7] + (byte)(expiryDate.Day & 0xff));
			}
			else
			{
				// Byte 6 stores the seed byte alone, so the decoded high year byte is 0, which
				// ValidateKey reads as no expiry. Bytes 3, 12 and 4 only hold random filler.
				hashedSerialNumber[3] = (byte)(seed[1] + (byte)rnd.Next(32, 255));
				hashedSerialNumber[6] = seed[3];
				hashedSerialNumber[12] = (byte)(seed[5] + (byte)rnd.Next(32, 255));
				hashedSerialNumber[4] = (byte)(seed[7] + (byte)rnd.Next(32, 255));
			}

            // Now write the options value
            uint opts = options;
			// For example, options 2 gives byte 1 = seed[0]+2, while bytes 5, 9 and 13 hold just
			// their seed bytes.
			hashedSerialNumber[1] = (byte)(seed[0] + (byte)(opts & 0xff));
			opts >>= 8;
			hashedSerialNumber[5] = (byte)(seed[2] + (byte)(opts & 0xff));
			opts >>= 8;
			hashedSerialNumber[9] = (byte)(seed[4] + (byte)(opts & 0xff));
			opts >>= 8;
			// This is the last field written. The checksum covers every byte except byte 7, so it
			// must be computed after all the writes.
			hashedSerialNumber[13] = (byte)(seed[6] + (byte)(opts & 0xff));

            // Calculate the checksum value and then write the chehksum value to the serial key
            CalculateChecksum(ref hashedSerialNumber);

            // Now convert to a string. Add dash separators for readability
            string serialString = HexEncoding.ToString(hashedSerialNumber);
            // From 32 hex digits this makes four groups of eight. Each insert index includes the
            // dashes already added: 8, then 17, then 26.
            serialString = serialString.Insert(8, "-");
            serialString = serialString.Insert(17, "-");
            serialString = serialString.Insert(26, "-");
            
            return serialString;
		}

		/// <summary>
		/// ValidateInstallKey
		/// </summary>
		/// <param name="code"></param>
        /// <param name="options"></param>
        /// <returns></returns>
		public int ValidateInstallKey(
            string code, 
            ref uint options)
		{
			// Returns 0 for a valid key, 1 for an invalid key and 2 for an expired one. The expiry
			// date has no time part, so a key expiring on 10 March counts as expired from 00:00
			// local time on that day.
			int result = VALIDATION_SUCCESS;
			options = 0;
			bool isExpirySet = false;
			DateTime expiryDate = DateTime.Now;

			if (!this.ValidateKey(code, ref options, ref isExpirySet, ref expiryDate))
			{
				// validation fails because the code is invalid, i.e. security reasons
				result = VALIDATION_FAILED;
			}
			else if (isExpirySet && expiryDate < DateTime.Now) // check the expiry date
			{
				// The code has expired so return expired
				result = 2;
			}
			return result;
		}

		/// <summary>
		/// The plain data is a 4-byte BIOS serial length, followed by the ASCII serial and then the
		/// code. It is encrypted with Encryption's default key. Any exception makes this return
		/// false.
		/// </summary>
		public bool WriteInstallationKey(
			string code)
		{
			bool saved = false;
			try
			{
				// Get the BIOS Id.
				SystemInfo sysInfo = new SystemInfo();
				string BIOSId = "";
				sysInfo.GetBIOSId(ref BIOSId);

				// Get the length of the bios id
				int BIOSIdLen = BIOSId.Length;

				// Create the plain text stream that we will encrypt
				string installKeyString = BIOSId + code;

				// Computer the length of the bytes we will encrypt
				byte[] encryptThis = new byte[4 + installKeyString.Length];

				// Convert Int32 to 32-bit LE-ordered (least-significant-byte-first) byte array.
				// The byte order is important here to be platform consistent.
				if (BitConverter.IsLittleEndian)
				{
					// Either branch writes the length in the host's own byte order, which is what
					// BitConverter.ToInt32 reads back. For example, length 10 is written as 0A 00
					// 00 00 on little-endian hardware.
					encryptThis[3] = (byte)(BIOSIdLen >> 24);
					encryptThis[2] = (byte)(BIOSIdLen >> 16);
					encryptThis[1] = (byte)(BIOSIdLen >> 8);
					encryptThis[0] = (byte)(BIOSIdLen);
				}
				else  // centric with big-endian
				{
					encryptThis[0] = (byte)(BIOSIdLen >> 24);
					encryptThis[1] = (byte)(BIOSIdLen >> 16);
					encryptThis[2] = (byte)(BIOSIdLen >> 8);
					encryptThis[3] = (byte)(BIOSIdLen);
				}

				// Be consistent and use ASCII here. Not UNICODE!
				byte[] installKeyBytes = Encoding.ASCII.GetBytes(installKeyString);
				// ASCII gives one byte per character, so the copy fills the buffer exactly after
				// the 4-byte prefix.
				Buffer.BlockCopy(installKeyBytes, 0, encryptThis, 4, installKeyBytes.Length);
		
				// Encrypt the data
				byte[] encrypted = Encryption.Encrypt(encryptThis);

				// Write the encryted data to a file in the system's directory
				if (encrypted.Length > 0)
				{
					// Create the filename spec
					string filepath = Environment.SystemDirectory + m_quateNiaAdminFileName;

					// Create the file and write the data
					FileStream fs = File.Create(filepath);
					// File.Create replaces any existing file, so only the latest code is kept.
					fs.Write(encrypted, 0, encrypted.Length);
					fs.Close();
					saved = true;
				}
			}
			catch
			{
			}

			return saved;
		}

		/// <summary>
		/// demoKey starts as true and code starts empty, so any failure or exception leaves them
		/// that way. keyType is only set once the stored key passes ValidateKey.
		/// </summary>
		public bool ValidateInstallationKey(
			ref string code,
			ref bool demoKey,
            ref int keyType)
		{
			bool validated = false;
			demoKey = true;
			code = "";
			try
			{
				// Get the BIOS Id.
				SystemInfo sysInfo = new SystemInfo();
				string BIOSId = "";
				sysInfo.GetBIOSId(ref BIOSId);

				// Create the file spec to see if the file exists
				string filepath = Environment.SystemDirectory + m_quateNiaAdminFileName;

				// Check whether the file exists
				FileInfo fi = new FileInfo(filepath);
				if (fi.Exists)
				{
					// Set-up the byte buffer
					byte[] encrypted = new byte[fi.Length];

					// Open the filr for reading and read it into the buffer.
					FileStream fs = File.OpenRead(filepath);
					fs.Read(encrypted, 0, encrypted.Length);
					fs.Close();

					// Decrypt the data
					byte[] decrypted = Encryption.Decrypt(encrypted);

					// Get the BIOS length value and skip past it
					int BIOSIdLenFromFile = BitConverter.ToInt32(decrypted, 0);

					// Get the bios id and install key sttings individually
					byte [] plainText = new byte[decrypted.Length - 4];
					// The first 4 bytes are the length prefix. That length is what splits the rest
					// into the BIOS serial and the code.
					Buffer.BlockCopy(decrypted, 4, plainText, 0, decrypted.Length - 4);

					// Convert the array to an ASCII string
					string plainTextString = Encoding.ASCII.GetString(plainText);
					string BIOSIdFromFile = plainTextString.Substring(0, BIOSIdLenFromFile);
					string validationString = plainTextString.Substring(BIOSIdLenFromFile);

					// Test if we have a valid BIOS ID then we should be able to
					// Validate this is a valid install key
					if (BIOSIdFromFile == BIOSId)
					{
						uint validationOptions = 0;
						bool isExpirySet = false;
						DateTime expiryDate = DateTime.UtcNow;

						if (this.ValidateKey(validationString, ref validationOptions, ref isExpirySet, ref expiryDate))
						{
						    //return the key type
                            this.GetKeyType(validationOptions, ref keyType, ref demoKey);

							// Unlike ValidateInstallKey, an expired key still validates here but
							// is downgraded to demo. The comparison is done in UTC.
							if (isExpirySet && DateTime.Compare(expiryDate, DateTime.UtcNow) < 0)
								demoKey = true;

							validated = true;
							code = validationString;
						}
					}
				}
			}
			catch
			{
			}

			return validated;
		}

        /// <summary>
        /// keyType defaults to 8 with demoKey false. Options with none of the known bits keep type
        /// 8 but leave demoKey false.
        /// </summary>
        public void GetKeyType(
            uint options,
            ref int keyType,
            ref bool demoKey)
        {
            // Default to demo key
            keyType = (int)m_demoOptionValue;
            demoKey = false;

            // Now check the key types

            // First for Demo mode
            if ((options & m_demoOptionValue) == m_demoOptionValue)
            {
                demoKey = true;
                return;
            }

            // Pro mode
            if ((options & m_proOptionValue) == m_proOptionValue)
            {
                keyType = (int)m_proOptionValue;
                return;
            }

            // Workstation mode
            if ((options & m_workstationOptionValue) == m_workstationOptionValue)
            {
                keyType = (int)m_workstationOptionValue;
                return;
            }

            // Lite mode
            if ((options & m_liteOptionValue) == m_liteOptionValue)
            {
                keyType = (int)m_liteOptionValue;
            }
        }

        /// <summary>
        /// Validates the key.
        /// Key is invalid if the key is incorrectly formatted
        /// </summary>
        /// <param name="code">The code.</param>
        /// <param name="options">The options.</param>
        /// <param name="isExpiryDateSet">if set to <c>true</c> [is expiry date set].</param>
        /// <param name="expiryDate">The expiry date.</param>
        /// <param name="keyType">Key type.</param>
        /// <returns></returns>
        public bool ValidateKey(
			string code,
			ref uint options,
			ref bool isExpiryDateSet,
			ref DateTime expiryDate,
            ref int keyType)
		{
            bool validated = ValidateKey(
			    code,
			    ref options,
			    ref isExpiryDateSet,
			    ref expiryDate);
            return validated;
        }

        /// <summary>
        /// Validates the key.
        /// </summary>
        /// <param name="code">The code.</param>
        /// <param name="options">The options.</param>
        /// <param name="isExpiryDateSet">if set to <c>true</c> [is expiry date set].</param>
        /// <param name="expiryDate">The expiry date.</param>
        /// <returns></returns>
        public bool ValidateKey(
            string code,
            ref uint options,
            ref bool isExpiryDateSet,
            ref DateTime expiryDate)
		{
			// The outputs are reset first, so a rejected code yields options 0 and no expiry.
			bool validated = false;
			options = 0;
			isExpiryDateSet = false;
            expiryDate = DateTime.UtcNow;

            // Remove all dashes
            int DashIndex = 0;
            // Dashes may appear anywhere and are all removed before the length check. A null code
            // throws here.
            while ((DashIndex = code.IndexOf('-')) > -1)
                code = code.Remove(DashIndex, 1);

            // convert the entered code to uppercase
            code = code.ToUpper();

			// Check that we have the expected number of hex digits
			if (code.Length == 32)
			{
                int hexCodeLength = 0;

                // GEt the hext digits from the code
				byte[] hexCode = HexEncoding.GetBytes(code,out hexCodeLength);

				// Get the option value.
                byte[] seed = Encoding.ASCII.GetBytes(m_seed);
				// The fields are decoded by subtracting the seed byte that CreateKey added. The
				// byte cast undoes the wrap: stored 0x10 minus seed 0x50 gives 0xC0.
				if (ValidateChecksum(hexCode))
				{
					options = 0;
                    options = (byte)(hexCode[13] - seed[6]);
					options = options << 8; 
                    options = options + (byte)(hexCode[9] - seed[4]);
					options = options << 8;
                    options = options + (byte)(hexCode[5] - seed[2]);
					options = options << 8;
                    options = options + (byte)(hexCode[1] - seed[0]);
					
					// Check for expiry date
					int expiryDay = (byte)(hexCode[4] - seed[7]);
					int expiryMonth = (byte)(hexCode[12] - seed[5]);

					// A zero high year byte means no expiry, and in that case the low year byte is
					// ignored.
					int expiryYear = (byte)(hexCode[6] - seed[3]);
					if (expiryYear != 0)
                    {
						expiryYear <<= 8;
                        expiryYear += (byte)(hexCode[3] - seed[1]);
                    }
					
					if (expiryYear != 0)
					{
						isExpiryDateSet = true;
						// A month or day out of range throws ArgumentOutOfRangeException, which
						// this method does not catch.
						expiryDate = new DateTime(expiryYear, expiryMonth, expiryDay);
					}

					validated = true;
				}
			}

			return validated;
		}

        /// <summary>
        /// Encodes the key.
        /// </summary>
        /// <returns></returns>
        private string EncodeKey()
        {
            // Pad the machine name with the remaining characters
            // of m_securityKey
                     
            string str = String.Empty;
            // The machine name is filled out to 32 characters with the key's characters from that
            // position on. A name of 32 or more characters is kept whole.
            StringBuilder builder = new StringBuilder(Environment.MachineName);
            for (int i = Environment.MachineName.Length; i < m_securityKey.Length; i++)
            {
                builder.Append(m_securityKey[i]);
            }
			str = builder.ToString();
            return str;                 
        }

        /// <summary>
        /// Validates the key.
        /// </summary>
        /// <param name="code">The code.</param>
        /// <param name="registryKey">The registry key.</param>
        /// <returns></returns>
        public bool ValidateKey(string code, string registryKey)
		{
			uint options = 0;
			bool isExpirySet = false;
			DateTime expiryDate = DateTime.UtcNow;

			return ValidateKey(code, ref options, ref isExpirySet, ref expiryDate, registryKey);
		}

        /// <summary>
        /// Validates the key.
        /// </summary>
        /// <param name="code">The code.</param>
        /// <param name="options">The options.</param>
        /// <param name="isExpiryDateSet">if set to <c>true</c> [is expiry date set].</param>
        /// <param name="expiryDate">The expiry date.</param>
        /// <param name="registryKey">The registry key.</param>
        /// <returns></returns>
        public bool ValidateKey(
			string code, 
			ref uint options, 
			ref bool isExpiryDateSet, 
			ref DateTime expiryDate,
			string registryKey)
		{
			bool validated = false;
			try
			{
				//Retrieve registry target. Creates one if it doesn't exist
				RegistryKey registryTargetPath = m_localMachineRegistryKey;
				RegistryKey subKey = registryTargetPath.OpenSubKey(registryKey, true);
				if (subKey == null)
				{
					subKey = registryTargetPath.CreateSubKey(registryKey);
					subKey = registryTargetPath.OpenSubKey(registryKey, true);
				}
				// The value is cleared before validating, so an exception partway through leaves
				// it empty.
				subKey.SetValue(m_regInstallkey, "");
            
				// Compute our key
				validated = ValidateKey(code, ref options, ref isExpiryDateSet, ref expiryDate);

				if (!validated)
					subKey.SetValue(m_regInstallkey, "");
				else
					subKey.SetValue(m_regInstallkey, code);
		
				registryTargetPath.Close();
			}
			catch
			{
			}

			return validated;
		}

        /// <summary>
        /// Keys the type.
        /// </summary>
        /// <param name="keyVal">The key val.</param>
        /// <returns></returns>
        public string KeyType(int keyVal)
        {
            string type = "(unknown)";
            // This uses the same order as GetKeyType; for example, 3 reads as Pro.
            if ((keyVal & m_demoOptionValue) == m_demoOptionValue)
                type = "Demo";
            else if ((keyVal & m_proOptionValue) == m_proOptionValue)
                type = "Pro";
            else if ((keyVal & m_workstationOptionValue) == m_workstationOptionValue)
                type = "Workstation";
            else if ((keyVal & m_liteOptionValue) == m_liteOptionValue)
                type = "Lite";
            return type;
        }

        /// <summary>
        /// Calculates the checksum.
        /// </summary>
        /// <param name="bytes">The bytes.</param>
        private void CalculateChecksum(
			ref byte[] bytes)
		{
			long checksum = 0;
			for (int i = 0; i < bytes.Length; i++)
			{
                // Leave out the bye we are using to store the checksum 
				if (i != m_checksumByte)
					checksum += bytes[i];
			}
		
			// The checksum is the sum of the other 15 bytes mod 103, so it ranges from 0 to 102.
			// For example, a sum of 2000 gives 43.
			bytes[m_checksumByte] = (byte)(checksum % 103);
		}

		/// <summary>
		/// Validates the checksum.
		/// </summary>
		/// <param name="bytes">The bytes.</param>
		/// <returns></returns>
		private bool ValidateChecksum(byte[] bytes)
		{
			long checksum = 0;
			for (int i = 0; i < bytes.Length; i++)
			{
                // Leave out the bye we are using to store the checksum 
                if (i != m_checksumByte)
					checksum += bytes[i];
			}
		
			// A code whose byte 7 is 103 or more can never pass this check.
			return (bytes[m_checksumByte] == (checksum % 103));
		}

		/// <summary>
		/// Calcualte the MD5 hash of the string.
		/// </summary>
		/// <param name="input">The text to be hashed.</param>
		/// <returns>
		/// Returns a string containing the MD5 hash of the input
		/// </returns>
		private string CalculateMD5Hash(string input)
		{
			// Convert to uppercase
            input = input.ToUpper();

			// Create the hash algorithm
            MD5 md5 = MD5.Create();
        
			// use Ascii so that string to convert to the bytes of the 
			// of the MD5 has function is consistent on all plaforms
			byte[] inputBytes = Encoding.ASCII.GetBytes(input);
		
            // Compute the hash bytes
			byte[] hash = md5.ComputeHash(inputBytes);

			// Convert the hash bytes to a hex string
			return HexEncoding.ToString(hash);
		}

        #endregion Methods
    }

    /// <summary>
    /// SystemInfo
    /// </summary>
    public class SystemInfo
    {
        /// <summary>
        /// GetBIOSId
        /// </summary>
        /// <param name="SerialNumber"></param>
        public void GetBIOSId(ref string SerialNumber)
        {
            // The serial stays empty when WMI returns no SerialNumber, and the install file then
            // stores a length of 0.
            SerialNumber = "";
            List<string> SearchingForItems = new List<string>();
            SearchingForItems.Add("SerialNumber");
            Hashtable FoundValues;
            string Key = "Win32_BIOS";
            GetInfo(Key, SearchingForItems, out FoundValues);

            // Get the Serial Number from the found return values
            if (FoundValues.ContainsKey("SerialNumber"))
                SerialNumber = FoundValues["SerialNumber"].ToString();
        }


        /// <summary>
        /// This function will get the Win32_... info if it exists
        /// </summary>
        /// <param name="Key">Win32_... Key for info</param>
        /// <param name="SearchValues">Name of the item we are looking for</param>
        /// <param name="FoundValues">Returned value and found key values</param>
        private void GetInfo(string Key, List<string> SearchValues, out Hashtable FoundValues)
        {
            FoundValues = new Hashtable();
            ManagementObjectSearcher query;
            query = new ManagementObjectSearcher("SELECT * FROM " + Key);
            try
            {
                foreach (ManagementObject m in query.Get())
                {
                    if (m.Properties.Count > 0)
                    {
                        foreach (PropertyData p in m.Properties)
                        {
                            foreach (string s in SearchValues)
                            {
                                // Null or empty property values are skipped, so they never appear
                                // in FoundValues.
                                if (s == p.Name && p.Value != null && p.Value.ToString() != "")
                                {
                                    string ValueType = p.Value.GetType().ToString();
                                    switch (ValueType)
                                    {
                                        case "System.String[]":
                                            FoundValues[s] = p.Value;
                                            break;
                                        case "System.UInt16[]":
                                            // The numbers are joined without separators; for
                                            // example, {1, 23} becomes "123".
                                            UInt16[] a16 = (UInt16[])p.Value;
                                            string Result = "";
                                            foreach (UInt16 U16 in a16)
                                            {
                                                Result += U16.ToString();
                                            }
                                            FoundValues[s] = Result;
                                            break;
                                        default:
                                            FoundValues[s] = p.Value;
                                            break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // After a failure, FoundValues keeps whatever was gathered so far. That may be
                // nothing, in which case the caller gets an empty serial.
                MessageBox.Show("Failed to get data. Error:\n" + err.Message, "Error", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }
    }
}
