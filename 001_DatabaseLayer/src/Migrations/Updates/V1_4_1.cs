using DatabaseLayer.Helpers;
using Dapper;
using System.Data;

namespace DatabaseLayer.Migrations.Updates
{
    public  class V1_4_1
    {
        /// <summary>
        /// Renames the older snake_case analyzer columns to the names the current schema uses.
        /// Nothing is caught. If a source column is missing, as on a database built by New or one
        /// already upgraded, the first failing rename throws and the later renames never run.
        /// </summary>
        public static void UpdateAnaylzersTable()
        {
            using (IDbConnection connection = Database.GetSqLiteConnection())
            {
                connection.Open();
                string query = @"ALTER TABLE analyzers RENAME COLUMN supported_device_id TO SupportedDeviceID;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN connection_type TO ConnectionType;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN tcp_ip_type TO TcpIPType;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN ip_address TO IPAddress;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN port TO Port;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN active TO Active;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN baud_rate TO BaudRate;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN parity TO Parity;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN stop_bits TO StopBits;";
                connection.Execute(query);

                query = @"ALTER TABLE analyzers RENAME COLUMN data_bits TO DataBits;";
                connection.Execute(query);

            }
        }
    }
}
