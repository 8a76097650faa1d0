/*
 * Builds the SQLite schema for analyzers, supported devices, test lists, tests data, sub-tests,
 * settings, name translations, users and user permissions. Each table has a static builder that
 * opens its own connection, runs CREATE TABLE, then adds indexes or seed rows. Each builder
 * swallows exceptions. When CREATE TABLE fails because the table already exists, the index and
 * seeding steps after it are skipped, so a builder can be called again on an existing database
 * without duplicating seed rows. MakeDB calls builders on the model classes rather than the
 * methods below.
 */
using DatabaseLayer.Helpers;
using DatabaseLayer.Models;
using Dapper;
using System;
using System.Collections.Generic;
using System.Data;

namespace DatabaseLayer.Migrations
{
    public class New
    {
        /// <summary>
        /// The order matters where one builder reads rows that another writes.
        /// UserPermission.AddUserPermissionsTable looks up the Admin and user accounts by user
        /// name, so it runs after User.AddUsersTable. Foreign keys to tables created later in this
        /// list are accepted, because SQLite does not check that a referenced table exists at
        /// CREATE TABLE time.
        /// </summary>
        public static void MakeDB()
        {
            Analyzer.AddAnalyzersTable();
            NameTranslation.AddTranslationTable();
            Setting.AddSettingsTable();
            SubTest.AddSubTestsTable();
            SupportedDevice.AddSupportedDevicesTable();
            TestData.AddTestsDataTable();
            TestList.AddTestListsTable();
            User.AddUsersTable();
            UserPermission.AddUserPermissionsTable();
        }

        /// <summary>
        /// Builds the analyzers table with PascalCase column names. The connection is opened
        /// outside the try, so a failure to open reaches the caller. A failing CREATE, such as when
        /// the table already exists, is swallowed and also skips the index.
        /// </summary>
        public static void MakeAnaylzersTable()
        {
            using (IDbConnection connection = Database.GetSqLiteConnection())
            {
                connection.Open();
                // The serial columns (BaudRate, Parity, StopBits, DataBits) and the TCP columns
                // (TcpIPType, IPAddress) are nullable, so a row can fill just one group. Port has
                // no default and must always be supplied. Active defaults to 1.
                string query = @"CREATE TABLE 'analyzers' (
	                    'ID'	INTEGER NOT NULL,
                        'SupportedDeviceID'	INTEGER NOT NULL,
	                    'Name'	TEXT NOT NULL COLLATE NOCASE,
	                    'TestListID'	INTEGER NOT NULL,
	                    'ConnectionType'	TEXT NOT NULL COLLATE NOCASE,
	                    'TcpIPType'	TEXT COLLATE NOCASE,
	                    'IPAddress'	TEXT COLLATE NOCASE,
	                    'Port'	TEXT NOT NULL COLLATE NOCASE,
	                    'Active'	INTEGER NOT NULL DEFAULT 1,
	                    'BaudRate'	TEXT COLLATE NOCASE,
	                    'Parity'	TEXT COLLATE NOCASE,
	                    'StopBits'	TEXT COLLATE NOCASE,
	                    'DataBits'	TEXT COLLATE NOCASE,
	                    PRIMARY KEY('ID' AUTOINCREMENT),
	                    FOREIGN KEY('SupportedDeviceID') REFERENCES 'supported_devices'('ID') ON DELETE CASCADE,
	                    FOREIGN KEY('TestListID') REFERENCES 'test_lists'('ID') ON DELETE CASCADE);";
                try
                {
                    connection.Execute(query);
                    // The index uses the column's NOCASE collation, so names that differ only in
                    // case clash: adding 'Lab1' when 'LAB1' exists fails with a unique-constraint
                    // error.
                    query = @"CREATE UNIQUE INDEX 'analyzers_IX_analyzers' ON 'analyzers' ('Name'	DESC);";
                    connection.Execute(query);
                }
                catch (Exception)
                {
                }
            }
        }

