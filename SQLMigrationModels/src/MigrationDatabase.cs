/*
 * Reads rows from an older SQL Server database through one shared static connection so they can be
 * carried into a new schema, and registers a license with the license server. Most read methods
 * filter by an old ID but write a caller-supplied new ID into each selected row, so the returned
 * objects already point at the target records. DoNeededMigration adds the precision columns that
 * GetDeviceTests and GetAllTestSubTests select, so it has to run before them. Callers must give
 * Connection a usable connection string before any call.
 */
using DatabaseLayer;
using DatabaseLayer.Models;
using Dapper;
using LicenseServerLayer;
using LicenseServerLayer.Extensions;
using LicenseServerLayer.Models;
using Newtonsoft.Json;
using System.Data.SqlClient;
using System.Net;
using System.Net.Http.Json;
namespace SQLMigration.Models
{
    public  class MigrationDatabase
    {
        /// <summary>
        /// Every method uses this one static instance. The default instance has no connection
        /// string, so it must be replaced or configured first.
        /// </summary>
        public static SqlConnection Connection { get; set; } = new SqlConnection();


        /// <summary>
        /// Each ALTER has its own try, so a failure on one, such as a column that already exists,
        /// does not stop the next. Any other error is swallowed the same way.
        /// </summary>
        public static void DoNeededMigration()
        {
            string stmt = "ALTER TABLE tests_data ADD precision VARCHAR(2)";
            try
            {
                Connection.Execute(stmt);
            }
            catch (Exception) 
            { 
             //ignore it already exist
            }

            stmt = "ALTER TABLE sub_tests ADD precision VARCHAR(2)";
            try
            {
                Connection.Execute(stmt);
            }
            catch (Exception)
            {
                //ignore it already exist
            }

            stmt = "ALTER TABLE sub_tests ADD sbuTestName VARCHAR(50)";
            try
            {
                Connection.Execute(stmt);
            }
            catch (Exception)
            {
                //ignore it already exist
            }


        }


        /// <summary>
        /// The LEFT JOIN gives a device with no analyzers one row with a NULL supported_device_id,
        /// and COUNT of that column gives 0. HAVING &gt; 0 therefore keeps only devices used by at
        /// least one analyzer, and count holds that number.
        /// </summary>
        public static List<ServerDevice> GetDevices()
        {

            string stmt = @"SELECT [supported_devices].ID,TRIM([supported_devices].[name]) As name,[class], COUNT([supported_device_id]) AS count
                        FROM [supported_devices] LEFT JOIN [analyzers] ON [supported_devices].ID = [analyzers].[supported_device_id]
                        GROUP BY [supported_devices].ID,[supported_devices].[name], [class] HAVING COUNT([supported_device_id])> 0";

            return Connection.Query<ServerDevice>(stmt).ToList();


        }


        /// <summary>
        /// NewDeviceId is written into the SQL as a literal column value, while the filter uses the
        /// old IDs as parameters. For example, old 3, new 7 and list 2 return device 3's tests in
        /// list 2, each with DeviceID 7. ID stays the old test ID, which GetAllTestSubTests
        /// expects.
        /// </summary>
        public static List<TestData> GetDeviceTests(int OldDeviceId,int NewDeviceId, int TestListId)
        {

            string stmt = $@"SELECT [tests_data].[ID],{NewDeviceId} as DeviceID,[lis_test_id] As LISTestID,[test_list_id] As TestListID,[tests_data].[name],[code],[priority],
                        [sample_type],[send] AS SendToDevice,[recive] AS ReciveFromDevice,[precision],
                        test_lists.name AS TestListName, [supported_devices].[name] AS DeviceName 
                        FROM [tests_data] LEFT JOIN test_lists ON [test_list_id] = test_lists.[ID] 
                        LEFT JOIN [supported_devices] ON [tests_data].[device_id] = [supported_devices].[ID] 
                        WHERE tests_data.device_id =@OldDeviceId AND test_list_id=@TestListId";

            return Connection.Query<TestData>(stmt,new { OldDeviceId, TestListId }).ToList();


        }

        /// <summary>
        /// This uses the same old-filter, new-value pattern. ID is still the old list ID.
        /// </summary>
        public static List<TestList> GetDeviceTestList(int OldDeviceId, int NewDeviceId)
        {

            string stmt = $@"SELECT [ID], [name],{NewDeviceId} as DeviceID FROM [test_lists] WHERE [device_id] = @OldDeviceId";

            return Connection.Query<TestList>(stmt, new { OldDeviceId }).ToList();


        }

