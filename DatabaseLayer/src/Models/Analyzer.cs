/*
 * Persists analyzer connection settings in the SQLite analyzers table through Dapper, with one
 * static method per operation and each method opening its own connection from
 * Database.GetSqLiteConnection. Reads join supported_devices and test_lists, so the returned
 * objects also carry the device and test list names. SaveAnalyzer updates or inserts depending on
 * ID, and after an insert it reloads the row through GetAnalyzersByID. AddAnalyzersTable creates
 * the table and its unique name index, then rewrites the stored table definition to the current
 * column set.
 */
using DatabaseLayer.Helpers;
using System;
using System.Collections.Generic;
using System.Linq;
using Dapper;
using System.Data;

namespace DatabaseLayer.Models
{
    public  class Analyzer
    {


        public  int ID { get; set; }
        /// <summary>
        /// Column names take effect where ColumnAttributeTypeMapper is the type map; properties
        /// without the attribute, such as ID and the folder fields, fall back to matching a column
        /// of the same name.
        /// </summary>
        [Column("name")]
        public string Name { get; set; }  
        [Column("supported_device_id")]
        public int  SupportedDeviceID { get; set;}
        /// <summary>
        /// Filled only by the joined reads from supported_devices.name; SaveAnalyzer never writes
        /// it, and it is null when the LEFT JOIN finds no device row.
        /// </summary>
        [Column("supported_device_name")]
        public string? SupportedDeviceName { get; set; }


        [Column("connection_type")]
        public string ConnectionType { get; set; }
        [Column("tcp_ip_type")]
        public string? TcpIPType { get; set; }
        [Column("ip_address")]
        public string? IPAddress { get; set; }=  "";  
        [Column("test_list_id")]
        public int TestListID{ get; set; }
        /// <summary>
        /// Like SupportedDeviceName, this comes only from the join with test_lists.name and is null
        /// when the test list row is missing.
        /// </summary>
        [Column("test_list_name")]
        public string? TestListName { get; set; }
        [Column("port")]
        public string Port { get; set; }
        [Column("active")]
        public bool Active { get; set; }
        [Column("baud_rate")]
        public string? BaudRate { get; set; }   = "";
        [Column("parity")]
        public string? Parity { get; set;  } = "";
        [Column("stop_bits")]
        public string? StopBits { get; set; } = "";
        [Column("data_bits")]
        public string? DataBits { get; set; } = "";
        /// <summary>
        /// These five carry no Column attribute because the table columns have the same names; the
        /// columns exist only after AddAnalyzersTable has rewritten the schema.
        /// </summary>
        public string? ResultFolder { get; set; } = "";
        public string? OrderFolder { get; set; } = "";
        public string? QueryFolder { get; set;} = "";
        public string? OrderFileName { get; set; } = "";
        public string? OrderFileExtension { get; set; } = "";

        public static int GetAnalyzersCount(int supportedDeviceId)
        {
            // Counts every analyzer row for the device, active or not, and returns zero when none
            // match.
            string sql = "SELECT COUNT(*) AS Count FROM [analyzers] WHERE supported_device_id =@supportedDeviceId";
         
            using (IDbConnection db = Database.GetSqLiteConnection())
            {
                db.Open();
                return db.ExecuteScalar<int>(sql, new {supportedDeviceId });
            }
        }


