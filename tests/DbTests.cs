/*
 * xUnit tests that drive DB against tables in the product database, reached through the
 * BackEndTests ODBC source. Each test builds a fresh card configuration with Fixtures.CardConfig
 * and recreates its tables, so no test depends on rows left by another. Every body runs inside
 * NoBoxes, so any message box DB shows makes the test fail. DB is used through its own calls, and
 * Fixtures.Sql checks the stored rows directly. The layer test at the end shares CardsConfig, Open
 * and SaveCard with these tests.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using DAL;
using quateNia.Database;
using Xunit;

namespace BackEnd.Tests
{
    public class DbTests
    {
        /// <summary>
        /// Name/value pairs: CARDS is the key table and ID its key field.
        /// </summary>
        static readonly string[] CardSettings = { "KEYTABLENAME", "CARDS", "TABLEKEY", "ID" };
        /// <summary>
        /// Table/field pairs. Pair n becomes FIELDINDEX n, which the tests address as USERINFOn: ID
        /// is USERINFO1, NAME is USERINFO2, and PSYS_SERIAL, which holds the card number, is
        /// USERINFO10.
        /// </summary>
        static readonly string[] CardFields = { "CARDS", "ID", "CARDS", "NAME", "CARDS", "AGE", "CARDS", "SIZE", "CARDS", "HEIGHT",
            "CARDS", "WEIGHT", "CARDS", "ACTIVE", "CARDS", "GRADE", "CARDS", "BORN", "CARDS", "PSYS_SERIAL" };

        /// <summary>
        /// A card configuration on the product database with the given settings, fields and relationships.
        /// </summary>
        static string Config(string[] settings, string[] fields, params string[] relationships)
        {
            // SOURCEDBQ comes first and names the ODBC source Fixtures.Dsn; the caller's settings
            // follow as further name/value pairs.
            return Fixtures.CardConfig(new[] { "SOURCEDBQ", Fixtures.Dsn }.Concat(settings).ToArray(), fields, relationships);
        }

        /// <summary>
        /// A new empty CARDS table (text key field ID) and its card configuration.
        /// </summary>
        internal static string CardsConfig(params string[] settings)
        {
            // Dropping the table first gives each test an empty CARDS table, whatever earlier
            // tests saved.
            Fixtures.Sql("DROP TABLE IF EXISTS CARDS");
            // The column types cover each typed getter the read test uses, from INT to DATETIME.
            Fixtures.Sql("CREATE TABLE CARDS (ID VARCHAR(20) PRIMARY KEY, NAME VARCHAR(50), AGE INT, SIZE SMALLINT, HEIGHT FLOAT, " +
                "WEIGHT DOUBLE, ACTIVE BIT, GRADE CHAR(1), BORN DATETIME, PSYS_SERIAL INT)");
            // Extra settings from a test, such as ALLOWDATABASEUPDATE False, are appended after
            // the key table settings.
            return Config(CardSettings.Concat(settings).ToArray(), CardFields);
        }

        /// <summary>
        /// A DB on the card configuration, initialised with the key field type read from the schema.
        /// </summary>
        internal static DB Open(string cardPath)
        {
            // Asserting on Initialise makes a failed set-up stop the test here rather than at a
            // later, less clear assertion.
            DB db = new DB(cardPath, false);
            Assert.True(db.Initialise("", "", -1));
            return db;
        }

        static DB Cards(params string[] settings)
        {
            return Open(CardsConfig(settings));
        }

        internal static void SaveCard(DB db, string id, int cardNumber)
        {
            // The key goes into USERINFO1 (ID) before the record is saved under cardNumber.
            db.New();
            db.SetField("USERINFO1", id);
            Assert.True(db.Save(cardNumber));
        }

        static long Count(string table)
        {
            // Convert.ToInt64 lets the count be compared with integer literals, whatever numeric
            // type the ODBC driver returns.
            return Convert.ToInt64(Fixtures.Sql("SELECT COUNT(*) FROM " + table));
        }

        internal static void NoBoxes(Action action)
        {
            // CloseBoxes closes each box so the action can finish, and Assert.Empty fails the test
            // if any box was shown.
            Assert.Empty(Fixtures.CloseBoxes(action));
        }

        [Fact]
        public void ReadsARecordAndItsFields()
        {
            NoBoxes(() =>
            {
                DB db = Cards();
                // The values follow the column order. The last one sets PSYS_SERIAL to 1, which is
                // why Read(1) finds this row.
                Fixtures.Sql("INSERT INTO CARDS VALUES (?, ?, ?, ?, ?, ?, ?, ?, ?, ?)",
                    "A1", "Ann", 42, (short)7, 1.5f, 2.25, true, "B", new DateTime(1990, 5, 6, 7, 8, 9), 1);
                Assert.True(db.Read(1));
                // The lower-case name still finds the field.
                Assert.Equal("Ann", db.GetField("userinfo2"));
                Assert.Equal(42, db.GetFieldInt("USERINFO3"));
                Assert.Equal(7, db.GetFieldShort("USERINFO4"));
                Assert.Equal(1.5f, db.GetFieldFloat("USERINFO5"));
                Assert.Equal(2.25, db.GetFieldDouble("USERINFO6"));
                Assert.True(db.GetFieldBool("USERINFO7"));
                Assert.Equal("B", db.GetFieldChar("USERINFO8"));
                int year = 0, month = 0, day = 0, hour = 0, minute = 0, second = 0;
                Assert.True(db.GetField("USERINFO9", ref year, ref month, ref day, ref hour, ref minute, ref second));
                Assert.Equal(new DateTime(1990, 5, 6, 7, 8, 9), new DateTime(year, month, day, hour, minute, second));
                // No row has card number 2, so Read returns false, and GetField then gives ""
                // rather than Ann's name.
                Assert.False(db.Read(2));
                Assert.Equal("", db.GetField("USERINFO2"));
                // Card number 0 reads the first record
                Assert.True(db.Read(0));
                Assert.Equal("Ann", db.GetField("USERINFO2"));
            });
        }

        [Fact]
        public void SaveInsertsThenUpdatesARecord()
        {
            NoBoxes(() =>
            {
                // The path is kept so that a second DB can be opened on the same configuration at
                // the end of the test.
                string config = CardsConfig();
                DB db = Open(config);
                // There is no New() call on a freshly opened DB, and Save(1) inserts the row.
                db.SetField("USERINFO1", "A1");
                db.SetField("USERINFO2", "O'Hara");
                db.SetField("USERINFO3", 42);
                db.SetField("USERINFO7", true);
                db.SetField("USERINFO9", 2001, 2, 3, 4, 5, 6);
                Assert.True(db.Save(1));
                Assert.True(db.Read(1));
                Assert.Equal("O'Hara", db.GetField("USERINFO2"));
                Assert.Equal(42, db.GetFieldInt("USERINFO3"));
                Assert.True(db.GetFieldBool("USERINFO7"));
                // Reading BORN directly checks that the six date and time parts reached the
                // DATETIME column.
                Assert.Equal(new DateTime(2001, 2, 3, 4, 5, 6), Fixtures.Sql("SELECT BORN FROM CARDS"));
                // A record read with a quote in its text and empty numbers is saved back as it is
                Assert.True(db.Save(1));
                Assert.Equal("O'Hara", Fixtures.Sql("SELECT NAME FROM CARDS WHERE PSYS_SERIAL = ?", 1));
                // After New, the same key A1 makes Save(1) update the existing row: the count
                // stays 1 and NAME becomes Bob.
                db.New();
                db.SetField("USERINFO1", "A1");
                db.SetField("USERINFO2", "Bob");
                db.SetField("USERINFO9", 2002, 3, 4, 5, 6, 7);
                Assert.True(db.Save(1));
                Assert.Equal(1, Count("CARDS"));
                Assert.Equal("Bob", Fixtures.Sql("SELECT NAME FROM CARDS WHERE PSYS_SERIAL = ?", 1));
                Assert.Equal(new DateTime(2002, 3, 4, 5, 6, 7), Fixtures.Sql("SELECT BORN FROM CARDS"));
                // A number is saved the same where the culture writes a decimal comma
                CultureInfo culture = CultureInfo.CurrentCulture;
                // Under de-DE, 2.25 is written as "2,25". The culture is restored before any
                // assertion, so a failed save cannot leave it changed for later tests.
                CultureInfo.CurrentCulture = new CultureInfo("de-DE");
                db.SetField("USERINFO6", 2.25);
                bool saved = db.Save(1);
                CultureInfo.CurrentCulture = culture;
                Assert.True(saved);
                Assert.Equal(2.25, Fixtures.Sql("SELECT WEIGHT FROM CARDS"));
                // A text key with a quote finds its record again
                SaveCard(db, "B'2", 2);
                // Reading and saving card 2 again leaves two rows, A1 and B'2, so the quoted key
                // matched its own row.
                Assert.True(db.Read(2));
                Assert.True(db.Save(2));
                Assert.Equal(2, Count("CARDS"));
                // With the key field type given, the fields read take their types from the record
                DB typed = new DB(config, false);
                // 0 instead of -1 gives the key field type, per the comment above.
                Assert.True(typed.Initialise("", "", 0));
                Assert.True(typed.Read(1));
                typed.SetField("USERINFO2", "Cy");
                Assert.True(typed.Save(1));
                Assert.Equal("Cy", Fixtures.Sql("SELECT NAME FROM CARDS WHERE PSYS_SERIAL = ?", 1));
            });
        }

        [Fact]
        public void SaveInsertsThenUpdatesOnTwoRelatedTables()
        {
            NoBoxes(() =>
            {
                // Both tables are dropped so the insert-then-update counts start from zero.
                Fixtures.Sql("DROP TABLE IF EXISTS PEOPLE, ADDR");
                Fixtures.Sql("CREATE TABLE PEOPLE (PID INT PRIMARY KEY, NAME VARCHAR(50), PSYS_SERIAL INT)");
                Fixtures.Sql("CREATE TABLE ADDR (PID INT, CITY VARCHAR(50))");
                // USERINFO1 to USERINFO4 map to PEOPLE.PID, PEOPLE.NAME, ADDR.PID and ADDR.CITY.
                // The relationship row links foreign key field PID to key field PID on table ADDR.
                DB db = Open(Config(new[] { "KEYTABLENAME", "PEOPLE", "TABLEKEY", "PID" },
                    new[] { "PEOPLE", "PID", "PEOPLE", "NAME", "ADDR", "PID", "ADDR", "CITY" }, "PID", "PID", "ADDR"));
                db.SetField("USERINFO1", 1000);
                db.SetField("USERINFO2", "Ann");
                db.SetField("USERINFO3", 1000);
                db.SetField("USERINFO4", "Leeds");
                // The first Save(3) inserts into both tables. The second updates them, which
                // Count("ADDR") being 1 confirms.
                Assert.True(db.Save(3));
                db.SetField("USERINFO2", "Bob");
                db.SetField("USERINFO4", "York");
                Assert.True(db.Save(3));
                Assert.True(db.Read(3));
                Assert.Equal("Bob", db.GetField("USERINFO2"));
                Assert.Equal("York", db.GetField("USERINFO4"));
                Assert.Equal(1, Count("ADDR"));
                // The key field was read as numeric, so a formatted number finds the record
                Assert.True(db.SetCardNumber("1,000", 4));
                Assert.True(db.Read(4));
            });
        }

        [Fact]
        public void NothingIsSavedWithoutDatabaseUpdate()
        {
            NoBoxes(() =>
            {
                // With ALLOWDATABASEUPDATE False, Save returns false and CARDS stays empty.
                DB db = Cards("ALLOWDATABASEUPDATE", "False");
                db.SetField("USERINFO1", "A1");
                Assert.False(db.Save(1));
                Assert.Equal(0, Count("CARDS"));
            });
        }

        [Fact]
        public void DeleteRemovesOrRenumbersTheRecord()
        {
            NoBoxes(() =>
            {
                // With ALLOWSQLRECORDDELETION True, Delete removes the row, leaving one of the
                // two.
                DB deleting = Cards("ALLOWSQLRECORDDELETION", "True");
                SaveCard(deleting, "A1", 1);
                SaveCard(deleting, "A2", 2);
                Assert.True(deleting.Delete(1));
                Assert.Equal(1, Count("CARDS"));
                // This configuration has no deletion setting, so Delete(2) keeps the row but sets
                // its PSYS_SERIAL to 0. The record count then drops to 0.
                DB renumbering = Open(Config(CardSettings, CardFields));
                Assert.True(renumbering.Delete(2));
                Assert.Equal(0, Fixtures.Sql("SELECT PSYS_SERIAL FROM CARDS WHERE ID = ?", "A2"));
                Assert.Equal(0, renumbering.GetNumberOfRecords());
            });
        }

        [Fact]
        public void SetCardNumberRenumbersTheRecordFoundByItsKey()
        {
            NoBoxes(() =>
            {
                DB db = Cards();
                SaveCard(db, "A1", 1);
                // The row is found by its key A1 and given card number 5, so Read(5) then reaches
                // it.
                Assert.True(db.SetCardNumber("A1", 5));
                Assert.True(db.Read(5));
                Assert.Equal("A1", db.GetField("USERINFO1"));
            });
        }

        [Fact]
        public void PhotosAreStoredAndExtracted()
        {
            NoBoxes(() =>
            {
                // These settings store photos in table PHOTOS, with PHOTOA and PHOTOB as the two
                // photo fields and ID as the key.
                DB db = Cards("PHOTOINDB", "True", "PHOTOTABLE", "PHOTOS", "PHOTOAFIELD", "PHOTOA", "PHOTOBFIELD", "PHOTOB", "PHOTOKEYFIELD", "ID");
                Fixtures.Sql("DROP TABLE IF EXISTS PHOTOS");
                Fixtures.Sql("CREATE TABLE PHOTOS (ID VARCHAR(20), PHOTOA BLOB, PHOTOB BLOB)");
                byte[] photoA = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
                byte[] photoB = Enumerable.Range(0, 100).Select(i => (byte)(255 - i)).ToArray();
                string file = Path.GetTempFileName();
                File.WriteAllBytes(file, photoB);
                // Saving photos 1 and 2, then photo 1 again under the same key, keeps one PHOTOS
                // row, with the last save replacing photo 1.
                Assert.True(db.SavePhoto(1, file, "A1"));
                Assert.True(db.SavePhoto(2, file, "A1"));
                File.WriteAllBytes(file, photoA);
                Assert.True(db.SavePhoto(1, file, "A1"));
                Assert.Equal(1, Count("PHOTOS"));
                Assert.True(db.LoadPhoto(1, file, "A1", false));
                Assert.Equal(photoA, File.ReadAllBytes(file));
                // Loading with true yields photoB from offset 78 on, which is its last 22 of 100
                // bytes.
                Assert.True(db.LoadPhoto(2, file, "A1", true));
                Assert.Equal(photoB.Skip(78), File.ReadAllBytes(file));
                // A DB whose configuration has no photo settings refuses SavePhoto and writes no
                // row.
                Assert.False(Open(Config(CardSettings, CardFields)).SavePhoto(1, file, "A2"));
                Assert.Equal(1, Count("PHOTOS"));
                File.Delete(file);
            });
        }

        [Fact]
        public void CountsRecordsAndTellsTheirEnd()
        {
            NoBoxes(() =>
            {
                DB db = Cards();
                // An empty table gives 0 records and IsEOF true.
                Assert.Equal(0, db.GetNumberOfRecords());
                Assert.True(db.IsEOF());
                SaveCard(db, "A1", 1);
                SaveCard(db, "A2", 2);
                Assert.Equal(2, db.GetNumberOfRecords());
                Assert.False(db.IsEOF());
                // Reading card 2 sets the end state, and reading card 1 clears it again.
                Assert.True(db.Read(2));
                Assert.True(db.IsEOF());
                Assert.True(db.Read(1));
                Assert.False(db.IsEOF());
            });
        }
    }

    /// <summary>
    /// The layer is created while CARDS is empty, and the cards are saved afterwards through a
    /// separate DB on the same file. The test expects the layer's count and end state to reflect
    /// those later rows.
    /// </summary>
    public class DataRecordsAccessLayerTests
    {
        [Fact]
        public void FrontEndReachesTheRecordsThroughTheLayer()
        {
            DbTests.NoBoxes(() =>
            {
                string cardPath = DbTests.CardsConfig();
                DRAL.m_dataAccessLayer = new DataRecordsAccessLayer(cardPath, false, "", "");
                Assert.Equal(0, DRAL.m_dataAccessLayer.GetNumberOfRecords());
                Assert.True(DRAL.m_dataAccessLayer.IsEOF());
                DB db = DbTests.Open(cardPath);
                DbTests.SaveCard(db, "A1", 1);
                DbTests.SaveCard(db, "A2", 2);
                Assert.Equal(2, DRAL.m_dataAccessLayer.GetNumberOfRecords());
                Assert.False(DRAL.m_dataAccessLayer.IsEOF());
                int month, day, year;
                // The test expects GetRecordDate to give today's date.
                DRAL.m_dataAccessLayer.GetRecordDate(out month, out day, out year);
                Assert.Equal(DateTime.Today, new DateTime(year, month, day));
            });
        }
    }
}
