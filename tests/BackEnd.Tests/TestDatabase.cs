using DatabaseLayer.Migrations;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace BackEnd.Tests;

/// <summary>
/// The models share one database file: each test class starts on a new, empty one.
/// </summary>
public abstract class TestDatabase
{
    protected TestDatabase(bool makeDB = true)
    {
        File.Delete(Path.Combine(AppContext.BaseDirectory, "Database.db"));
        if (makeDB)
            New.MakeDB();
    }
}
