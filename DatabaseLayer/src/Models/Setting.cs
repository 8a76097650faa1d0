/*
 * Reads and writes named key-value rows in the SQLite settings table and announces every save
 * through a static event. GetSettingsByName returns an unsaved Setting with ID 0 when the name is
 * missing, which sends SaveSettings down its insert path. After an insert, the row is read back by
 * name.
 */
using DatabaseLayer.Models.DatabaseEventArgs;
using System;
using Dapper;
using DatabaseLayer.Helpers;
using System.Data;

namespace DatabaseLayer.Models
{
    public class Setting
    {

        /// <summary>
        /// Because the event is static, handlers stay subscribed for the life of the process; it is
        /// raised with a null sender after both updates and inserts.
        /// </summary>
        public static event EventHandler<SettingsUpdatedEventArgs> OnSettingsUpdated;
        public int ID { get; set; }
        [Column("setting_name")]
        public string Name { get; set; }
        [Column ("setting_value")]
         public string Value { get; set; }

        public  static Setting GetSettingsByName(string name)
        {
            string sql = @"SELECT ID, setting_name, setting_value FROM [settings] WHERE setting_name =@Name";
            var setting = new Setting() { Name = name };

            using (IDbConnection db = Database.GetSqLiteConnection())
            {
             
                db.Open();
                try
                {
                    // The object is passed as parameters only for @Name, and names match
                    // case-insensitively because setting_name is NOCASE; when no row matches,
                    // QuerySingle throws and the catch below handles it.
                    return db.QuerySingle<Setting>(sql, setting);
                }
                catch
                {
                    // Value is left null, so saving this object unchanged fails the NOT NULL
                    // constraint on setting_value.
                    return new Setting() { Name = name }; 
                }
            }
        }
        public static Setting SaveSettings(Setting setting)
        {
            using (IDbConnection db = Database.GetSqLiteConnection())
            {
                db.Open();
                if (setting.ID != 0)
                {
                    String updateSql = @"UPDATE [settings] SET setting_name =@Name, setting_value=@Value WHERE ID =@ID";
                    db.Execute(updateSql, setting);
                    Setting.OnSettingsUpdated?.Invoke(null, new SettingsUpdatedEventArgs() { NewSetting = setting });
                    return setting;
                }
                else
                {
                    // Inserting a name that already exists, in any case, violates the unique
                    // constraint and throws; the returned rowid is ignored in favour of the lookup
                    // below.
                    String insertSql = @"INSERT INTO [settings] (setting_name,setting_value) VALUES(@Name, @Value); SELECT last_insert_rowid();";
                    db.QuerySingle<int>(insertSql, setting);
                    var result = GetSettingsByName(setting.Name);
                    Setting.OnSettingsUpdated?.Invoke(null, new SettingsUpdatedEventArgs() { NewSetting = result });
                    return result;
                }
            }
        }
        public static void AddSettingsTable()
        {
            var tableQuery = @"CREATE TABLE 'settings' (
	                    'ID'	INTEGER NOT NULL,
	                    'setting_name'	TEXT NOT NULL COLLATE NOCASE,
	                    'setting_value'	TEXT NOT NULL COLLATE NOCASE,
	                    PRIMARY KEY('ID' AUTOINCREMENT),
	                    UNIQUE('setting_name'))";
            // Errors, such as the table already existing, are ignored.
            try
            {
                using (var db = Database.GetSqLiteConnection())
                {
                    db.Open();
                    db.Execute(tableQuery);
                }
            }
                
            catch (Exception)
            {
            }
           
        }
    }
}