        public static Analyzer? GetAnalyzersByID(int ID)
        {
            // The LEFT JOINs keep the analyzer even if its device or test list row is gone; the
            // joined name columns are aliased to match the Column attributes above.
            string sql = @"SELECT analyzers.ID, supported_device_id, analyzers.name, test_list_id, connection_type, tcp_ip_type, ip_address,
                        port, analyzers.active, baud_rate, parity, stop_bits, data_bits,ResultFolder,OrderFolder,QueryFolder,OrderFileName,
                        OrderFileExtension,[supported_devices].name AS supported_device_name, [test_lists].name AS test_list_name 
                        FROM [analyzers] LEFT JOIN [supported_devices] ON [supported_device_id] = [supported_devices].ID 
                        LEFT JOIN [test_lists] ON [test_list_id] = [test_lists].ID WHERE analyzers.ID=@ID";

            using (IDbConnection db = Database.GetSqLiteConnection())
            {

                db.Open();

                // QuerySingle needs exactly one row, so an ID with no match throws instead of
                // returning null; because ID is the primary key, more than one row cannot occur.
                return db.QuerySingle<Analyzer?>(sql, new {ID = ID});
            }
        }
        public static List<Analyzer> GetAllAnalyzers()
        {
            // The always-true condition makes the shared filtered query return every row.
            return GetAnalyzersByFilter("1=1");
        }
        public static List<Analyzer> GetAnalyzersByFilter(string where)
        {
            // The caller's text is appended verbatim after WHERE, so it must be a valid SQLite
            // condition over the joined tables; columns found in several tables, such as ID or
            // name, must be qualified, for example analyzers.active = 1.
            string sql = @"SELECT analyzers.ID, supported_device_id, analyzers.name, test_list_id, connection_type, tcp_ip_type, ip_address,
                        port, analyzers.active, baud_rate, parity, stop_bits, data_bits,ResultFolder,OrderFolder,QueryFolder,OrderFileName,
                        OrderFileExtension,[supported_devices].name AS supported_device_name, [test_lists].name AS test_list_name
                         FROM [analyzers] LEFT JOIN [supported_devices] ON [supported_device_id] = [supported_devices].ID LEFT JOIN [test_lists] ON [test_list_id] = 
                        [test_lists].ID WHERE " + where;

            using (IDbConnection db = Database.GetSqLiteConnection())
            {
                db.Open();
                return db.Query<Analyzer>(sql, buffered: true).ToList();
            }
        }
        public static Analyzer SaveAnalyzer(Analyzer analyzer,bool forceInsert=false)
        {

            using (IDbConnection db = Database.GetSqLiteConnection())
            {
                // A nonzero ID normally means an existing row. forceInsert with a nonzero ID
                // stores a new row under that ID; with ID 0, forceInsert changes nothing because
                // the insert branch is taken anyway.
                if (analyzer.ID != 0 && !forceInsert)
                {
                    String updateSql = @"UPDATE [analyzers] SET [supported_device_id] =@SupportedDeviceID, [name] =@Name ,[test_list_id] =@TestListID ,[connection_type] =@ConnectionType 
                    ,[tcp_ip_type] =@TcpIPType ,[ip_address] =@IPAddress ,[port] = @Port ,[baud_rate] =@BaudRate ,[parity] =@Parity ,[stop_bits] =@StopBits, 
                    [data_bits] =@DataBits, [active] =@Active,ResultFolder=@ResultFolder,OrderFolder=@OrderFolder,QueryFolder=@QueryFolder,OrderFileName=@OrderFileName
                    ,OrderFileExtension=@OrderFileExtension WHERE ID=@ID";

                    db.Open();
                    db.Execute(updateSql, analyzer);
                    // The update path returns the caller's object unchanged, so
                    // SupportedDeviceName and TestListName are not refreshed.
                    return analyzer;
                }
                else
                {
                    // The trailing SELECT last_insert_rowid() in the same command returns the new
                    // key; a duplicate name, compared case-insensitively by the unique index,
                    // makes the insert throw.
                    String insertSql = @"INSERT INTO [analyzers]([supported_device_id],[name],[test_list_id],[connection_type],[tcp_ip_type],[ip_address],[port],[baud_rate],[parity]
                        ,[stop_bits],[data_bits],[active],ResultFolder,OrderFolder,QueryFolder,OrderFileName,OrderFileExtension) VALUES( @SupportedDeviceID, @Name,@TestListID ,
                        @ConnectionType ,@TcpIPType ,@IPAddress ,@Port ,@BaudRate ,@Parity ,@StopBits ,@DataBits ,@Active,@ResultFolder,@OrderFolder,@QueryFolder,
                        @OrderFileName,@OrderFileExtension) ; SELECT last_insert_rowid();";
                    // Explicit-ID variant: for ID 7 the row is stored as 7 and last_insert_rowid
                    // returns 7, while an ID already in the table fails the primary key.
                    if (forceInsert && analyzer.ID!=0)
                    {
                        insertSql = @"INSERT INTO [analyzers](ID,[supported_device_id],[name],[test_list_id],[connection_type],[tcp_ip_type],[ip_address],[port],[baud_rate],[parity]
                        ,[stop_bits],[data_bits],[active],ResultFolder,OrderFolder,QueryFolder,OrderFileName,OrderFileExtension) VALUES(@ID,@SupportedDeviceID, 
                        @Name,@TestListID ,@ConnectionType ,@TcpIPType ,@IPAddress ,@Port ,@BaudRate ,@Parity ,@StopBits ,@DataBits ,@Active,@ResultFolder,@OrderFolder,@QueryFolder,
                        @OrderFileName,@OrderFileExtension) ; SELECT last_insert_rowid();";

                    }
                    // Reloading through GetAnalyzersByID fills in the joined names; Dapper opens
                    // the still-closed connection for this query itself.
                    return GetAnalyzersByID(db.QuerySingle<int>(insertSql, analyzer));
                }
            }
        }
        public static void DeleteAnalyzer(Analyzer analyzer)
        {
            using (IDbConnection db = Database.GetSqLiteConnection())
            {
                db.Open();
                String deleteSql = @"DELETE FROM [analyzers] WHERE ID =@ID";
                

                // Only analyzer.ID is used; when no row matches, nothing is deleted and no error
                // is raised.
                db.Execute(deleteSql, analyzer);

           
            }
        }
        public static void AddAnalyzersTable()
        {
            using (IDbConnection db = Database.GetSqLiteConnection())
            {
                db.Open();
                // This first definition lacks the folder columns and still declares port NOT NULL;
                // the rewrite below replaces it.
                string tableQuery = @"CREATE TABLE 'analyzers' (
	                    'ID'	INTEGER NOT NULL,
                        'supported_device_id'	INTEGER NOT NULL,
	                    'name'	TEXT NOT NULL COLLATE NOCASE,
	                    'test_list_id'	INTEGER NOT NULL,
	                    'connection_type'	TEXT NOT NULL COLLATE NOCASE,
	                    'tcp_ip_type'	TEXT COLLATE NOCASE,
	                    'ip_address'	TEXT COLLATE NOCASE,
	                    'port'	TEXT NOT NULL COLLATE NOCASE,
	                    'active'	INTEGER NOT NULL DEFAULT 1,
	                    'baud_rate'	TEXT COLLATE NOCASE,
	                    'parity'	TEXT COLLATE NOCASE,
	                    'stop_bits'	TEXT COLLATE NOCASE,
	                    'data_bits'	TEXT COLLATE NOCASE,
	                    PRIMARY KEY('ID' AUTOINCREMENT),
	                    FOREIGN KEY('supported_device_id') REFERENCES 'supported_devices'('ID') ON DELETE CASCADE,
	                    FOREIGN KEY('test_list_id') REFERENCES 'test_lists'('ID') ON DELETE CASCADE);";


                // Failures here are ignored so the method can run on every start: if the table
                // already exists, CREATE fails and the index step is skipped too.
                try
                {
                    db.Execute(tableQuery);

                    // name is COLLATE NOCASE, so the unique index rejects names that differ only
                    // in case, such as Alpha and alpha.
                    tableQuery = @"CREATE UNIQUE INDEX 'analyzers_IX_analyzers' ON 'analyzers' ('name'	DESC);";
                    db.Execute(tableQuery);
                }
                catch (Exception)
                {
                }

                try
                {
                    // writable_schema allows sqlite_master to be edited directly; the new text
                    // adds the five folder columns at the end and drops NOT NULL from port,
                    // without copying any data.
                    db.Execute("PRAGMA writable_schema = 1;");
                    // Identifiers are unquoted here because the whole definition sits inside a
                    // single-quoted SQL literal.
                    tableQuery = @"UPDATE sqlite_master
                    SET sql = 'CREATE TABLE analyzers (
	                    ID	INTEGER NOT NULL,
                        supported_device_id	INTEGER NOT NULL,
	                    name	TEXT NOT NULL COLLATE NOCASE,
	                    test_list_id	INTEGER NOT NULL,
	                    connection_type	TEXT NOT NULL COLLATE NOCASE,
	                    tcp_ip_type	TEXT COLLATE NOCASE,
	                    ip_address	TEXT COLLATE NOCASE,
	                    port	TEXT COLLATE NOCASE,
	                    active	INTEGER NOT NULL DEFAULT 1,
	                    baud_rate	TEXT COLLATE NOCASE,
	                    parity	TEXT COLLATE NOCASE,
	                    stop_bits	TEXT COLLATE NOCASE,
	                    data_bits	TEXT COLLATE NOCASE,
	                    ResultFolder	TEXT COLLATE NOCASE,
	                    OrderFolder	TEXT COLLATE NOCASE,
	                    QueryFolder	TEXT COLLATE NOCASE,
	                    OrderFileName	TEXT COLLATE NOCASE,
	                    OrderFileExtension	TEXT COLLATE NOCASE,
	                    PRIMARY KEY(ID AUTOINCREMENT),
	                    FOREIGN KEY(supported_device_id) REFERENCES supported_devices(ID) ON DELETE CASCADE,
	                    FOREIGN KEY(test_list_id) REFERENCES test_lists(ID) ON DELETE CASCADE)' WHERE type = 'table' AND NAME = 'analyzers';";
                    db.Execute(tableQuery);
                    db.Execute("PRAGMA writable_schema = 0;");

                }
                catch (Exception)
                {
                    // Unlike failures in the create step, failures in the schema rewrite reach the
                    // caller.
                    throw;
                }
            }
        }
    }
}
