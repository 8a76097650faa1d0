/*
 * Tests the database layer's models against a live SQLite file built by the TestDatabase base
 * constructor, which deletes the file and runs New.MakeDB before each test, since xUnit creates a
 * new class instance per test. Each test saves rows through a model's static methods and reads
 * them back, checking joined names, the per-key caches, case rules in lookups and what a missing
 * row returns. Two tests also run the schema steps (the analyzers update and the permissions table
 * step) directly against tables they build themselves.
 */
using Dapper;
using DatabaseLayer.Helpers;
using DatabaseLayer.Migrations;
using DatabaseLayer.Migrations.Updates;
using DatabaseLayer.Models;

namespace BackEnd.Tests;

public class SchemaAndModelTests : TestDatabase
{
    /// <summary>
    /// Derives Class from the name, so "Cobas" is saved with Class "CobasDriver".
    /// </summary>
    static SupportedDevice SaveDevice(int id, string name) => SupportedDevice.SaveDevice(new SupportedDevice { ID = id, Name = name, Class = name + "Driver" });

    /// <summary>
    /// Derives the other fields from the code: "TSH" gives LISTestID "LTSH" and Name "Test TSH",
    /// which the assert on LISTestID later relies on.
    /// </summary>
    static TestData NewTest(int deviceId, int listId, string code) =>
        new TestData { DeviceID = deviceId, TestListID = listId, LISTestID = "L" + code, Code = code, Name = "Test " + code, Priority = "R", SendToDevice = true, Precision = "2" };

    [Fact]
    public void MakeDB_SeedsUsersWithPermissions_AndRerunChangesNothing()
    {
        // The base constructor has already run MakeDB, so this is a second run; the counts below
        // show it adds no extra users or permissions.
        New.MakeDB();
        var admin = User.GetUserByUserName("Admin");
        var user = User.GetUserByUserName("user");
        Assert.Equal(17, UserPermission.GetPermissionByUserID(admin.ID).Count);
        Assert.Equal(17, UserPermission.GetPermissionByUserID(user.ID).Count);
        // The list is expected to hold only "user", even though Admin exists.
        Assert.Equal("user", Assert.Single(User.GetAllUsers()).UserName);
        Assert.True(User.CheckUserLogin("<USER_PASSWORD>", user.Password));
        Assert.Equal(admin.Password, User.GetUserByID(admin.ID).Password);
    }

    [Fact]
    public void UpdateAnaylzersTable_OnATableNewBuilt_LeavesAnalyzersUsable()
    {
        // Starts from an empty file so that only the two tables built below exist.
        File.Delete(Path.Combine(AppContext.BaseDirectory, "Database.db"));
        New.MakeAnaylzersTable();
        New.AddTestsDataTable();
        using (var db = Database.GetSqLiteConnection())
            Assert.Equal(new[] { "DeviceID", "TestListID" }, db.Query<string>("SELECT [from] FROM pragma_foreign_key_list('tests_data') ORDER BY [from]"));

        // Runs the update on a table that has just been built, before MakeDB adds the rest of the
        // schema.
        V1_4_1.UpdateAnaylzersTable();
        New.MakeDB();
        Analyzer.SaveAnalyzer(new Analyzer { Name = "A1", SupportedDeviceID = 1, TestListID = 1, ConnectionType = "TCP", Port = "5000" });
        // A second run of the update is expected to throw, and the saved row must still be there
        // with its port.
        Assert.ThrowsAny<Exception>(V1_4_1.UpdateAnaylzersTable);
        Assert.Equal("5000", Assert.Single(Analyzer.GetAllAnalyzers()).Port);
    }

