using System;
using System.Windows.Forms;
using System.Data.OleDb;
using System.Xml.XPath;



using quateNia.Utilities;
using quateNia.Database;

namespace DAL
{
    /// <summary>
    /// This class acts as an intermediary between the DataRecords object, and the
    /// graphics engine.
    /// </summary>
    public class DataRecordsAccessLayer
    {


        private quateNia.Database.DB m_dataRecords;
        private string m_cardPath = "";
        private string m_cardName = "";
        private bool m_tSQL = false;
        private int m_day;
        private int m_month;
        private int m_year;
        private int m_serialInc;
        private int m_serialStart;

        /// <summary>
        /// Opens the records of the card configuration, the key field type read from the schema,
        /// and dates them today.
        /// </summary>
        public DataRecordsAccessLayer(string cardPath, bool tSQL, string username, string password)
        {
            m_cardPath = cardPath;
            m_tSQL = tSQL;
            DateTime today = DateTime.Today;
            m_day = today.Day;
            m_month = today.Month;
            m_year = today.Year;
            m_dataRecords = new DB(m_cardPath, m_tSQL);
            m_dataRecords.Initialise(username, password, -1);
        }

        /// <summary>
        /// Parameter order is month, day, year, so callers must not assume day-first order.
        /// </summary>
        public void GetRecordDate(out Int32 month, out Int32 day, out Int32 year)
        {
                day = m_day;
                month = m_month;
                year = m_year;        
        }

        /// <summary>
        /// Returns the number of records in database
        /// </summary>
        public int GetNumberOfRecords()
        {
            // Delegates to m_dataRecords, which the constructor opens.
            return m_dataRecords.GetNumberOfRecords();      
        }

        /// <summary>
        /// Is the end of file pointer at the end of the file
        /// </summary>
        public Boolean IsEOF()
        {
            // Reports the end-of-file state of the underlying records, not of this layer.
            return m_dataRecords.IsEOF();
        }

        
   }
}