        /// <summary>
        /// Creates the translation table and its two indexes, then runs the permission grant. Every
        /// step sits in one try, so a failure at any point silently stops the steps after it.
        /// </summary>
        public static void AddTranslationTable()
        {
            // ArabicName is unique without regard to case. EnglishName is not unique, so several
            // rows may share one English name.
            string query = @"CREATE TABLE 'NameTranslation' (
	                    'ID'	INTEGER  NOT NULL,
	                    'EnglishName'	TEXT NOT NULL COLLATE NOCASE,
	                    'ArabicName'	TEXT NOT NULL COLLATE NOCASE,	                   
	                    PRIMARY KEY('ID' AUTOINCREMENT) 
                        UNIQUE('ArabicName'));";
            try
            {
                using (IDbConnection connection = Database.GetSqLiteConnection())
                {
                    connection.Open();
                    connection.Execute(query);
                    query = "CREATE INDEX [translation_english_name] ON [NameTranslation] ([EnglishName] DESC)";
                    connection.Execute(query);
                    query = "CREATE INDEX [translation_arabic_name] ON [NameTranslation] ([ArabicName] DESC)";
                    connection.Execute(query);

                    // Grants NameTranslation to every existing user, but only on the run that
                    // created the table. A user who already has that row is skipped.
                    var users = User.GetAllUsers();
                    foreach (var item in users)
                    {
                        query = @"INSERT OR IGNORE INTO [user_permissions] ([UserID],'permission') VALUES(@UserID,'NameTranslation')";
                        connection.Execute(query, new { UserID = item.ID });
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Settings are name/value pairs. Name is unique under NOCASE, so 'Theme' and 'theme' are
        /// the same key, and inserting the second one fails.
        /// </summary>
        public static void AddSettingsTable()
        {
            string query = @"CREATE TABLE 'settings' (
	                    'ID'	INTEGER NOT NULL,
	                    'Name'	TEXT NOT NULL COLLATE NOCASE,
	                    'Value'	TEXT NOT NULL COLLATE NOCASE,
	                    PRIMARY KEY('ID' AUTOINCREMENT),
	                    UNIQUE('Name'))";

            try
            {
                using (IDbConnection connection = Database.GetSqLiteConnection())
                {
                    connection.Open();
                    connection.Execute(query);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Each sub-test belongs to one tests_data row through TestID. Deleting that row also
        /// deletes its sub-tests by cascade, provided foreign-key enforcement is on for the
        /// connection that does the delete. Both code columns are required, while Precision and
        /// Name may be null.
        /// </summary>
        public static void AddSubTestsTable()
        {
            string query = @"CREATE TABLE 'sub_tests' (
	                    'ID'	INTEGER NOT NULL,
	                    'TestID'	INTEGER NOT NULL,
	                    'SubTestCode'	TEXT NOT NULL COLLATE NOCASE,
	                    'LisSubTestCode'	TEXT NOT NULL COLLATE NOCASE,
	                    'Precision'	TEXT COLLATE NOCASE,
	                    'Name'	TEXT COLLATE NOCASE,
	                    FOREIGN KEY('TestID') REFERENCES 'tests_data'('ID') ON DELETE CASCADE,
	                    PRIMARY KEY('ID' AUTOINCREMENT));";
            try
            {
                using (IDbConnection connection = Database.GetSqLiteConnection())
                {
                    connection.Open();
                    connection.Execute(query);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// ID is declared without AUTOINCREMENT, so it is a plain rowid alias: when the highest ID
        /// is deleted, that value can be handed out again. Name and Class are each unique,
        /// regardless of case.
        /// </summary>
        public static void AddSupportedDevicesTable()
        {
            string query = @"CREATE TABLE 'supported_devices' (
	                'ID'	integer NOT NULL,
	                'Name'	varchar(250) NOT NULL COLLATE NOCASE,
	                'Class'	varchar(250) NOT NULL COLLATE NOCASE,
	                PRIMARY KEY('ID'),
	                UNIQUE('Name'),
	                UNIQUE('Class'));";
            try
            {
                using (IDbConnection connection = Database.GetSqLiteConnection())
                {
                    connection.Open();
                    connection.Execute(query);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// All four statements share one try. If CREATE fails, no index is attempted. If one index
        /// fails after a successful CREATE, the indexes after it are not created.
        /// </summary>
        public static void AddTestsDataTable()
        {
            try
            {
                using (IDbConnection connection = Database.GetSqLiteConnection())
                {
                    // Each test row references both a supported device and a test list, and is
                    // removed by cascade when either is deleted. SendToDevice and ReciveFromDevice
                    // have no default, so every insert must supply them.
                    string query = @"CREATE TABLE 'tests_data' (
	                    'ID'	INTEGER NOT NULL,
	                    'DeviceID'	INTEGER NOT NULL,
	                    'LISTestID'	TEXT NOT NULL COLLATE NOCASE,
	                    'TestListID'	INTEGER NOT NULL,
	                    'Name'	TEXT NOT NULL COLLATE NOCASE,
	                    'Code'	TEXT NOT NULL COLLATE NOCASE,
	                    'Priority'	TEXT NOT NULL COLLATE NOCASE,
	                    'SampleType'	TEXT COLLATE NOCASE,
	                    'SendToDevice'	INTEGER NOT NULL,
	                    'ReciveFromDevice'	INTEGER NOT NULL,
	                    'Precision'	TEXT COLLATE NOCASE,
                        FOREIGN KEY('DeviceID') REFERENCES 'supported_devices'('ID') ON DELETE CASCADE,
                        FOREIGN KEY('TestListID') REFERENCES 'test_lists'('ID') ON DELETE CASCADE,
	                    PRIMARY KEY('ID' AUTOINCREMENT));";

                    connection.Open();
                    connection.Execute(query);
                    query = @"CREATE INDEX [tests_data_IX_tests_data] ON [tests_data] ([DeviceID] DESC)";
                    connection.Execute(query);
                    query = @"CREATE INDEX [tests_data_IX_tests_data_2] ON [tests_data] ([Code] DESC)";
                    connection.Execute(query);
                    // SQLite can use any leftmost prefix of this index, so it serves lookups by
                    // DeviceID alone, by DeviceID with TestListID, or by all three columns. A
                    // lookup by TestListID or Code alone cannot use it.
                    query = @"CREATE INDEX [tests_data_IX_tests_data_3] ON [tests_data] ([DeviceID] DESC, [TestListID] DESC, [Code] DESC)";
                    connection.Execute(query);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Name is unique across the whole table, not per device. Two devices cannot each have a
        /// list called 'Routine', and 'routine' also clashes under NOCASE.
        /// </summary>
        public static void AddTestListsTable()
        {
            string query = @"CREATE TABLE 'test_lists' (
	                    'ID'	INTEGER NOT NULL,
	                    'Name'	TEXT NOT NULL COLLATE NOCASE,
	                    'DeviceID'	INTEGER NOT NULL,
	                    FOREIGN KEY('DeviceID') REFERENCES 'supported_devices'('ID') ON DELETE CASCADE,
                        UNIQUE('Name')
	                    PRIMARY KEY('ID' AUTOINCREMENT));";
            try
            {
                using (IDbConnection connection = Database.GetSqLiteConnection())
                {
                    connection.Open();
                    connection.Execute(query);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// After creating the table, seeds two accounts, Admin and user, storing only the output of
        /// PasswordHash.CreateHash. The seeds come after CREATE in the same try, so they are
        /// written only on the run that creates the table and never overwrite existing accounts.
        /// </summary>
        public static void AddUsersTable()
        {
            string query = @"CREATE TABLE 'users' (
	                    'ID'	INTEGER NOT NULL,
	                    'Name'	TEXT NOT NULL COLLATE NOCASE,
	                    'UserName'	TEXT NOT NULL COLLATE NOCASE,
	                    'Password'	TEXT NOT NULL COLLATE NOCASE,
	                    'Active'	INTEGER NOT NULL,
	                    PRIMARY KEY('ID' AUTOINCREMENT),
	                    UNIQUE('Name')
	                    UNIQUE('UserName'));";
            try
            {
                using (IDbConnection connection = Database.GetSqLiteConnection())
                {
                    connection.Open();
                    connection.Execute(query);
                    User.SaveUser(new User { Name = "MedConnect Admin", UserName = "Admin", Password = PasswordHash.CreateHash("<DEFAULT_ADMIN_PASSWORD>") });
                    User.SaveUser(new User { Name = "MedConnect User", UserName = "user", Password = PasswordHash.CreateHash("<DEFAULT_USER_PASSWORD>") });
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// The primary key is the (UserID, permission) pair, so a user cannot hold the same
        /// permission twice.
        /// </summary>
        public static void AddUserPermissionsTable()
        {
            string query = @"CREATE TABLE 'user_permissions' (
	                    'UserID'	INTEGER NOT NULL,
	                    'Permission'	TEXT NOT NULL COLLATE NOCASE,
	                    FOREIGN KEY('UserID') REFERENCES 'users'('ID') ON DELETE CASCADE,
	                    PRIMARY KEY('UserID','permission'));";

            using (IDbConnection connection = Database.GetSqLiteConnection())
            {
                connection.Open();
                try
                {
                    connection.Execute(query);
                    // The Admin lookup and both updates share one catch. If the Admin step throws,
                    // the user account's grants are skipped too.
                    User tempUser = User.GetUserByUserName("Admin");
                    List<UserPermission> lst = new List<UserPermission>
                    {
                        new UserPermission{UserID=tempUser.ID,Permission="FileExit"},
                        new UserPermission{UserID=tempUser.ID,Permission="FileLogout"},
                        new UserPermission{UserID=tempUser.ID,Permission="SettingsConnectionLis"},
                        new UserPermission{UserID=tempUser.ID,Permission="SettingsConnectionsResult"},
                        new UserPermission{UserID=tempUser.ID,Permission="SettingsDeviceTestLists"},
                        new UserPermission{UserID=tempUser.ID,Permission="SettingsTestsData"},
                        new UserPermission{UserID=tempUser.ID,Permission="SettingsAnalyzers"},
                        new UserPermission{UserID=tempUser.ID,Permission="MonitorDevices"},
                        new UserPermission{UserID=tempUser.ID,Permission="SendToDeviceManually"},
                        new UserPermission{UserID=tempUser.ID,Permission="SecurityUsers"},
                        new UserPermission{UserID=tempUser.ID,Permission="SecurityUserPermissions"},
                        new UserPermission{UserID=tempUser.ID,Permission="UpdateLicense"},
                        new UserPermission{UserID=tempUser.ID,Permission="ExtraOptions"},
                        new UserPermission{UserID=tempUser.ID,Permission="RestoreDatabase"},
                        new UserPermission{UserID=tempUser.ID,Permission="NameTranslation"},
                        new UserPermission{UserID=tempUser.ID,Permission="BackupDatabase"},
                        new UserPermission{UserID=tempUser.ID,Permission="OpenLog"},
                    };
                    // UpdateUserPermissions replaces the account's whole set: it deletes the
                    // existing rows first, then inserts this list.
                    UserPermission.UpdateUserPermissions(tempUser.ID, lst);

                    // The user account gets the same 17 permissions as Admin.
                    tempUser = User.GetUserByUserName("user");
                    lst = new List<UserPermission>
                    {
                        new UserPermission{UserID=tempUser.ID,Permission="FileExit"},
                        new UserPermission{UserID=tempUser.ID,Permission="FileLogout"},
                        new UserPermission{UserID=tempUser.ID,Permission="SettingsConnectionLis"},
                        new UserPermission{UserID=tempUser.ID,Permission="SettingsConnectionsResult"},
                        new UserPermission{UserID=tempUser.ID,Permission="SettingsDeviceTestLists"},
                        new UserPermission{UserID=tempUser.ID,Permission="SettingsTestsData"},
                        new UserPermission{UserID=tempUser.ID,Permission="SettingsAnalyzers"},
                        new UserPermission{UserID=tempUser.ID,Permission="MonitorDevices"},
                        new UserPermission{UserID=tempUser.ID,Permission="SendToDeviceManually"},
                        new UserPermission{UserID=tempUser.ID,Permission="SecurityUsers"},
                        new UserPermission{UserID=tempUser.ID,Permission="SecurityUserPermissions"},
                        new UserPermission{UserID=tempUser.ID,Permission="UpdateLicense"},
                        new UserPermission{UserID=tempUser.ID,Permission="ExtraOptions"},
                        new UserPermission{UserID=tempUser.ID,Permission="RestoreDatabase"},
                        new UserPermission{UserID=tempUser.ID,Permission="NameTranslation"},
                        new UserPermission{UserID=tempUser.ID,Permission="BackupDatabase"},
                        new UserPermission{UserID=tempUser.ID,Permission="OpenLog"},
                    };
                    UserPermission.UpdateUserPermissions(tempUser.ID, lst);
                }
                catch
                {
                }
            }
        }
    }
}
