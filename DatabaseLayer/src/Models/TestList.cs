/*
 * Maps the test_lists table, where each named list groups tests under one supported device. Static
 * methods read lists by ID, name or device, save and delete them, and create the table; Device()
 * follows DeviceID back to SupportedDevice. The schema keeps names unique and case-insensitive,
 * and SaveTestList relies on that to re-read a newly inserted list by name. Unlike SubTest and
 * TestData, nothing here is cached.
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
    /// base on the device driver, all test/param are grouped with test list
    /// </summary>
    public class TestList
    {
        public int ID { get; set; }
        [Column("name")]
        public string Name { get; set; }
        [Column("device_id")]
        public int DeviceID { get; set; }

        public SupportedDevice Device()
        {
            // Null when no device has this DeviceID, because GetDeviceByID returns null for a
            // missing row.
            return SupportedDevice.GetDeviceByID(this.DeviceID);
        }


        #region Static methods

        /// <summary>
        /// find test list by ID
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public static TestList GetTestListByID(int ID)
        {
            const string query = "SELECT ID, name, device_id FROM [test_lists] WHERE ID = @ID";
            try
            {
                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                // No match makes QuerySingle throw, which is turned into null.
                return cn.QuerySingle<TestList>(query, new {ID});
            }
            catch (Exception)
            {
                return null;
            }
        }
        /// <summary>
        /// find test list by test list name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static TestList GetTestListByName(string name)
        {
            const string query = "SELECT ID, name, device_id FROM [test_lists] WHERE name =@name";
            try
            {
                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                // name is UNIQUE and NOCASE, so at most one row matches and "Chem" also finds
                // "CHEM".
                return cn.QuerySingle<TestList>(query, new {name});
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// return all test list in database
        /// </summary>
        /// <returns></returns>
        public static List<TestList> GetAllTestList()
        {
            const string query = "SELECT ID, name, device_id FROM [test_lists] ";

            try
            {
                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                return cn.Query<TestList>(query).ToList();
            }
            catch (Exception)
            {
                // Unlike the other list readers, an error here gives null rather than an empty
                // list, so callers check for null.
                return null;
            }
        }

        /// <summary>
        /// find all test list that are sopported by device
        /// </summary>
        /// <param name="deviceId"></param>
        /// <returns></returns>
        public static List<TestList> GetTestListByDeviceID(int deviceId)
        {
            const string query = "SELECT ID, name, device_id FROM [test_lists] WHERE device_id = @deviceId";
            try
            {
                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                return cn.Query<TestList>(query, new {deviceId}).ToList();
            }
            catch (Exception)
            {
                return new List<TestList>();
            }
        }

        public static TestList SaveTestList(TestList testList, bool forceInsert = false)
        {
            using IDbConnection cn = Database.GetSqLiteConnection();
            cn.Open();
            // Update returns the caller's object as given. Errors anywhere in this method are not
            // caught.
            if (testList.ID != 0 && !forceInsert)
            {
                var query = "UPDATE [test_lists] SET name =@Name, device_id = @DeviceID WHERE ID = @ID";
                cn.Execute(query, testList);
                return testList;
            }

            var insertQuery = "INSERT INTO [test_lists] ( name,device_id) VALUES(@Name, @DeviceID)";
            // With forceInsert and a non-zero ID, the row is stored under that ID; otherwise
            // SQLite assigns one. Either way, a name or ID already present makes the INSERT throw.
            if (forceInsert && testList.ID != 0)
            {
                insertQuery = "INSERT INTO [test_lists] (ID, name,device_id) VALUES(@ID,@Name, @DeviceID)";
            }
            
            cn.Execute(insertQuery, testList);

            // No last_insert_rowid is read; the unique name identifies the new row. For example,
            // saving {Name "Chem", DeviceID 3} returns that list with its assigned ID.
            return GetTestListByName(testList.Name);
        }
        public static void DeleteList(TestList list)
        {
            using IDbConnection cn = Database.GetSqLiteConnection();
            cn.Open();
            var query = "DELETE FROM [test_lists] WHERE ID =@ID";
            // Deleting a list removes its tests_data rows through ON DELETE CASCADE when SQLite
            // enforces foreign keys.
            cn.Execute(query, list);
        }

        /// <summary>
        /// create the test_lists table when database is empty and have no table
        /// </summary>
        public static void AddTestListsTable()
        {
            // Deleting the referenced device cascades to its lists when foreign keys are enforced.
            // Any error, including an existing table, is swallowed.
            string query =
                @"CREATE TABLE 'test_lists' (
	                    'ID'	INTEGER NOT NULL,
	                    'name'	TEXT NOT NULL COLLATE NOCASE,
	                    'device_id'	INTEGER NOT NULL,
	                    FOREIGN KEY('device_id') REFERENCES 'supported_devices'('ID') ON DELETE CASCADE,
                        UNIQUE('name')
	                    PRIMARY KEY('ID' AUTOINCREMENT));";

            try
            {
                using IDbConnection conn = Database.GetSqLiteConnection();
                conn.Open();
                conn.Execute(query);
            }
            catch (Exception)
            {
            }
        }
        #endregion
    }
}
