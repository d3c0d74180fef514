/*
 * Checks SqlRepository, VersionHistoryRepository and DatabaseObjectsDataSource against the
 * StandInDatabase fixture, whose rows fix the object ids, texts, settings and version history
 * these assertions name. Most tests only read. The CREATE OR ALTER test rewrites server properties
 * in the Empty database, and the queued-SQL test inserts a row. Both rely on the shared collection
 * running its tests one at a time.
 */
using System;
using System.Linq;
using DalbeTra.Data;
using DalbeTra.Model;
using Microsoft.Data.SqlClient;
using Xunit;

namespace DalbeTra.Tests
{
    [Collection("stand-in")]
    public class DataAccessTests
    {
        private readonly StandInDatabase database;
        private readonly SqlRepository repository;

        /// <summary>
        /// xUnit supplies the fixture shared by the collection, and each test gets a repository
        /// over its connection string.
        /// </summary>
        public DataAccessTests(StandInDatabase database)
        {
            this.database = database;
            repository = new SqlRepository(database.ConnectionString);
        }

        [Fact]
        public void ObjectsAreListedAndLookedUp()
        {
            var objects = repository.GetObjects().ToDictionary(o => o.ObjectId);
            Assert.DoesNotContain(108, objects.Keys);
            var trigger = objects[102];
            Assert.Equal(("Sales", "OrdersAudit", SqlObjectType.SqlDmlTrigger), (trigger.Identifier.SchemaName, trigger.Identifier.ObjectName, trigger.Type));
            // The trigger's Parent is the same instance as listed object 100, so parents are
            // linked within one result rather than loaded again.
            Assert.Same(objects[100], trigger.Parent);
            Assert.Null(objects[100].Parent);
            Assert.True(objects[103].IsCyratiaPublic && objects[103].IsCyratiaSpecific);
            Assert.True(!objects[104].IsCyratiaPublic && objects[104].IsCyratiaSpecific);
            Assert.False(objects[101].IsCyratiaSpecific);

            // Lookup ignores the case of schema and name, and a null schema still resolves
            // ADMIN_Users. Unknown names return null rather than throwing.
            Assert.Equal(101, repository.GetObject(new Identifier("sales", "getorders")).ObjectId);
            Assert.Equal(SqlObjectType.View, repository.GetObject(new Identifier(null, "ADMIN_Users")).Type);
            Assert.Null(repository.GetObject(new Identifier("Sales", "Nothing")));
            Assert.Null(repository.GetObject(new Identifier(null, "spt_values")));
        }

        [Fact]
        public void ModulesScriptWithTheirAutoComment()
        {
            var identifier = new Identifier("Sales", "GetOrders");
            var module = Assert.IsType<SqlModule>(repository.GetSqlModule(identifier));
            // These are the options, ANSI_NULLS on and QUOTED_IDENTIFIER off, that the ALTER
            // script's SET lines repeat.
            Assert.Equal((true, false), (module.UsesAnsiNull, module.UsesQuotedIdentifiers));

            // The CRLF line ends of the output are folded to LF before comparing.
            var script = module.ScriptAsAlter(repository.GetAutoComment(identifier)).Replace("\r\n", "\n");
            Assert.Contains(" * THESE COMMENTS WERE AUTOMATICALLY GENERATED ON 2024-03-01 10:20:30\n", script);
            // The autocomment gives the description, the menu items with their ids and the latest
            // changes newest first, then closes with the end tag.
            Assert.Contains(" * Reads orders.\n * This procedure is called from the following menu items:\n *  Orders (42)\n * Latest changes:\n" +
                " *  2024-01-04 08:00:00 +00:00 dan\n *  2024-01-03 08:00:00 +00:00 cid\n *  2024-01-02 08:00:00 +00:00 bob\n * \n * </AUTOCOMMENT>\n", script);
            Assert.EndsWith("GO\nALTER PROCEDURE Sales.GetOrders\nAS\nSELECT 100 AS [Percent_Done]", script);
            // A table has no autocomment, and a database without the autocomment data gives null
            // instead of failing.
            Assert.Null(repository.GetAutoComment(new Identifier("Sales", "Orders")));
            Assert.Null(new SqlRepository(StandInDatabase.Builder(StandInDatabase.Empty).ToString()).GetAutoComment(identifier));

            // A CLR module reports its assembly, class and method instead of text. An encrypted
            // module is still returned, flagged IsEncrypted.
            var clr = Assert.IsType<ClrModule>(repository.GetSqlModule(new Identifier(null, "ClrSplit")));
            Assert.Equal(("SqlUtils", "Utils.Strings", "Split"), (clr.AssemblyName, clr.ClassName, clr.MethodName));
            Assert.True(Assert.IsType<SqlModule>(repository.GetSqlModule(new Identifier("Sales", "Secret"))).IsEncrypted);
            Assert.Null(repository.GetSqlModule(new Identifier("Sales", "Orders")));
        }

