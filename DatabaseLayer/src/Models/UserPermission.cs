/*
 * Reads, replaces and creates user permission rows, one row per user and permission name. Each
 * method opens its own connection and swallows exceptions. Reads then return an empty list, and
 * writes return with no sign of failure. The table builder seeds the Admin and user accounts
 * through UpdateUserPermissions. Then, in a separate step, it backfills one permission for every
 * user on databases at version 1.2.0 or earlier.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using Dapper;
using DatabaseLayer.Helpers;

namespace DatabaseLayer.Models
{
    public class UserPermission
    {
        [Column("user_id")]
        public int UserID { get; set; }
        [Column("permission")]
        public string Permission { get; set; }

        /// <summary>
        /// Returns every permission row for the user. It returns an empty list both when the user
        /// has none and when the read throws, so callers cannot tell those cases apart.
        /// </summary>
        public static List<UserPermission> GetPermissionByUserID(int userID)
        {
            var query = "SELECT [user_id],[permission] FROM [user_permissions] WHERE user_id=@userID";
            try
            {
                using (IDbConnection connection = Database.GetSqLiteConnection())
                {
                    connection.Open();
                    return connection.Query<UserPermission>(query, new
                    {
                        userID
                    }).ToList();
                }
            }
            catch (Exception)
            {
                return new List<UserPermission>();
            }
        }

        /// <summary>
        /// Replaces a user's permissions by deleting all of their rows and then inserting the list.
        /// Dapper runs the insert once per element, so an empty list leaves the user with no
        /// permissions. The delete and the inserts are not wrapped in a transaction. If an insert
        /// throws, for example on a duplicate permission in the list, the delete and any earlier
        /// inserts remain and the error is swallowed.
        /// </summary>
        public static void UpdateUserPermissions(int userID, List<UserPermission> permissions)
        {
            var query = "DELETE FROM [user_permissions] WHERE user_id=@userID";
            try
            {
                using (IDbConnection connection = Database.GetSqLiteConnection())
                {
                    connection.Open();
                    connection.Execute(query, new { userID });
                    // Inserted rows take their UserID from each element, not from the userID
                    // argument, so the elements must carry the same ID for the replacement to be
                    // exact.
                    query = "INSERT INTO [user_permissions] ([user_id],[permission]) VALUES(@UserID,@Permission)";
                    connection.Execute(query, permissions);
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Creates the table with user_id and permission columns, then seeds the Admin and user
        /// accounts, which it looks up by user name. It must therefore run after those accounts
        /// exist.
        /// </summary>
        public static void AddUserPermissionsTable()
        {
            string query = @"CREATE TABLE 'user_permissions' (
	                    'user_id'	INTEGER NOT NULL,
	                    'permission'	TEXT NOT NULL COLLATE NOCASE,
	                    FOREIGN KEY('user_id') REFERENCES 'users'('ID') ON DELETE CASCADE,
	                    PRIMARY KEY('user_id','permission'));";

            using (IDbConnection connection = Database.GetSqLiteConnection())
            {
                connection.Open();
                try
                {
                    connection.Execute(query);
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
                    // CREATE, both lookups and both updates share one catch. If the table already
                    // exists or the Admin lookup throws, nothing more runs until the version
                    // backfill below.
                    UpdateUserPermissions(tempUser.ID, lst);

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
                    UpdateUserPermissions(tempUser.ID, lst);
                }
                catch
                {
                }

                try
                {
                    // This backfill has its own try, so it runs even when CREATE TABLE failed on
                    // an existing database. For example, a current version of 1.1.0 or 1.2.0
                    // compares at or below 1.2.0 and gets the grant, while 1.2.1 compares above
                    // and is skipped.
                    if (Helpers.Migration.GetCurrenVersion().CompareTo(new Version("1.2.0")) <= 0)
                    {
                        // Users are read in one call, then each gets an insert on this method's
                        // connection. An exception partway through stops the loop, and later users
                        // get no grant.
                        List<User> users = User.GetAllUsers();
                        foreach (var item in users)
                        {
                            // A user who already holds this permission is skipped.
                            query = "INSERT OR IGNORE INTO [user_permissions] ([user_id],'permission') VALUES(@UserID,'SendToDeviceManually')";
                            connection.Execute(query, new { UserID = item.ID });
                        }
                    }
                }
                catch (Exception)
                {
                }
            }
        }

    }
}
