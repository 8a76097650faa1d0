/*
 * Reads and writes sub-test rows in the SQLite sub_tests table through Dapper, opening a
 * short-lived connection per call. Reads by test ID go through a static cache. SaveSubTest and
 * DeleteSubTests clear that cache before touching the database, so the next read reloads.
 * GetSubTest filters the cached list in memory, and the insert path re-reads the stored row so the
 * caller gets the ID SQLite assigned. Until AddSubTestsTable has created the table, the read
 * methods fall back to empty results, while save and delete throw.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using DatabaseLayer.Helpers;

namespace DatabaseLayer.Models
{
    /// <summary>
    /// the same test for different subpopulations
    /// </summary>
    public class SubTest
    {
        /// <summary>
        /// Sub-tests cached per test ID. The entry for a test ID is removed whenever a sub-test
        /// with that TestID is saved or deleted through this class, and on update also the entry
        /// of the test it had before.
        /// </summary>
        private static readonly Dictionary<int,List<SubTest>> Caching = new Dictionary<int, List<SubTest>>();

        public int ID { get; set; }
        [Column("test_id")]
        public int TestID { get; set; }
        [Column("sub_test_code")]
        public string SubTestCode { get; set; } = "";
        [Column("lis_sub_test_code")]
        public string LisSubTestCode { get; set; } = "";
        /// <summary>
        /// save the value '0' in this column of database for unlimited count after point
        /// </summary>
        [Column("precision")]
        public string Precision { get; set; }
        [Column("sbuTestName")]
        public string Name { get; set; }
        
        public static List<SubTest> GetSubTestsByTestID(int testID)
        {
            // A hit returns the cached list itself, not a copy, so changes a caller makes to it
            // show up in later calls until the entry is removed.
            if (Caching.TryGetValue(testID, out List<SubTest> cachedValue))
            {
                return cachedValue;
            }

            try
            {
                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                const string query =
                    "SELECT [ID],[test_id],[sub_test_code],[lis_sub_test_code],[precision],[sbuTestName] FROM [sub_tests] WHERE test_id =@testID";
                var result = cn.Query<SubTest>(query,new{testID});
                // An empty result is cached too, so a test with no sub-tests costs one query until
                // a save or delete for that test ID clears it. A failed query never reaches this
                // line and is retried on the next call.
                Caching[testID] = result.ToList();
                return Caching[testID];
            }
            catch (Exception)
            {
                return new List<SubTest>();
            }
        }
        public static SubTest GetSubTestsByID(int ID)
        {
            const string query = "SELECT [ID],[test_id],[sub_test_code],[lis_sub_test_code],[precision],[sbuTestName] FROM [sub_tests] WHERE ID =@ID";
            try
            {
                using IDbConnection cn = Database.GetSqLiteConnection();
                cn.Open();
                // QuerySingle throws when no row or more than one row matches; the catch turns
                // that into a blank SubTest with ID and TestID 0.
                return cn.QuerySingle<SubTest>(query, new {ID});
            }
            catch (Exception)
            {
                return new SubTest();
            }
        }
        public static SubTest GetSubTest(int testID,string subTestCode)
        {
            // The match uses C# ==, which is ordinal and case-sensitive, so "ab" does not find a
            // stored "ab " or "AB", even though the column is NOCASE. No match gives a blank
            // SubTest rather than null.
            return GetSubTestsByTestID(testID).Where(t => t.SubTestCode == subTestCode).FirstOrDefault() ?? new SubTest();
        }
        public static SubTest SaveSubTest(SubTest test,bool forceInsert = false)
        {
            // Cleared before the write, so the next read for this TestID reloads even if the write
            // then throws; errors are not caught in this method.
            Caching.Remove(test.TestID);
            using IDbConnection cn = Database.GetSqLiteConnection();
            cn.Open();
            if (test.ID != 0 && !forceInsert)
            {
                // The stored row is read before the UPDATE to learn its old TestID, because after
                // the UPDATE it would already show the new one. A missing row yields TestID 0, so
                // the entry for 0 is removed.
                Caching.Remove(GetSubTestsByID(test.ID).TestID);
                var query = @"UPDATE [sub_tests] SET [test_id] =@TestID ,[sub_test_code] = @SubTestCode ,[lis_sub_test_code] =
                       @LisSubTestCode,[precision] = @Precision ,[sbuTestName] = @Name WHERE ID=@ID";
                cn.Execute(query,test);
                // Returns the caller's object as given, not a re-read of the row.
                return test;
            }

            // forceInsert only skips the update branch. The ID is not written, so SQLite assigns a
            // fresh one, and last_insert_rowid on the same connection returns it.
            var query1 = @"INSERT INTO [sub_tests]([test_id],[sub_test_code],[lis_sub_test_code],[precision],[sbuTestName]) VALUES (
                       @TestID ,@SubTestCode,@LisSubTestCode ,@Precision ,@Name); SELECT last_insert_rowid();";
            var id = cn.QuerySingle<int>(query1, test);

            // Re-reads by the new ID so the result carries the assigned key.
            return GetSubTestsByID(id);
        }
        public static void DeleteSubTests(SubTest test)
        {
            Caching.Remove(test.TestID);
            using IDbConnection cn = Database.GetSqLiteConnection();
            cn.Open();
            var query = "DELETE FROM [sub_tests] WHERE ID = @ID";
            cn.Execute(query, test);
        }
        public static void AddSubTestsTable()
        {
            // CREATE TABLE has no IF NOT EXISTS, and the error an existing table raises is
            // swallowed, so repeat calls change nothing. Deleting a tests_data row removes its
            // sub-tests through the cascade when SQLite enforces foreign keys.
            string query =
                @"CREATE TABLE 'sub_tests' (
	                    'ID'	INTEGER NOT NULL,
	                    'test_id'	INTEGER NOT NULL,
	                    'sub_test_code'	TEXT NOT NULL COLLATE NOCASE,
	                    'lis_sub_test_code'	TEXT NOT NULL COLLATE NOCASE,
	                    'precision'	TEXT COLLATE NOCASE,
	                    'sbuTestName'	TEXT COLLATE NOCASE,
	                    FOREIGN KEY('test_id') REFERENCES 'tests_data'('ID') ON DELETE CASCADE,
	                    PRIMARY KEY('ID' AUTOINCREMENT));";

            try
            {
                using IDbConnection connection = Database.GetSqLiteConnection();
                connection.Open();
                connection.Execute(query);
            }
            catch (Exception)
            {
            }
        }
    }
}
