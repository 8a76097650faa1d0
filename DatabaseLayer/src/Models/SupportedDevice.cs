/*
 * Maps the supported_devices table to objects and offers static lookups, save, delete and table
 * creation, each opening its own SQLite connection. Device IDs come from the caller rather than
 * from AUTOINCREMENT. SaveDevice decides between INSERT and UPDATE by looking the ID up first.
 * Save and delete both report their outcome by re-reading the device by name, which the schema
 * keeps unique and case-insensitive. Errors are caught and turned into null or empty lists instead
 * of being thrown.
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
    /// the supported device driver to show in device list at windows service
    /// </summary>
    public class SupportedDevice
    {
        public int ID { get; set; }
        [Column("name")] public string Name { get; set; }
        [Column("class")] public string Class { get; set; }

        //count of rows by where condition
        public int Count { get; set; }

        /// <summary>
        /// Returns the test lists whose device_id equals this device's ID. Any error also yields an
        /// empty list, so an empty result does not prove the device has none.
        /// </summary>
        public List<TestList> TestLists()
        {
            const string query = "SELECT ID, name, device_id FROM [test_lists] WHERE device_id = @ID";
            try
            {
                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                return cn.Query<TestList>(query, new {ID}).ToList();
            }
            catch
            {
                return new List<TestList>();
            }
        }

        #region Static methods

        /// <summary>
        /// return all supported devices
        /// </summary>
        /// <returns></returns>
        public static List<SupportedDevice> GetAllDevices()
        {
            const string query = "SELECT ID, name, class FROM [supported_devices]";
            try
            {
                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                return cn.Query<SupportedDevice>(query).ToList();
            }
            catch (Exception)
            {
                return new List<SupportedDevice>();
            }
        }
        /// <summary>
        /// return all devices that register at least one test list
        /// </summary>
        /// <returns></returns>
        public static List<SupportedDevice> GetAllAvailableDevices()
        {
            // The inner join drops devices without a test list. DISTINCT keeps a device with
            // several lists from appearing once per list.
            const string query = @"SELECT DISTINCT [supported_devices].* FROM [supported_devices] inner join [test_lists] ON [test_lists].device_id = [supported_devices].ID";
            try
            {
                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                return cn.Query<SupportedDevice>(query).ToList();
            }
            catch (Exception)
            {
                return new List<SupportedDevice>();
            }
        }
        /// <summary>
        /// find the device by name
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        public static SupportedDevice GetDeviceByName(string name)
        {
            const string query = "SELECT ID, name, class FROM [supported_devices] WHERE name =@name";
            try
            {
                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                // The name column is UNIQUE and NOCASE, so at most one row matches and "abc" finds
                // "ABC". No match makes QuerySingle throw, and the method returns null.
                return cn.QuerySingle<SupportedDevice>(query, new {name});
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// find the device by ID
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public static SupportedDevice GetDeviceByID(int ID)
        {
            const string query = "SELECT ID, name, class FROM [supported_devices] WHERE ID =@ID;";
            try
            {
                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                // A missing device gives null rather than a blank object; SaveDevice relies on
                // that to choose INSERT.
                return cn.QuerySingle<SupportedDevice>(query, new {ID});
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// save the supported device driver 
        /// </summary>
        /// <param name="device">the device driver</param>
        /// <returns></returns>
        public static SupportedDevice SaveDevice(SupportedDevice device)
        {
            try
            {
                // The INSERT writes device.ID as given, so the caller picks the key; an ID of 0 is
                // stored as 0.
                var query = "INSERT INTO [supported_devices] (ID,name, class) VALUES(@ID,@Name , @Class )";
                if (GetDeviceByID(device.ID) != null)
                {
                    query = @"UPDATE [supported_devices] SET name=@Name, class=@Class WHERE ID=@ID";
                }

                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                cn.Execute(query, device);
                // Returns the row found by name, not by ID. If the write fails on a unique clash,
                // the catch falls through, and the lookup below returns whichever device already
                // owns the name, or null.
                return GetDeviceByName(device.Name);
            }
            catch (Exception)
            {
            }

            return GetDeviceByName(device.Name);
        }
        public static SupportedDevice DeleteDevice(SupportedDevice device)
        {
            try
            {
                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                var query = @"DELETE FROM [supported_devices] WHERE ID=@ID";
                cn.Execute(query, device);
                // Null means no row with that name remains, so the delete took effect. Non-null
                // means a row with that name still exists, for example when device.ID matched
                // nothing.
                return GetDeviceByName(device.Name);
            }
            catch (Exception)
            {
            }

            return GetDeviceByName(device.Name);
        }
        /// <summary>
        /// create the supported_devices table when database is empty and have no table
        /// </summary>
        public static void AddSupportedDevicesTable()
        {
            // ID is a plain INTEGER PRIMARY KEY without AUTOINCREMENT, and name and class must
            // each be unique. test_lists and tests_data reference this ID with ON DELETE CASCADE.
            string query = @"CREATE TABLE 'supported_devices' (
	                'ID'	integer NOT NULL,
	                'name'	varchar(250) NOT NULL COLLATE NOCASE,
	                'class'	varchar(250) NOT NULL COLLATE NOCASE,
	                PRIMARY KEY('ID'),
	                UNIQUE('name'),
	                UNIQUE('class'));";

            try
            {
                using IDbConnection connection = Database.GetSqLiteConnection();
                connection.Open();
                connection.Execute(query);
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
