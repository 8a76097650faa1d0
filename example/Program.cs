// Uses the library as its host program would. Arguments: a licence key, then optionally the old
// database's connection string. Server.json in the working directory points at the licence server.
using System.Data.SqlClient;
using DatabaseLayer.Migrations;
using DatabaseLayer.Models;
using LicenseServerLayer;
using LicenseServerLayer.Exceptions;
using SQLMigration.Models;

// Database.db in the base directory is the file Database.GetSqLiteConnection opens, so deleting it
// makes every run start with no database before New.MakeDB builds one.
File.Delete(Path.Combine(AppContext.BaseDirectory, "Database.db"));
New.MakeDB();
// CheckUserLogin compares a plain password with a stored hash, so the user is looked up first and
// its Password hash is passed in.
Console.WriteLine($"Admin login accepted: {User.CheckUserLogin("<ADMIN_PASSWORD>", User.GetUserByUserName("Admin").Password)}");

// Each save returns the saved object, and its ID links the next row to it (device to test list,
// both to test data and analyzer), so these saves must run in this order.
var device = SupportedDevice.SaveDevice(new SupportedDevice { ID = 1, Name = "Cobas 6000", Class = "CobasDriver" });
var list = TestList.SaveTestList(new TestList { Name = "Chemistry", DeviceID = device.ID });
TestData.SaveTestsData(new TestData { DeviceID = device.ID, TestListID = list.ID, LISTestID = "GLU", Code = "GLU", Name = "Glucose", Priority = "R", SendToDevice = true, ReciveFromDevice = true });
Analyzer.SaveAnalyzer(new Analyzer { Name = "Cobas A", SupportedDeviceID = device.ID, TestListID = list.ID, ConnectionType = "TCP", Port = "5000", Active = true });
foreach (var analyzer in Analyzer.GetAllAnalyzers())
    Console.WriteLine($"Analyzer {analyzer.ID}: {analyzer.Name}, device {analyzer.SupportedDeviceName}, test list {analyzer.TestListName}, port {analyzer.Port}");

await NameTranslation.UploadDataListAsync(new List<NameTranslation>
{
    new NameTranslation { ArabicName = "محمد", EnglishName = "Mohamed" },
    new NameTranslation { ArabicName = "عبد الله", EnglishName = "Abdullah" },
    new NameTranslation { ArabicName = "علي", EnglishName = "Ali" },
});
Console.WriteLine($"محمد عبد الله علي in English: {NameTranslation.TranslateToEnglishName("محمد عبد الله علي")}");

try
{
    // Only a refusal from the licence server is caught below, as SimpleHttpResponseException with
    // its status code; any other failure, including a missing args[0], ends the program.
    Console.WriteLine($"Licence updated: {await LicenseServerService.GetServerLicenceAsync(args[0])}");
}
catch (SimpleHttpResponseException e)
{
    Console.WriteLine($"Licence server refused ({(int)e.StatusCode}): {e.Message}");
}

if (args.Length > 1)
{
    // Connection is static and shared by every MigrationDatabase call, so it is set first, and the
    // migration runs before the reads below so they see any columns it adds.
    MigrationDatabase.Connection = new SqlConnection(args[1]);
    MigrationDatabase.DoNeededMigration();
    foreach (var old in MigrationDatabase.GetDevices())
        Console.WriteLine($"Old device {old.ID}: {old.Name} ({old.Class}), {old.Count} analyzer(s)");
    foreach (var user in MigrationDatabase.GetAllUsers())
        Console.WriteLine($"Old user {user.ID}: {user.UserName} ({user.Name})");
}