    [Fact]
    public void Analyzer_SaveLookupFilterCountAndDelete()
    {
        SaveDevice(1, "Cobas");
        var list = TestList.SaveTestList(new TestList { Name = "Chemistry", DeviceID = 1 });
        var saved = Analyzer.SaveAnalyzer(new Analyzer { Name = "A1", SupportedDeviceID = 1, TestListID = list.ID, ConnectionType = "TCP", Port = "5000", Active = true, ResultFolder = "/r" });
        Assert.Equal("Cobas", saved.SupportedDeviceName);
        Assert.Equal("Chemistry", saved.TestListName);
        Assert.Equal("/r", saved.ResultFolder);
        Assert.True(saved.Active);

        saved.Port = "6000";
        Analyzer.SaveAnalyzer(saved);
        Assert.Equal("6000", Analyzer.GetAnalyzersByID(saved.ID).Port);
        // With forceInsert the given ID 40 is kept, so repeating the insert hits the same key and
        // SQLite throws.
        var forced = Analyzer.SaveAnalyzer(new Analyzer { ID = 40, Name = "A2", SupportedDeviceID = 1, TestListID = list.ID, ConnectionType = "Serial", Port = "COM1" }, forceInsert: true);
        Assert.Equal(40, forced.ID);
        Assert.Throws<System.Data.SQLite.SQLiteException>(() => Analyzer.SaveAnalyzer(forced, forceInsert: true));

        Assert.Equal(2, Analyzer.GetAllAnalyzers().Count);
        // The filter is a raw SQL condition; A2 never set Active, so it is the only row with
        // active=0.
        Assert.Equal("A2", Assert.Single(Analyzer.GetAnalyzersByFilter("analyzers.active=0")).Name);
        Assert.Equal(2, Analyzer.GetAnalyzersCount(1));
        Analyzer.DeleteAnalyzer(saved);
        Assert.Equal(1, Analyzer.GetAnalyzersCount(1));
        // Unlike sub-tests and devices, a missing analyzer makes this lookup throw rather than
        // return an empty or null object.
        Assert.Throws<InvalidOperationException>(() => Analyzer.GetAnalyzersByID(saved.ID));
    }

    [Fact]
    public void Settings_SaveInsertsThenUpdates_RaisingTheStoredRow()
    {
        var raised = new List<Setting>();
        EventHandler<DatabaseLayer.Models.DatabaseEventArgs.SettingsUpdatedEventArgs> handler = (_, e) => raised.Add(e.NewSetting);
        Setting.OnSettingsUpdated += handler;
        try
        {
            // A missing setting comes back as an object with ID 0 and the asked-for name, so
            // saving it inserts a new row.
            var missing = Setting.GetSettingsByName("Port");
            Assert.Equal(0, missing.ID);
            missing.Value = "4000";
            var inserted = Setting.SaveSettings(missing);
            Assert.NotEqual(0, inserted.ID);
            // Name lookups ignore case: "port" and "PORT" both find the row saved as "Port".
            var read = Setting.GetSettingsByName("port");
            Assert.Equal(("Port", "4000"), (read.Name, read.Value));
            read.Value = "4001";
            Setting.SaveSettings(read);
            Assert.Equal("4001", Setting.GetSettingsByName("PORT").Value);
            // The event fires on the insert and on the update, each time with the stored row's
            // real ID.
            Assert.Equal(new[] { (inserted.ID, "4000"), (inserted.ID, "4001") }, raised.Select(s => (s.ID, s.Value)));
        }
        finally
        {
            // The event is static, so the handler is removed to keep it from collecting settings
            // in later tests.
            Setting.OnSettingsUpdated -= handler;
        }
    }

