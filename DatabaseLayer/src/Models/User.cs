/*
 * Stores administrator accounts in the users table, keeping passwords as hashes made by
 * PasswordHash. Lookups by user name or ID and the list of users read through Dapper. SaveUser
 * inserts when ID is 0 and updates otherwise, and the login check compares an entered password
 * against the stored hash. AddUsersTable creates the table and seeds two accounts, but only on the
 * call that actually creates it.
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
    /// administrator user that can change the service user interface
    /// </summary>
    public class User
    {
        public int ID { get; set; }
        [Column("name")]
        public string Name { get; set; }
        [Column("user_name")]
        public string UserName { get; set; }
        [Column("password")]
        public string Password { get; set; }
        [Column("active")]
        public bool Active { get; set; }


        /// <summary>
        /// A single static value for the process, so every caller sees the same signed-in user.
        /// </summary>
        public static User LoggedinUser { get; set; }


        #region Static methods

        /// <summary>
        /// compare user's password to its hash
        /// </summary>
        /// <param name="password">user entered password</param>
        /// <param name="correctHash">hash</param>
        /// <returns></returns>
        public static bool CheckUserLogin(string password, string correctHash)
        {
            // correctHash is the user's stored Password, as produced by PasswordHash.CreateHash.
            return PasswordHash.ValidatePassword(password, correctHash);
        }

        /// <summary>
        /// find user by username
        /// </summary>
        /// <param name="userName"></param>
        /// <returns></returns>
        public static User GetUserByUserName(string userName)
        {
            const string query =
                "SELECT [ID],[name],[user_name],[password],[active] FROM [users] WHERE user_name=@userName";
            try
            {
                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                // user_name is NOCASE, so "ADMIN" finds "Admin". A miss yields a blank User with
                // ID 0 and Active false, so callers test ID rather than null.
                return cn.QuerySingle<User>(query, new {userName});
            }
            catch (Exception)
            {
                return new User();
            }
        }

        /// <summary>
        /// find user by ID
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public static User GetUserByID(int ID)
        {
            const string query = "SELECT [ID],[name],[user_name],[password],[active] FROM [users] WHERE ID=@ID";
            try
            {
                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                return cn.QuerySingle<User>(query, new {ID});
            }
            catch (Exception)
            {
                return new User();
            }
        }

        /// <summary>
        /// Gets all users.
        /// </summary>
        /// <returns></returns>
        public static List<User> GetAllUsers()
        {
            // The comparison uses the column's NOCASE collation, so "admin" and "ADMIN" are
            // excluded as well as "Admin".
            const string query = "SELECT [ID],[name],[user_name],[password],[active] FROM [users] WHERE user_name <> 'Admin'";
            try
            {
                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                return cn.Query<User>(query).ToList();
            }
            catch (Exception)
            {
                return new List<User>();
            }
        }

        /// <summary>
        /// save or add the user
        /// </summary>
        /// <param name="user"></param>
        /// <returns></returns>
        public static User SaveUser(User user)
        {
            using IDbConnection cn = Database.GetSqLiteConnection();
            cn.Open();
            // ID 0 means a new user. Any other ID updates every column including password, so
            // Password must already hold a hash. Errors such as a duplicate name or user_name are
            // thrown.
            if (user.ID != 0)
            {
                const string query1 = "UPDATE [users] SET name =@Name, user_name =@UserName, password =@Password, active =@Active WHERE ID =@ID";
                cn.Execute(query1, user);
                return user;
            }
            const string query = "INSERT INTO [users]([name],[user_name],[password],[active]) VALUES(@Name,@UserName,@Password, @Active); SELECT last_insert_rowid();";
            // last_insert_rowid on this connection gives the new ID, and the re-read returns the
            // stored row.
            var id = cn.QuerySingle<int>(query, user);
            return GetUserByID(id);
        }

        /// <summary>
        /// create the users table when database is empty and have no table
        /// </summary>
        public static void AddUsersTable()
        {
            string query =
                @"CREATE TABLE 'users' (
	                    'ID'	INTEGER NOT NULL,
	                    'name'	TEXT NOT NULL COLLATE NOCASE,
	                    'user_name'	TEXT NOT NULL COLLATE NOCASE,
	                    'password'	TEXT NOT NULL COLLATE NOCASE,
	                    'active'	INTEGER NOT NULL,
	                    PRIMARY KEY('ID' AUTOINCREMENT),
	                    UNIQUE('name')
	                    UNIQUE('user_name'));";
            
            try
            {
                using IDbConnection conn = Database.GetSqLiteConnection();
                conn.Open();
                conn.Execute(query);
                // Seeding runs only after CREATE TABLE succeeds; when the table exists, that
                // statement throws and both inserts are skipped, so the accounts are added once.
                // Active is not set, so both are stored with active 0.
                User.SaveUser(new User()
                {
                    Name = "MedConnect Admin",
                    UserName = "Admin",
                    Password = PasswordHash.CreateHash("<ADMIN_PASSWORD>"),
                });
                User.SaveUser(new User(){
                    Name = "MedConnect User",
                    UserName = "user",
                    Password = PasswordHash.CreateHash("<USER_PASSWORD>")
                });
            }
            catch (Exception)
            {
            }
        }

        #endregion
    }
}
