/*
 * Holds one shared DataRecordsAccessLayer in a static field, null until assigned elsewhere.
 */
namespace DAL
{
    public class DRAL
    {
        public static DataRecordsAccessLayer m_dataAccessLayer = null;
    }
}