    [Fact]
    public void SubTests_CachedByTest_ClearedBySaveAndDelete()
    {
        var sub = SubTest.SaveSubTest(new SubTest { TestID = 7, SubTestCode = "HB", LisSubTestCode = "L-HB", Precision = "1", Name = "Haemoglobin" });
        Assert.Equal("Haemoglobin", SubTest.GetSubTestsByID(sub.ID).Name);
        var cached = SubTest.GetSubTestsByTestID(7);
        // The same list instance comes back, which shows the result is cached per test ID.
        Assert.Same(cached, SubTest.GetSubTestsByTestID(7));
        Assert.Equal(sub.ID, SubTest.GetSubTest(7, "HB").ID);
        // Sub-test codes are matched by case, and a miss gives an object with ID 0.
        Assert.Equal(0, SubTest.GetSubTest(7, "hb").ID);

        sub.LisSubTestCode = "L-HGB";
        // Saving clears the cache, so the next read shows the new LIS code.
        SubTest.SaveSubTest(sub);
        Assert.Equal("L-HGB", Assert.Single(SubTest.GetSubTestsByTestID(7)).LisSubTestCode);
        // A forced insert of an object that already has an ID yields a new row with a different
        // ID.
        Assert.NotEqual(sub.ID, SubTest.SaveSubTest(sub, forceInsert: true).ID);
        Assert.Equal(2, SubTest.GetSubTestsByTestID(7).Count);
        SubTest.DeleteSubTests(sub);
        Assert.Single(SubTest.GetSubTestsByTestID(7));
        Assert.Equal(0, SubTest.GetSubTestsByID(sub.ID).ID);
    }

    [Fact]
    public void Devices_SaveUpdateListAndDelete()
    {
        Assert.Equal("Cobas", SaveDevice(2, "Cobas").Name);
        SaveDevice(3, "Sysmex");
        // Saving with an existing ID updates that device instead of adding one.
        Assert.Equal("CobasNew", SupportedDevice.SaveDevice(new SupportedDevice { ID = 2, Name = "CobasNew", Class = "C2" }).Name);
        TestList.SaveTestList(new TestList { Name = "Haematology", DeviceID = 3 });
        Assert.Equal(2, SupportedDevice.GetAllDevices().Count);
        // Only device 3, the one given a test list, is expected here.
        Assert.Equal(3, Assert.Single(SupportedDevice.GetAllAvailableDevices()).ID);
        Assert.Equal("Haematology", Assert.Single(SupportedDevice.GetDeviceByID(3).TestLists()).Name);
        Assert.Equal(2, SupportedDevice.GetDeviceByName("cobasnew").ID);
        Assert.Null(SupportedDevice.DeleteDevice(SupportedDevice.GetDeviceByID(2)));
        // A missing device is returned as null.
        Assert.Null(SupportedDevice.GetDeviceByID(2));
    }

    [Fact]
    public void TestsData_CachedByDevice_WithJoinedNames()
    {
        SaveDevice(5, "Architect");
        var list = TestList.SaveTestList(new TestList { Name = "Immuno", DeviceID = 5 });
        var test = TestData.SaveTestsData(NewTest(5, list.ID, "TSH"));
        Assert.Equal("LTSH", TestData.GetTestsDataByID(test.ID).LISTestID);
        var byDevice = TestData.GetTestsDataByDeviceID(5);
        Assert.Equal(("Immuno", "Architect", "2", true), (byDevice[0].TestListName, byDevice[0].DeviceName, byDevice[0].Precision, byDevice[0].SendToDevice));
        // Results are cached per device ID and return the same instance.
        Assert.Same(byDevice, TestData.GetTestsDataByDeviceID(5));

        test.Name = "Thyroid";
        TestData.SaveTestsData(test);
        Assert.Equal("Thyroid", Assert.Single(TestData.GetTestsDataByDeviceID(5)).Name);
        var forced = NewTest(5, list.ID, "FT4");
        forced.ID = 90;
        Assert.Equal(90, TestData.SaveTestsData(forced, forceInsert: true).ID);
        Assert.Equal("FT4", Assert.Single(TestData.GetTestsDataByFilter("code = 'FT4'")).Code);
        // An empty filter yields an empty list, not every row.
        Assert.Empty(TestData.GetTestsDataByFilter(""));
        TestData.DeleteTestsData(test);
        Assert.Equal(90, Assert.Single(TestData.GetTestsDataByDeviceID(5)).ID);
        forced.DeviceID = 6;
        // Moving the test to device 6 must also drop it from device 5's cached list.
        TestData.SaveTestsData(forced);
        Assert.Empty(TestData.GetTestsDataByDeviceID(5));
    }