        public static List<Analyzer> GetDeviceAnalyzers(int OldDeviceId, int NewDeviceId)
        {

            // Only the device ID is replaced. TestListID keeps the old list ID, and the joined
            // names come from the old device and list.
            string stmt = $@"SELECT {NewDeviceId} as supported_device_id,[analyzers].[name],[test_list_id]As TestListID,
                        [connection_type] As ConnectionType,[tcp_ip_type] As TcpIPType,
                        [ip_address] As IPAddress,[port],[active],[baud_rate] As BaudRate,[parity],[stop_bits] As StopBits,[data_bits] As DataBits,
                        [supported_devices].name AS SupportedDeviceName, [test_lists].name AS TestListName 
                        FROM [analyzers] LEFT JOIN [supported_devices] ON [supported_device_id] = [supported_devices].ID 
                        LEFT JOIN [test_lists] ON [test_list_id] = [test_lists].ID WHERE [supported_device_id] = @OldDeviceId";

            return Connection.Query<Analyzer>(stmt, new { OldDeviceId }).ToList();


        }


        public static List<SubTest> GetAllTestSubTests(int testID)
        {

            // Name is selected as null, so each SubTest comes back without a name.
            string stmt = @"SELECT [ID],[test_id],[sub_test_code],[lis_sub_test_code],[precision],null As Name FROM [sub_tests] WHERE test_id=@testID";

            return Connection.Query<SubTest>(stmt, new { testID }).ToList();


        }

        public static List<Setting> GetAllSettings()
        {

            string stmt = @"SELECT [ID],[setting_name],[setting_value] FROM [settings]";

            return Connection.Query<Setting>(stmt).ToList();


        }

        public static Setting GetLabDataStructure()
        {

            string stmt = @"SELECT [ID],[setting_name] AS Name,[setting_value] As Value FROM [settings] WHERE setting_name='LabDataStructure'";

            // QuerySingle throws unless exactly one settings row has this name.
            return Connection.QuerySingle<Setting>(stmt);


        }
        public static List<User> GetAllUsers()
        {

            string stmt = @"SELECT ID, name, user_name, password, active FROM [users]";

            return Connection.Query<User>(stmt).ToList();


        }


        public static List<UserPermission> GetAllUserPermissions(int userID, int newUserID)
        {

            // Two permissions are dropped here, and the result rows already carry newUserID.
            string stmt = $@"SELECT {newUserID} AS user_id, permission FROM [user_permissions] 
                        WHERE user_id=@userID AND permission NOT IN ('SettingsConnectionsDatabase','SettingsLabDataStructure')";

          var permissions =  Connection.Query<UserPermission>(stmt,new {userID}).ToList();

            // These six are appended whatever the source rows hold. A user with four permissions,
            // one of them SettingsLabDataStructure, ends with 3 + 6 = 9 entries, and a permission
            // already present appears twice.
            permissions.Add(new UserPermission() {UserID=newUserID,Permission= "ExtraOptions" });
            permissions.Add(new UserPermission() { UserID = newUserID, Permission = "UpdateLicense" });
            permissions.Add(new UserPermission() { UserID = newUserID, Permission = "BackupDatabase" });
            permissions.Add(new UserPermission() { UserID = newUserID, Permission = "RestoreDatabase" });
            permissions.Add(new UserPermission() { UserID = newUserID, Permission = "NameTranslation" });
            permissions.Add(new UserPermission() { UserID = newUserID, Permission = "OpenLog" });

            return permissions;

        }


        /// <summary>
        /// A new client is built on each call, with a JSON Accept header and the token sent as a
        /// Bearer credential.
        /// </summary>
        public async  static Task<ServerLicense> GetLicenseFromServerAsync(ServerLicense license,string token)
        {
            HttpClientHandler httpClientHandler = new HttpClientHandler();

            var client = new HttpClient(httpClientHandler);

            client.DefaultRequestHeaders.Accept.Clear();
            client.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
            client.DefaultRequestHeaders.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);

            string uri = $"{LicenseServerService.GetLicenseServer()}/api/updaters/addNewLicense";

            // The request body is the license serialized by System.Net.Http.Json.
            var response = await client.PostAsJsonAsync(uri, license);

            response.EnsureIsSuccessStatusCode();
            var str =await response.Content.ReadAsStringAsync();
            // The body is read as a string and parsed with Newtonsoft rather than
            // System.Net.Http.Json.
            var serverResponse = JsonConvert.DeserializeObject<LicenseServerLayer.Models.Responses.LicenseServerResponse>(str);


            // When License is null, nothing is mapped and null is returned. Otherwise each
            // returned device takes as OldID the ID of the sent device whose trimmed name matches.
            // If no sent device matches, Find returns null and reading ID throws.
            serverResponse.License?.Devices.ForEach(device =>
            {
                device.OldID = license.Devices.Find(d => d.Name.Trim() == device.Name.Trim()).ID;
            });
            

            return serverResponse.License;

        }


    }
}
