/*
 * Stores Arabic-to-English name translations in a SQLite table and translates whole names word by
 * word. UploadDataListAsync bulk-inserts translation pairs, and GetEnTranslation looks up a single
 * Arabic key. TranslateToEnglishName splits a name on spaces, joins each "عبد" with the following
 * word into one key, translates each piece and reassembles the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using DatabaseLayer.Helpers;
using Dapper;

namespace DatabaseLayer.Models
{
    public class NameTranslation
    {
        public long ID { get; set; } 
        public string EnglishName { get; set; }
        public string ArabicName { get; set; }
        public static async Task UploadDataListAsync(List<NameTranslation> data)
        {
            using var conn = Database.GetSqLiteConnection();

            try
            {
               // Dapper runs the insert once per list item and opens the connection itself; OR
               // IGNORE skips pairs whose ArabicName already exists, compared case-insensitively.
               await conn.ExecuteAsync("insert OR IGNORE INTO NameTranslation(EnglishName, ArabicName) values(@EnglishName, @ArabicName)", data);
            }
            catch (Exception)
            {
                throw;
            }
        }
        public static string GetEnTranslation(string arabicName)
        {
            var sqlGetAll = @"SELECT * FROM [NameTranslation] WHERE ArabicName=@arabicName";
            try
            {
                using (var db = Database.GetSqLiteConnection())
                {

                    db.Open();
                    // QueryFirst throws when no row matches, so an unknown name reaches the catch
                    // below and yields an empty string.
                    var results = db.QueryFirst<NameTranslation?>(sqlGetAll, new { arabicName = arabicName });
                    if (results != null)
                    {
                        return results.EnglishName;
                    }
                    else
                    {
                        return "";
                    }
                }
            }
            catch (Exception)
            {
                return "";
            }
        }
        public static string TranslateToEnglishName(string name)
        {
            var parts = name.Split(' ');
            var abdPart = "";
            for (var i = 0; i < parts.Length; i++)
            {
                // Example: "عبد A B" blanks the first part, looks up "عبد A" into the second part,
                // then looks up B on its own.
                if(parts[i] == "عبد")
                {
                    abdPart = parts[i];
                    parts[i] = "";
                    continue;

                }
                else if(abdPart!="")
                {
                    // The word after "عبد" completes the compound, which is looked up once and
                    // then cleared so later words are translated on their own.
                    abdPart= abdPart + " " + parts[i];

                    parts[i] = GetEnTranslation(abdPart);
                    abdPart = "";
                    continue;
                }
                // A word with no translation becomes empty here.
                parts[i] = GetEnTranslation(parts[i]);
            }
            var builder = new StringBuilder();
            foreach (var p in parts)
            {
                // Empty parts are dropped, so untranslated words and a trailing "عبد" vanish from
                // the result. Each kept word is followed by a space, leaving a trailing space, and
                // an all-unknown name returns an empty string.
                if (!String.IsNullOrEmpty(p))
                {
                    builder.Append(p);
                    builder.Append(' ');
                }
            }

            return builder.ToString();
        }
        /// <summary>
        /// Creates the translation table with its indexes and grants every existing user the
        /// NameTranslation permission, skipping users who hold it already; if the table already
        /// exists the create throws and the grants are skipped.
        /// </summary>
        public static void AddTranslationTable()
        {
            // ArabicName is unique and NOCASE, which is what lets the OR IGNORE upload skip keys
            // that already exist.
            var tableQuery = @"CREATE TABLE 'NameTranslation' (
	                    'ID'	INTEGER  NOT NULL,
	                    'EnglishName'	TEXT NOT NULL COLLATE NOCASE,
	                    'ArabicName'	TEXT NOT NULL COLLATE NOCASE,	                   
	                    PRIMARY KEY('ID' AUTOINCREMENT) 
                        UNIQUE('ArabicName'));";
            try
            {
                using (var db = Database.GetSqLiteConnection())
                {
                    db.Open();
                    db.Execute(tableQuery);

                    tableQuery = "CREATE INDEX [translation_english_name] ON [NameTranslation] ([EnglishName] DESC)";
                    db.Execute(tableQuery);
                    tableQuery = "CREATE INDEX [translation_arabic_name] ON [NameTranslation] ([ArabicName] DESC)";
                    db.Execute(tableQuery);
                    // All grants use the same connection without a transaction, so a failure
                    // partway leaves the earlier grants in place.
                    var users = User.GetAllUsers();
                    foreach (var user in users)
                    {
                        tableQuery = "INSERT OR IGNORE INTO [user_permissions] ([user_id],'permission') VALUES(@UserID,'NameTranslation')";
                        db.Execute(tableQuery, new { UserID = user.ID });
                    }
                }


            }
            catch (Exception)
            {
            }
            
        }
    }
}