    [Fact]
    public void TestLists_SaveLookupAndDelete()
    {
        SaveDevice(6, "Vitros");
        var list = TestList.SaveTestList(new TestList { Name = "Lipids", DeviceID = 6 });
        Assert.Equal("Vitros", list.Device().Name);
        // List names are matched without regard to case.
        Assert.Equal(list.ID, TestList.GetTestListByName("LIPIDS").ID);
        list.Name = "Lipid panel";
        TestList.SaveTestList(list);
        Assert.Equal("Lipid panel", TestList.GetTestListByID(list.ID).Name);
        Assert.Equal(30, TestList.SaveTestList(new TestList { ID = 30, Name = "Renal", DeviceID = 6 }, forceInsert: true).ID);
        Assert.Equal(2, TestList.GetTestListByDeviceID(6).Count);
        TestList.DeleteList(list);
        Assert.Equal(30, Assert.Single(TestList.GetAllTestList()).ID);
        Assert.Null(TestList.GetTestListByID(list.ID));
    }

    [Fact]
    public void UserPermissions_ReplaceTheWholeSet_AndGrantsReachEveryUser()
    {
        var user = User.SaveUser(new User { Name = "Lab", UserName = "lab", Password = PasswordHash.CreateHash("x"), Active = true });
        Assert.True(User.GetUserByID(user.ID).Active);
        UserPermission.UpdateUserPermissions(user.ID, new List<UserPermission> { new UserPermission { UserID = user.ID, Permission = "FileExit" }, new UserPermission { UserID = user.ID, Permission = "OpenLog" } });
        // The second call replaces the whole set, leaving only MonitorDevices.
        UserPermission.UpdateUserPermissions(user.ID, new List<UserPermission> { new UserPermission { UserID = user.ID, Permission = "MonitorDevices" } });
        Assert.Equal("MonitorDevices", Assert.Single(UserPermission.GetPermissionByUserID(user.ID)).Permission);

        // The seeded "user" already holds both grants, and comes before lab.
        using (var db = Database.GetSqLiteConnection())
            db.Execute("DROP TABLE NameTranslation");
        NameTranslation.AddTranslationTable();
        var host = System.Reflection.Assembly.GetEntryAssembly();
        // The permissions step is run with the model assembly as entry assembly, and the host's is
        // put back in finally so later tests see it unchanged.
        System.Reflection.Assembly.SetEntryAssembly(typeof(User).Assembly);
        try
        {
            UserPermission.AddUserPermissionsTable();
        }
        finally
        {
            System.Reflection.Assembly.SetEntryAssembly(host);
        }
        // Sorting makes the check independent of the order the rows are stored in.
        Assert.Equal(new[] { "MonitorDevices", "NameTranslation", "SendToDeviceManually" }, UserPermission.GetPermissionByUserID(user.ID).Select(p => p.Permission).Order());
    }

    [Fact]
    public async Task NameTranslation_IgnoresRepeatedNames_AndJoinsAbdCompounds()
    {
        await NameTranslation.UploadDataListAsync(new List<NameTranslation>
        {
            new NameTranslation { ArabicName = "محمد", EnglishName = "Mohamed" },
            new NameTranslation { ArabicName = "عبد الله", EnglishName = "Abdullah" },
            new NameTranslation { ArabicName = "علي", EnglishName = "Ali" },
        });
        // A repeated Arabic name is ignored, so the first English form stays.
        await NameTranslation.UploadDataListAsync(new List<NameTranslation> { new NameTranslation { ArabicName = "محمد", EnglishName = "Muhammad" } });

        Assert.Equal("Mohamed", NameTranslation.GetEnTranslation("محمد"));
        Assert.Equal("", NameTranslation.GetEnTranslation("حسن"));
        // Traced: each known word is followed by a space, "عبد" joins the next word into one
        // compound, and the unknown "حسن" translates to "" and is dropped, giving "Mohamed
        // Abdullah Ali ".
        Assert.Equal("Mohamed Abdullah Ali ", NameTranslation.TranslateToEnglishName("محمد عبد الله حسن علي"));
    }
}
