using System.Data.SqlClient;
using System.Data.SQLite;
using Dapper;
using SQLMigration.Models;

namespace BackEnd.Tests;

/// <summary>
/// Reads the old installation's database, served by the SQL Server stand-in from a SQLite file
/// loaded with example/old-database.sql.
/// </summary>
public sealed class MigrationTests : IDisposable
{
    private readonly string file = Path.GetTempFileName();
    private readonly Stubs.SqlServer server;

    public MigrationTests()
    {
        using (var db = new SQLiteConnection("Data Source=" + file))
            db.Execute(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "old-database.sql")));
        server = new Stubs.SqlServer(file);
        MigrationDatabase.Connection = new SqlConnection(server.ConnectionString);
    }

    public void Dispose()
    {
        MigrationDatabase.Connection.Dispose();
        server.Dispose();
        File.Delete(file);
    }

    [Fact]
    public void DoNeededMigration_AddsTheColumns_AndRunsAgain()
    {
        MigrationDatabase.DoNeededMigration();
        // The second call shows the migration can run again on a database it has already changed
        // without failing.
        MigrationDatabase.DoNeededMigration();
        using var db = new SQLiteConnection("Data Source=" + file);
        Assert.Contains("precision", db.Query<string>("SELECT name FROM pragma_table_info('tests_data')"));
        // The two new sub_tests columns come last, in this order.
        Assert.Equal(new[] { "precision", "sbuTestName" }, db.Query<string>("SELECT name FROM pragma_table_info('sub_tests')").TakeLast(2));
    }

    [Fact]
    public void GetDevices_GivesDevicesInUse_WithAnalyzerCounts()
    {
        var devices = MigrationDatabase.GetDevices();
        // Count is the number of old analyzers using each device, 2 for device 1 and 1 for device
        // 2 here.
        Assert.Equal(new[] { (1, "Cobas 6000", "CobasDriver", 2), (2, "Sysmex XN", "SysmexDriver", 1) }, devices.Select(d => (d.ID, d.Name, d.Class, d.Count)));
    }

    [Fact]
    public void DeviceReads_CarryTheNewDeviceID()
    {
        MigrationDatabase.DoNeededMigration();
        // The old device ID 1 selects the rows, and the new ID 11 is written into DeviceID, as in
        // every read below.
        Assert.Equal((1, "Chemistry", 11), MigrationDatabase.GetDeviceTestList(1, 11).Select(l => (l.ID, l.Name, l.DeviceID)).Single());

        var tests = MigrationDatabase.GetDeviceTests(1, 11, 1);
        Assert.Equal(new[] { 1, 2 }, tests.Select(t => t.ID));
        Assert.All(tests, t => Assert.Equal((11, "Chemistry", "Cobas 6000  ", 1), (t.DeviceID, t.TestListName, t.DeviceName, t.TestListID)));
        Assert.Equal(("UREA", "S", true, false), (tests[1].LISTestID, tests[1].Priority, tests[1].SendToDevice, tests[1].ReciveFromDevice));

        var analyzers = MigrationDatabase.GetDeviceAnalyzers(1, 11);
        Assert.Equal(new[] { ("Cobas A", true), ("Cobas B", false) }, analyzers.Select(a => (a.Name, a.Active)));
        Assert.All(analyzers, a => Assert.Equal((11, 1, "Chemistry", "TCP"), (a.SupportedDeviceID, a.TestListID, a.TestListName, a.ConnectionType)));

        var subTests = MigrationDatabase.GetAllTestSubTests(3);
        Assert.Equal(new[] { (3, "NEU", "L-NEU"), (3, "LYM", "L-LYM") }, subTests.Select(s => (s.TestID, s.SubTestCode, s.LisSubTestCode)));
    }

    [Fact]
    public void Settings_AreReadThroughTheColumnMapping()
    {
        Assert.Equal(new[] { ("LabDataStructure", "{\"tables\":[]}"), ("ResultPort", "6000") }, MigrationDatabase.GetAllSettings().Select(s => (s.Name, s.Value)));
        Assert.Equal((1, "{\"tables\":[]}"), (MigrationDatabase.GetLabDataStructure().ID, MigrationDatabase.GetLabDataStructure().Value));

        Assert.Equal(1, MigrationDatabase.Connection.Execute("DELETE FROM settings WHERE setting_name = @name", new { name = "LabDataStructure" }));
        // With the row gone, GetLabDataStructure throws InvalidOperationException rather than
        // returning null.
        Assert.Throws<InvalidOperationException>(MigrationDatabase.GetLabDataStructure);
    }

    [Fact]
    public void Users_AndTheirPermissions_MoveToTheNewUserID()
    {
        Assert.Equal(new[] { "admin", "lab" }, MigrationDatabase.GetAllUsers().Select(u => u.UserName));
        var permissions = MigrationDatabase.GetAllUserPermissions(2, 20);
        // The permissions of old user 2 come back in this order, each with UserID set to the new
        // ID 20.
        Assert.Equal(new[] { "FileExit", "MonitorDevices", "ExtraOptions", "UpdateLicense", "BackupDatabase", "RestoreDatabase", "NameTranslation", "OpenLog" }, permissions.Select(p => p.Permission));
        Assert.All(permissions, p => Assert.Equal(20, p.UserID));
    }

    [Fact]
    public void SqlErrors_ReachTheCaller_AndTheConnectionStaysUsable()
    {
        Assert.Throws<SqlException>(() => MigrationDatabase.Connection.Query("SELECT * FROM missing"));
        Assert.Equal(2, MigrationDatabase.GetDevices().Count);
    }
}
