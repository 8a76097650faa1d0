/*
 * Reads and writes the tests_data table, where each row belongs to a device and a test list. Reads
 * by device go through a static cache filled by GetTestsDataByFilter, which joins test_lists and
 * supported_devices to add their names to each row. The single-row read by ID skips those joins.
 * SaveTestsData and DeleteTestsData clear the affected cache entries before writing. On update,
 * save returns the caller's object; on insert it returns the freshly read row. AddTestsDataTable
 * creates the table and its indexes.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using DatabaseLayer.Helpers;

namespace DatabaseLayer.Models
{
    /// <summary>
    /// store information of test/parameter that supported for device driver
    /// </summary>
    public class TestData
    {
        /// <summary>
        /// Tests cached per device ID. The entry for a device is removed when a test with that
        /// DeviceID is saved or deleted through this class, and on update also the entry of the
        /// device the test had before.
        /// </summary>
        private static readonly Dictionary<int, List<TestData>> Caching = new Dictionary<int, List<TestData>>();

        public int ID { get; set; }
        [Column("device_id")]
        public int DeviceID { get; set; }
        [Column("lis_test_id")]
        public string LISTestID { get; set; }
        [Column("test_list_id")]
        public int TestListID { get; set; }
        [Column("code")]
        public string Code { get; set; }
        [Column("name")]
        public string Name { get; set; }
        [Column("device_name")]
        public string DeviceName { get; set; }
        [Column("test_list_name")]
        public string TestListName { get; set; }
        [Column("sample_type")]
        public string SampleType { get; set; } = "";
        [Column("priority")]
        public string Priority { get; set; }
        [Column("send")]
        public bool SendToDevice { get; set; }
        [Column("recive")]
        public bool ReciveFromDevice { get; set; }
        /// <summary>
        /// save the value '0' in this column of database for unlimited count after point
        /// </summary>
        [Column("precision")]
        public string Precision { get; set; } = "";

        #region Static methods

        /// <summary>
        /// find all test that are sopported by device
        /// </summary>
        /// <param name="deviceId">Device ID</param>
        /// <returns></returns>
        public static List<TestData> GetTestsDataByDeviceID(int deviceId)
        {
            // A hit returns the cached list itself, so changes a caller makes to it persist in the
            // cache.
            if (Caching.TryGetValue(deviceId, out List<TestData> cachedValue))
            {
                return cachedValue;
            }

            // The column is qualified with tests_data because the joined test_lists table also has
            // a device_id column.
            List<TestData> tests = TestData.GetTestsDataByFilter($"tests_data.device_id = {deviceId}");
            // Only non-empty results are cached. A device with no tests is queried again on every
            // call, and so is a query that failed and returned an empty list.
            if (tests.Count > 0)
            {
                Caching[deviceId] = tests;
            }

            return tests;
        }
        public static List<TestData> GetTestsDataByFilter(string where)
        {
            // where is appended verbatim after WHERE, so callers pass a full SQL condition and
            // qualify ID, name or device_id with a table name, since the joined tables share those
            // column names. An empty string leaves a bare WHERE, the query fails, and the catch
            // returns an empty list. The LEFT JOINs keep tests whose list or device row is
            // missing; their TestListName and DeviceName come back null.
            string query =
                "SELECT tests_data.ID,tests_data.device_id,lis_test_id,tests_data.test_list_id,tests_data.name,code,priority,sample_type,send,recive,precision, " +
                "test_lists.[name] AS test_list_name, " +
                "[supported_devices].[name] AS device_name " +
                "FROM [tests_data] " +
                "LEFT JOIN test_lists ON [tests_data].[test_list_id] = test_lists.[ID] " +
                "LEFT JOIN [supported_devices] ON [tests_data].[device_id] = [supported_devices].[ID] " +
                "WHERE " + where;
            try
            {
                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                return cn.Query<TestData>(query).ToList();
            }
            catch
            {
                return new List<TestData>();
            }
        }

        public static TestData GetTestsDataByID(int TestID)
        {
            // Reads tests_data alone, so DeviceName and TestListName stay null on the result. No
            // row makes QuerySingle throw, which gives a blank TestData with ID and DeviceID 0.
            const string query = "SELECT ID, device_id, lis_test_id, test_list_id, name, code, priority, sample_type, send, recive, precision " +
                                 "FROM [tests_data] WHERE ID = @TestID";
            try
            {
                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                return cn.QuerySingle<TestData>(query, new {TestID});
            }
            catch (Exception)
            {
                return new TestData();
            }
        }

        public static TestData SaveTestsData(TestData test, bool forceInsert = false)
        {
            // Cleared before any write; from here on, errors are thrown to the caller rather than
            // caught.
            Caching.Remove(test.DeviceID);
            using IDbConnection cn = Database.GetSqLiteConnection();
            cn.Open();
            if (test.ID != 0 && !forceInsert)
            {
                // The test may move to another device, whose old entry then lists it no more.
                Caching.Remove(GetTestsDataByID(test.ID).DeviceID);
                const string updateQuery = @"UPDATE [tests_data] SET device_id =@DeviceID, 
                            lis_test_id =@LISTestID, test_list_id =@TestListID, 
                            name =@Name , code =@Code, priority =@Priority, 
                            sample_type =@SampleType, send =@SendToDevice, 
                            recive =@ReciveFromDevice, precision =@Precision 
                            WHERE ID =@ID";
                cn.Execute(updateQuery, test);
                // The caller's object is returned unchanged, so its DeviceName and TestListName
                // are not refreshed when DeviceID or TestListID changed.
                return test;
            }

            var insertQuery = @"INSERT INTO [tests_data]([device_id],[lis_test_id],[test_list_id],
                        [name],[code],[priority],[sample_type],[send],[recive],[precision]) 
                        VALUES(@DeviceID, @LISTestID, @TestListID , @Name, @Code, @Priority, 
                        @SampleType, @SendToDevice, @ReciveFromDevice, @Precision) ; SELECT last_insert_rowid();";

            // With forceInsert and a non-zero ID, the row is stored under that ID, and an ID
            // already in use makes the INSERT throw. With ID 0, the plain INSERT runs and SQLite
            // assigns the ID.
            if (forceInsert && test.ID != 0)
            {
                insertQuery = @"INSERT INTO [tests_data](ID,[device_id],[lis_test_id],[test_list_id],
                        [name],[code],[priority],[sample_type],[send],[recive],[precision]) 
                        VALUES(@ID,@DeviceID, @LISTestID, @TestListID , @Name, @Code, @Priority, 
                        @SampleType, @SendToDevice, @ReciveFromDevice, @Precision) ; SELECT last_insert_rowid();";
            }

            // last_insert_rowid on this same connection returns the new row's ID, including an ID
            // written explicitly.
            var id = cn.QuerySingle<int>(insertQuery, test);

            // The re-read returns the stored values but, being the non-joined read, without device
            // and test list names.
            return GetTestsDataByID(id);
        }

        public static void DeleteTestsData(TestData test)
        {
            Caching.Remove(test.DeviceID);
            using IDbConnection cn = Database.GetSqLiteConnection();
            cn.Open();
            var query = "DELETE FROM [tests_data] WHERE ID =@ID";
            // Only ID is sent as a parameter. sub_tests rows that reference this test go through
            // their ON DELETE CASCADE when SQLite enforces foreign keys.
            cn.Execute(query, new { test.ID });
        }
        /// <summary>
        /// create the tests_data table when database is empty and have no table
        /// </summary>
        public static void AddTestsDataTable()
        {
            // All four statements share one try. If CREATE TABLE fails, for instance because the
            // table exists, the index statements are not attempted either.
            try
            {
                string query;
                using IDbConnection connection = Database.GetSqLiteConnection();

                query =
                    @"CREATE TABLE 'tests_data' (
	                    'ID'	INTEGER NOT NULL,
	                    'device_id'	INTEGER NOT NULL,
	                    'lis_test_id'	TEXT NOT NULL COLLATE NOCASE,
	                    'test_list_id'	INTEGER NOT NULL,
	                    'name'	TEXT NOT NULL COLLATE NOCASE,
	                    'code'	TEXT NOT NULL COLLATE NOCASE,
	                    'priority'	TEXT NOT NULL COLLATE NOCASE,
	                    'sample_type'	TEXT COLLATE NOCASE,
	                    'send'	INTEGER NOT NULL,
	                    'recive'	INTEGER NOT NULL,
	                    'precision'	TEXT COLLATE NOCASE,
                        FOREIGN KEY('device_id') REFERENCES 'supported_devices'('ID') ON DELETE CASCADE,
                        FOREIGN KEY('test_list_id') REFERENCES 'test_lists'('ID') ON DELETE CASCADE,
	                    PRIMARY KEY('ID' AUTOINCREMENT));";
                connection.Open();
                connection.Execute(query);

                // The device_id index matches the filter that GetTestsDataByDeviceID builds; the
                // later two add code alone and the device, list and code combination.
                query = @"CREATE INDEX [tests_data_IX_tests_data] ON [tests_data] ([device_id] DESC)";
                connection.Execute(query);

                query = @"CREATE INDEX [tests_data_IX_tests_data_2] ON [tests_data] ([code] DESC)";
                connection.Execute(query);

                query =
                    @"CREATE INDEX [tests_data_IX_tests_data_3] ON [tests_data] ([device_id] DESC, [test_list_id] DESC, [code] DESC)";
                connection.Execute(query);
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