        [Fact]
        public void CreateOrAlterFollowsTheServerVersion()
        {
            var empty = new SqlRepository(StandInDatabase.Builder(StandInDatabase.Empty).ToString());
            // Writes the version and level into sys.server_properties of the Empty database and
            // then asks the repository, so each call sees only the values just written.
            bool Supports(string version, string level)
            {
                StandInDatabase.Run(StandInDatabase.Empty, $"UPDATE sys.server_properties SET value = '{version}' WHERE name = 'ProductVersion'; " +
                    $"UPDATE sys.server_properties SET value = '{level}' WHERE name = 'ProductLevel'");
                return empty.GetSupportsCreateOrAlter();
            }

            // Version 12 does not qualify. Major 13 needs more than RTM (13.0 RTM gives false, SP1
            // gives true), and 14 already qualifies at RTM.
            Assert.False(Supports("12.0.6024.0", "SP3"));
            Assert.False(Supports("13.0.1601.5", "RTM"));
            Assert.True(Supports("13.0.4001.0", "SP1"));
            Assert.True(Supports("14.0.1000.169", "RTM"));
        }

        [Fact]
        public void DefinitionSearchIgnoresCaseAndTakesWildcardsLiterally()
        {
            // Matching ignores case, so lower-case "select 1 as" finds 103.
            Assert.Equal(new[] { 103 }, repository.SearchObjectDefinitions("select 1 as"));
            Assert.Equal(new[] { 104 }, repository.SearchObjectDefinitions("%"));
            // '%' and '_' match only themselves, not as LIKE wildcards: '%' finds 104 alone, and
            // '_' finds only definitions that contain an underscore.
            Assert.Equal(new[] { 101, 103 }, repository.SearchObjectDefinitions("_").OrderBy(i => i));
            // '[' is taken literally too, where LIKE would read it as the start of a character
            // class.
            Assert.Equal(new[] { 101 }, repository.SearchObjectDefinitions("[percent"));
            // Were '_' a wildcard, "select 1_0" would match "SELECT 100" in module 101; it finds
            // nothing.
            Assert.Empty(repository.SearchObjectDefinitions("select 1_0"));
        }

        [Fact]
        public void SettingsLinksAndQueuedSql()
        {
            // Settings are looked up by name, and a missing name gives null.
            Assert.Equal("https://app.example/", repository.GetSystemSetting("APPLICATIONURL"));
            Assert.Null(repository.GetSystemSetting("Missing"));
            Assert.Equal(new[] { "Guide", "MenuItem" }, repository.GetSupportedMetaObjects().OrderBy(s => s));

            var id = Guid.NewGuid();
            StandInDatabase.Run(StandInDatabase.Name, $"INSERT INTO dbo.tempsql VALUES ('{id}', 'SELECT 42')");
            // Queued SQL can be read once: a second read of the same id returns null.
            Assert.Equal("SELECT 42", repository.GetSqlFromId(id));
            Assert.Null(repository.GetSqlFromId(id));
        }

        [Fact]
        public void AvailabilityIsCheckedByConnecting()
        {
            Assert.True(repository.VerifyAvailable());
            var nowhere = new SqlConnectionStringBuilder(database.ConnectionString) { DataSource = "127.0.0.1,9" };
            Assert.False(new SqlRepository(nowhere.ToString()).VerifyAvailable());
        }

        [Fact]
        public void VersionHistoryPairsCommitsAndRebuildsTexts()
        {
            var history = new VersionHistoryRepository(database.ConnectionString);
            var identifier = new Identifier("Sales", "GetOrders");
            // Each change pairs a version with the next one, newest first: a count of 2 gives
            // (3,4) and then (2,3).
            var changes = history.GetLatestChanges(identifier, 2);
            Assert.Equal(new[] { (3, 4), (2, 3) }, changes.Select(c => (c.From.VersionId, c.To.VersionId)));
            Assert.Equal(("dan", new DateTime(2024, 1, 4, 8, 0, 0)), (changes[0].To.ChangeUser, changes[0].To.ChangeDatetime));

            // Taking From of the three latest changes collects versions 3, 2 and 1, keyed by id.
            var commits = history.GetLatestChanges(identifier, 3).Select(c => c.From).ToDictionary(c => c.VersionId);
            // Texts come back in the order requested, from and then to, even when the from version
            // is the newer one.
            Assert.Equal(new[] { "line1\nline2b\nline3", "line1\nline2" }, history.GetVersionTexts(identifier, commits[3], commits[1]));
            // A commit with an unknown version id makes the rebuild throw.
            Assert.ThrowsAny<Exception>(() => history.GetVersionTexts(identifier, commits[1], new VersionCommit { VersionId = 99 }));
        }

        [Fact]
        public void DataSourceKeepsRelevantObjectTypes()
        {
            var source = new DatabaseObjectsDataSource(repository, new VersionHistoryRepository(database.ConnectionString));
            // The data source keeps only these ids out of the repository's list.
            Assert.Equal(new[] { 100, 101, 102, 103, 104, 105, 106, 107, 111 }, source.GetObjects().Select(o => o.ObjectId).OrderBy(i => i));
            // This matches the APPLICATIONURL setting read in SettingsLinksAndQueuedSql.
            Assert.Equal("https://app.example/", source.ApplicationUrl);
            Assert.True(source.IsAvailable);
        }
    }
}
