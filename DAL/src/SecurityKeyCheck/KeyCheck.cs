/*
 * Returns the status flag that the installation key validation sets through a ref argument, false
 * unless it reports true.
 */
namespace SecurityKeyCheck
{
	public class KeyCheck
	{
		public KeyCheck()
		{
		}

        public bool IsDemoKey()
		{
            bool TRUE = true;
            bool ret = false;
			bool pStatus;
            int pErrorNumber;
			string pErrorMsg = "";
			pStatus = false;
			pErrorNumber = 0;

            // Only pStatus decides the result; the error message and number it fills in are not
            // read here.
            new quateNia.Key.SecurityKey().ValidateInstallationKey(ref pErrorMsg, ref pStatus, ref pErrorNumber);
            
           if (pStatus == TRUE)
            {
                ret = true;
            }
			return ret;
		}
	}
}
