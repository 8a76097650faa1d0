using System;
using System.Data;
using System.Data.SQLite;
using System.IO;

namespace DatabaseLayer.Helpers
{
    /// <summary>
    /// The application's SQLite database: the file Database.db in the program's base directory.
    /// </summary>
    public class Database
    {
        /// <summary>
        /// A new, unopened connection. Foreign keys stay at SQLite's own default, not enforced,
        /// which the bundled native build would otherwise turn on.
        /// </summary>
        public static IDbConnection GetSqLiteConnection()
        {
            return new SQLiteConnection("Data Source=" + Path.Combine(AppContext.BaseDirectory, "Database.db") + ";Foreign Keys=False");
        }
    }
}
