/*
 * Command-line sample that takes a card configuration path and optional credentials. It prints
 * whether the licence key is a demo, then record count, end state and record date through the
 * shared layer, and finally lists card 1's USERINFO fields read directly through DB.
 */
using System;
using DAL;
using quateNia.Database;
using SecurityKeyCheck;

namespace Example
{
    /// <summary>
    /// Does a caller's part: checks the licence, opens the records for the front end through
    /// DRAL.m_dataAccessLayer and reads card 1 through DB.
    /// </summary>
    class Program
    {
        static int Main(string[] args)
        {
            // Only the path alone or the path with username and password is accepted; any other
            // count prints usage and exits with 1.
            if (args.Length != 1 && args.Length != 3)
            {
                Console.WriteLine("usage: Example.exe CARDCONFIGURATION [USERNAME PASSWORD]");
                return 1;
            }
            // Without credentials, empty strings go to both the layer and DB.
            string username = args.Length == 3 ? args[1] : "";
            string password = args.Length == 3 ? args[2] : "";

            Console.WriteLine("Demo: {0}", new KeyCheck().IsDemoKey());

            // The layer is stored in the static DRAL.m_dataAccessLayer field, and the next three
            // calls go through that field.
            DRAL.m_dataAccessLayer = new DataRecordsAccessLayer(args[0], false, username, password);
            Console.WriteLine("Records: {0}", DRAL.m_dataAccessLayer.GetNumberOfRecords());
            Console.WriteLine("At the end: {0}", DRAL.m_dataAccessLayer.IsEOF());
            int month, day, year;
            DRAL.m_dataAccessLayer.GetRecordDate(out month, out day, out year);
            Console.WriteLine("Record date: {0}/{1}/{2}", month, day, year);

            DB db = new DB(args[0], false);
            // Because of &&, Read(1) runs only after Initialise succeeds.
            if (db.Initialise(username, password, -1) && db.Read(1))
            {
                // Walks USERINFO1, USERINFO2 and so on, and stops at the first field that reads as
                // empty, so an empty field in the middle ends the listing.
                for (int index = 1; db.GetField("USERINFO" + index) != ""; index++)
                {
                    Console.WriteLine("Card 1, USERINFO{0}: {1}", index, db.GetField("USERINFO" + index));
                }
            }
            // Returns 0 even when Initialise or Read failed.
            return 0;
        }
    }
}
