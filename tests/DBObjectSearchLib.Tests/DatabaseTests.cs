/*
 * Exercises SqlHelper, DA and Utilities against a live database, asserting on exact IDs, strings
 * and CallResult values. The seeded revisions are dated 2020-01-01 to 2020-01-06, so each day
 * equals its ID, and date filters can be checked by ID. Tests that need more rows add IDs 7 and 8
 * through AddRevision. AppSettings.ConnectionString is static state shared by every test, so the
 * constructor sets it again each time.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using DBObjectSearchLib;
using OfficeOpenXml;
using Xunit;

namespace DBObjectSearchLib.Tests
{
    /// <summary>
    /// Runs against the database named by DBOBJECTSEARCH_CONNECTION (by default the SQL Server
    /// stand-in that stubs/start-standin.sh starts); every test starts from fresh tables holding
    /// six revisions, IDs 1 to 6.
    /// </summary>
    public class DatabaseTests
    {
        /// <summary>
        /// Used only when the environment variable is unset.
        /// </summary>
        static readonly string Connection = Environment.GetEnvironmentVariable("DBOBJECTSEARCH_CONNECTION")
            ?? "Data Source=127.0.0.1,1433;Initial Catalog=standin;User ID=sa;Password=standin";

        /// <summary>
        /// xUnit builds a new instance for each test, so this runs before every one. Dropping first
        /// means tables left by an earlier test or run don't matter. VersioningTables.sql is read
        /// from the working directory.
        /// </summary>
        public DatabaseTests()
        {
            AppSettings.ConnectionString = Connection;
            DropTables();
            SqlHelper.ExecuteNonQuery(Connection, File.ReadAllText("VersioningTables.sql"), null);
            // Object dbo.uspOrders gets two revisions (1 and 4) and vwOld ends in a drop. Row 6
            // stores its type as "View" in mixed case, which the type-merging and section tests
            // depend on.
            AddRevision("uspOrders", "dbo", "PROCEDURE", "CREATE_PROCEDURE", "alice", 1, "CREATE PROCEDURE dbo.uspOrders AS SELECT 1");
            AddRevision("Orders", "dbo", "TABLE", "CREATE_TABLE", "bob", 2, "CREATE TABLE dbo.Orders (ID INT)");
            AddRevision("fnTotal", "sales", "FUNCTION", "CREATE_FUNCTION", "alice", 3, "ALTER FUNCTION sales.fnTotal() RETURNS INT AS BEGIN RETURN 1 END");
            AddRevision("uspOrders", "dbo", "PROCEDURE", "ALTER_PROCEDURE", "bob", 4, "ALTER PROCEDURE dbo.uspOrders AS SELECT 2");
            AddRevision("vwOld", "dbo", "VIEW", "DROP_VIEW", "alice", 5, "DROP VIEW [dbo].[vwOld]");
            AddRevision("vwOrders", "dbo", "View", "ALTER_VIEW", "carol", 6, "ALTER VIEW dbo.vwOrders AS SELECT 3");
        }

        static void DropTables()
        {
            // IF EXISTS lets this run when either table is already gone.
            SqlHelper.ExecuteNonQuery(Connection, "DROP TABLE IF EXISTS [versioning_DBObjectsVersions]; DROP TABLE IF EXISTS [versioning_DBObjectsVersionsContent]", null);
        }

        /// <summary>
        /// Both inserts run in one batch. The content row is linked to MAX(ID), which is the
        /// revision inserted just before as long as nothing else writes in between. The day becomes
        /// 2020-01-day, so it must lie between 1 and 31.
        /// </summary>
        static int AddRevision(string name, string schema, string type, string eventType, string client, int day, string text)
        {
            return SqlHelper.ExecuteNonQuery(Connection,
                "INSERT INTO [versioning_DBObjectsVersions] ([Name], [Schema], [Type], [EventType], [Client], [DateModified]) VALUES (@name, @schema, @type, @event, @client, @date); " +
                "INSERT INTO [versioning_DBObjectsVersionsContent] ([DBObjectVersionsID], [Text]) SELECT MAX([ID]), @text FROM [versioning_DBObjectsVersions]",
                new[] { new SqlParameter("@name", name), new SqlParameter("@schema", schema), new SqlParameter("@type", type), new SqlParameter("@event", eventType),
                        new SqlParameter("@client", client), new SqlParameter("@date", new DateTime(2020, 1, day)), new SqlParameter("@text", text) });
        }

        /// <summary>
        /// Loads each revision by ID and discards its content and call result. An unknown ID yields
        /// a null entry.
        /// </summary>
        static List<DBObjectVersion> Revisions(params int[] ids)
        {
            return ids.Select(id => { DBObjectVersion rev; DBObjectVersionContent content; new DA().GetObjectRevByID(id, out rev, out content); return rev; }).ToList();
        }

        [Fact]
        public void CheckDBStatusSeesTablesAndTrigger()
        {
            var utilities = new Utilities();
            DropTables();
            // With the tables dropped and no trigger, both flags must be false. The flags change
            // only when CheckDBStatus is called again.
            utilities.CheckDBStatus();
            Assert.False(AppSettings.IsTablesCreated);
            Assert.False(AppSettings.IsTriggerCreated);

            SqlHelper.ExecuteNonQuery(Connection, File.ReadAllText("VersioningTables.sql"), null);
            utilities.CheckDBStatus();
            Assert.True(AppSettings.IsTablesCreated);

            // SQL Server's database triggers are PostgreSQL's event triggers behind the stand-in.
            SqlHelper.ExecuteNonQuery(Connection, "CREATE OR REPLACE FUNCTION [versioning_noop]() RETURNS event_trigger LANGUAGE plpgsql AS 'BEGIN END'", null);
            // IsTriggerCreated turning true after this shows the status check finds the trigger
            // under this name.
            SqlHelper.ExecuteNonQuery(Connection, "CREATE EVENT TRIGGER [versioning_CaptureObjectsChanges] ON ddl_command_end EXECUTE FUNCTION [versioning_noop]()", null);
            try
            {
                utilities.CheckDBStatus();
                Assert.True(AppSettings.IsTriggerCreated);
                Assert.True(AppSettings.IsTriggerEnabled);

                // Disabling keeps the trigger listed, so only the enabled flag should flip.
                SqlHelper.ExecuteNonQuery(Connection, "ALTER EVENT TRIGGER [versioning_CaptureObjectsChanges] DISABLE", null);
                utilities.CheckDBStatus();
                Assert.True(AppSettings.IsTriggerCreated);
                Assert.False(AppSettings.IsTriggerEnabled);
            }
            finally
            {
                // The event trigger is database-wide and DropTables doesn't touch it, so it is
                // dropped here even when an assertion fails.
                SqlHelper.ExecuteNonQuery(Connection, "DROP EVENT TRIGGER [versioning_CaptureObjectsChanges]", null);
            }
        }

        [Fact]
        public void SqlHelperRunsStatementsWithParameters()
        {
            // Rows 1 and 4 are the only PROCEDURE rows, so two rows change. The count below checks
            // that all six remain.
            Assert.Equal(2, SqlHelper.ExecuteNonQuery(Connection, "UPDATE [versioning_DBObjectsVersions] SET [Client] = @client WHERE [Type] = @type",
                new[] { new SqlParameter("@client", "dave"), new SqlParameter("@type", "PROCEDURE") }));
            Assert.Equal(6, Convert.ToInt32(SqlHelper.ExecuteScalar(Connection, "SELECT COUNT(*) FROM [versioning_DBObjectsVersions]", null)));

            var read = new List<string>();
            using (var reader = SqlHelper.ExecuteReader(Connection, "SELECT [ID], [Name], [DateModified] FROM [versioning_DBObjectsVersions] WHERE [Client] = @client ORDER BY [ID]",
                new[] { new SqlParameter("@client", "dave") }))
            {
                while (reader.Read()) read.Add(reader.GetInt32(0) + " " + reader.GetString(1) + " " + reader.GetDateTime(2).ToString("yyyy-MM-dd"));
            }
            Assert.Equal(new[] { "1 uspOrders 2020-01-01", "4 uspOrders 2020-01-04" }, read);

            // A server error surfaces as SqlException carrying the server's message, not as a
            // CallState.
            var error = Assert.Throws<SqlException>(() => SqlHelper.ExecuteScalar(Connection, "SELECT [ID] FROM [no_such_table]", null));
            Assert.Contains("no_such_table", error.Message);
        }

        [Fact]
        public void GetAllDBObjectTypesUpperCasesAndMerges()
        {
            List<string> types;
            Assert.Equal(CallResult.Success, new DA().GetAllDBObjectTypes(out types).Result);
            // The seed holds both "VIEW" and "View", yet four types come back, so types are
            // upper-cased and merged. Order isn't asserted, hence the sort.
            Assert.Equal(new[] { "FUNCTION", "PROCEDURE", "TABLE", "VIEW" }, types.OrderBy(t => t));
        }

        [Fact]
        public void DAWithoutConnectionStringReportsDataAccessError()
        {
            // This test relies on the constructor restoring the string before the next test. A
            // null connection must give DataAccessError and a null list rather than an exception.
            AppSettings.ConnectionString = null;
            List<string> types;
            var state = new DA().GetAllDBObjectTypes(out types);
            Assert.Equal(CallResult.DataAccessError, state.Result);
            Assert.Null(types);
        }

        /// <summary>
        /// The defaults impose no filter. Version bounds of 0 leave that side open, top 100 exceeds
        /// the row count, and January 1 to 31 spans every seeded date. The result is the matching
        /// IDs joined in the order DA returns them.
        /// </summary>
        static string Search(string name = "", string schema = "", string client = "", string type = "", int verGt = 0, int verLt = 0,
            string content = null, int top = 100, bool workingCopy = false, int fromDay = 1, int toDay = 31)
        {
            List<DBObjectVersion> records;
            var state = new DA().GetRecordsByFilterCriteria(name, schema, client, type, verGt, verLt, content, top, workingCopy,
                new DateTime(2020, 1, fromDay), new DateTime(2020, 1, toDay), out records);
            Assert.Equal(CallResult.Success, state.Result);
            return string.Join(",", records.Select(r => r.ID));
        }

        [Fact]
        public void GetRecordsByFilterCriteriaAppliesEachFilter()
        {
            // Results come newest first, by descending ID.
            Assert.Equal("6,5,4,3,2,1", Search());
            // Name matching is by substring and ignores case: "USPord" finds both uspOrders
            // revisions.
            Assert.Equal("4,1", Search(name: "USPord"));
            Assert.Equal("3", Search(schema: "SAL"));
            // "Ali" matches client alice, whose revisions are 1, 3 and 5.
            Assert.Equal("5,3,1", Search(client: "Ali"));
            // "view" matches both "VIEW" (5) and "View" (6).
            Assert.Equal("6,5", Search(type: "view"));
            // Bounds 2 and 4 keep IDs 2, 3 and 4, so both ends are inclusive.
            Assert.Equal("4,3,2", Search(verGt: 2, verLt: 4));
            Assert.Equal("2,1", Search(verLt: 2));
            // Content matching ignores case: "select 2" finds only revision 4's text.
            Assert.Equal("4", Search(content: "select 2"));
            // Days 2 to 4 return 3 and 2 but not 4, though revision 4 is dated exactly 2020-01-04
            // 00:00. So the start is inclusive and the end exclusive.
            Assert.Equal("3,2", Search(fromDay: 2, toDay: 4));
            Assert.Equal("6,5", Search(top: 2));
            // The working copy drops revision 1, superseded by 4, leaving 6,5,4,3,2. Top 4 then
            // cuts 2. The dropped view vwOld (5) still counts as a newest revision.
            Assert.Equal("6,5,4,3", Search(workingCopy: true, top: 4));
            AddRevision("uspOrders", "sales", "PROCEDURE", "CREATE_PROCEDURE", "bob", 7, "CREATE PROCEDURE sales.uspOrders AS SELECT 7");
            // The schema is part of an object's identity: sales.uspOrders (7) is added alongside
            // dbo.uspOrders (4) instead of replacing it.
            Assert.Equal("7,6,5,4,3,2", Search(workingCopy: true));
        }

        [Fact]
        public void GetObjectRevByIDReturnsRevisionAndText()
        {
            DBObjectVersion rev;
            DBObjectVersionContent content;
            Assert.Equal(CallResult.Success, new DA().GetObjectRevByID(4, out rev, out content).Result);
            Assert.Equal("uspOrders ALTER_PROCEDURE bob 2020-01-04", rev.Name + " " + rev.EventType + " " + rev.Client + " " + rev.DateModified.ToString("yyyy-MM-dd"));
            Assert.Equal("ALTER PROCEDURE dbo.uspOrders AS SELECT 2", content.Content);

            // An unknown ID is not an error here: the call succeeds and both outputs are null.
            Assert.Equal(CallResult.Success, new DA().GetObjectRevByID(99, out rev, out content).Result);
            Assert.Null(rev);
            Assert.Null(content);
        }

        [Fact]
        public void GetLatestObjectRevByTypeSchemaAndNameMatchesExactlyIgnoringCase()
        {
            DBObjectVersion rev;
            // Type, schema and name match whole values, ignoring case. The newest of revisions 1
            // and 4 is 4, while the partial name "uspOrd" finds nothing and still succeeds.
            Assert.Equal(CallResult.Success, new DA().GetLatestObjectRevByTypeSchemaAndName("procedure", "DBO", "USPORDERS", out rev).Result);
            Assert.Equal(4, rev.ID);
            Assert.Equal(CallResult.Success, new DA().GetLatestObjectRevByTypeSchemaAndName("PROCEDURE", "dbo", "uspOrd", out rev).Result);
            Assert.Null(rev);
        }

        [Fact]
        public void GetPrevObjectRevByIDReturnsNearestLowerRevision()
        {
            DBObjectVersion rev;
            DBObjectVersionContent content;
            AddRevision("uspOrders", "sales", "PROCEDURE", "CREATE_PROCEDURE", "bob", 7, "CREATE PROCEDURE sales.uspOrders AS SELECT 7");
            AddRevision("uspOrders", "dbo", "PROCEDURE", "ALTER_PROCEDURE", "bob", 8, "ALTER PROCEDURE dbo.uspOrders AS SELECT 8");
            // The previous revision of 8 (dbo.uspOrders) is 4, not 7, because 7 belongs to the
            // sales schema.
            Assert.Equal(CallResult.Success, new DA().GetPrevObjectRevByID(8, out rev, out content).Result);
            Assert.Equal(4, rev.ID);
            Assert.Equal("ALTER PROCEDURE dbo.uspOrders AS SELECT 2", content.Content);

            // Revision 7 is the first of sales.uspOrders, giving NoPrevRev with null outputs.
            Assert.Equal(CallResult.NoPrevRev, new DA().GetPrevObjectRevByID(7, out rev, out content).Result);
            Assert.Null(rev);
            Assert.Null(content);
            // Unlike GetObjectRevByID, an unknown ID here gives DataAccessError.
            Assert.Equal(CallResult.DataAccessError, new DA().GetPrevObjectRevByID(99, out rev, out content).Result);
        }

        [Fact]
        public void GenerateMigrationScriptWritesNewestRevisionsInSectionOrder()
        {
            string script;
            AddRevision("uspOrders", "sales", "PROCEDURE", "CREATE_PROCEDURE", "bob", 7, "CREATE PROCEDURE sales.uspOrders AS SELECT 7");
            // Revision 1, the older dbo.uspOrders, is passed in too, so the script must pick the
            // newest revision per object itself.
            var state = new Utilities().GenerateMigrationScript(Revisions(1, 2, 3, 4, 5, 6, 7), out script);

            Assert.Equal(CallResult.Success, state.Result);
            Assert.Contains("CREATE TABLE dbo.Orders (ID INT)", script);
            // Revision 3's text starts with ALTER FUNCTION. The script drops the function and
            // recreates it with CREATE.
            Assert.Contains("DROP FUNCTION sales.fnTotal \n GO \nCREATE FUNCTION sales.fnTotal()", script);
            Assert.Contains("CREATE PROCEDURE dbo.uspOrders AS SELECT 2", script);
            // Only revision 4 of dbo.uspOrders is scripted, so revision 1's body never appears.
            Assert.DoesNotContain("AS SELECT 1", script);
            Assert.Contains("CREATE PROCEDURE sales.uspOrders AS SELECT 7", script);
            Assert.Contains("DROP VIEW dbo.vwOld \n GO \n\n", script);
            // A dropped object gets only a DROP line, with the brackets stripped from its name and
            // no body after it.
            Assert.DoesNotContain("[vwOld]", script);
            Assert.Contains("DROP VIEW dbo.vwOrders \n GO \nCREATE VIEW dbo.vwOrders AS SELECT 3", script);
            var sections = new[] { "-TABLES-", "-FUNCTIONS-", "-VIEWS-", "-PROCEDURES-" }.Select(s => script.IndexOf(s)).ToArray();
            Assert.Equal(sections.OrderBy(i => i).ToArray(), sections);
            // Sorted order alone would pass if every section were missing, with all four indexes
            // -1. Requiring the first to be found, with the rest sorted after it, means all four
            // are present.
            Assert.True(sections[0] >= 0);
        }

        [Fact]
        public void LoadReleaseNotesReadsBackLatestRevisionsOfNamedObjects()
        {
            string notes;
            // The notes name dbo.uspOrders, dbo.Orders and sales.fnTotal. An extra line names a
            // view that has no revision.
            new Utilities().GenerateReleaseNotes(Revisions(1, 2, 3), out notes);
            string file = Path.GetTempFileName();
            File.WriteAllText(file, notes + "[VIEW] dbo.vwMissing\n");

            List<DBObjectVersion> loaded;
            var state = new Utilities().LoadReleaseNotes(file, out loaded);

            Assert.Equal(CallResult.Success, state.Result);
            // Each named object yields its newest revision: uspOrders comes back as 4, though the
            // notes came from revision 1. The unknown view is skipped without failing the load.
            Assert.Equal(new[] { 2, 3, 4 }, loaded.Select(r => r.ID));
        }

        [Fact]
        public void ExportToExcelSavesTheTable()
        {
            var table = new DataTable();
            table.Columns.Add("ID", typeof(int));
            table.Columns.Add("Name");
            table.Rows.Add(4, "uspOrders");
            table.Rows.Add(6, "vwOrders");
            // Starting one second early keeps a workbook whose write time is recorded at coarser
            // precision inside the filter.
            var started = DateTime.Now.AddSeconds(-1);

            // The last step opens the saved workbook through the shell; under Mono on Linux that
            // fails with "Access denied", so the call's result is not checked, only the workbook.
            new Utilities().ExportToExcel(table);

            // The newest matching workbook written since the start is taken. First throws if the
            // export saved none.
            var saved = new DirectoryInfo(Path.GetTempPath()).GetFiles("exportedDBObjects*.xlsx")
                .Where(f => f.LastWriteTime >= started).OrderByDescending(f => f.LastWriteTime).First();
            using (var package = new ExcelPackage(saved))
            {
                var sheet = package.Workbook.Worksheets["Exported DB Objects"];
                // Cells A1:B3 are read row by row, giving the header row and then the two data
                // rows.
                Assert.Equal("ID Name 4 uspOrders 6 vwOrders", string.Join(" ", sheet.Cells["A1:B3"].Select(c => c.Value)));
            }
        }
    }
}
