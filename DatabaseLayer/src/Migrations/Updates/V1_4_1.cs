using DatabaseLayer.Helpers;
using Dapper;
using System.Data;

namespace DatabaseLayer.Migrations.Updates
{
    public  class V1_4_1
    {
        /// <summary>
        /// Renames the older PascalCase analyzer columns, as New.MakeAnaylzersTable builds them, to
        /// the snake_case names the Analyzer queries use. Nothing is caught. If a source column is
        /// missing, as on a database built by MakeDB or one already upgraded, the first failing
        /// rename throws and the later renames never run.
        /// </summary>
        public static void UpdateAnaylzersTable()
        {
            using (IDbConnection connection = Database.GetSqLiteConnection())
            {
                connection.Open();
                string query = @"ALTER TABLE analyzers RENAME COLUMN SupportedDeviceID TO supported_device_id;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN ConnectionType TO connection_type;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN TcpIPType TO tcp_ip_type;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN IPAddress TO ip_address;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN Port TO port;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN Active TO active;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN BaudRate TO baud_rate;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN Parity TO parity;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN StopBits TO stop_bits;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN DataBits TO data_bits;";
                connection.Execute(query);

            }
        }
    }
}
