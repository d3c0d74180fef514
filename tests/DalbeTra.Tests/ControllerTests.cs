/*
 * Drives CoreController end to end. Each test opens query windows through the controller, sets
 * their text and caret on the ScriptWindow, runs a command, and then reads either the script
 * factory's window list (the last window opened is the active one) or the messages and objects
 * that RecordingUiFactory captured. Windows pile up across tests in the shared ServiceCache, so
 * tests compare counts before and after rather than absolute numbers. The "standin" registration
 * is made once per process before any controller exists. Tests that change database rows or stored
 * settings put them back afterwards.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using DalbeTra.Data;
using DalbeTra.Ipc;
using DalbeTra.Model;
using DalbeTra.Ssms;
using DalbeTra.Ui.Controllers;
using Microsoft.SqlServer.Management.RegisteredServers;
using Microsoft.SqlServer.Management.UI.VSIntegration;
using Xunit;

namespace DalbeTra.Tests
{
    /// <summary>
    /// The controller wired as Assistant.CreateCoreController wires it, over the SSMS stand-in, the SQL
    /// Server stand-in and a server registered in SMO's local store.
    /// </summary>
    [Collection("stand-in")]
    public class ControllerTests
    {
        private const string Db = StandInDatabase.Name;
        /// <summary>
        /// Lazy makes the registration run once, however many test instances are built. Any earlier
        /// "standin" entry is dropped first so Create does not meet an existing name.
        /// </summary>
        private static readonly Lazy<bool> Registered = new Lazy<bool>(() =>
        {
            var group = RegisteredServersStore.LocalFileStore.DatabaseEngineServerGroup;
            group.RegisteredServers.Cast<RegisteredServer>().FirstOrDefault(s => s.Name == "standin")?.Drop();
            new RegisteredServer(group, "standin") { ServerName = StandInDatabase.Server, ConnectionString = StandInDatabase.Builder("master").ToString() }.Create();
            return true;
        });

        private readonly RecordingUiFactory ui = new RecordingUiFactory();
        private readonly CoreController controller;

        public ControllerTests()
        {
            // Reading Value forces the registration before the controller's RegisteredServers can
            // look the server up.
            _ = Registered.Value;
            controller = new CoreController(new SqlEditor(new InlineContext(), new Shell()), new SqlRepositoryFactoryImpl(), new RegisteredServers(), ui);
        }

        private static ScriptFactory Windows => ServiceCache.ScriptFactory;

        /// <summary>
        /// NewQuery appends a window, which becomes the active one. Its Text setter turns CRLF and
        /// CR into LF, which is why texts here use "\n".
        /// </summary>
        private ScriptWindow OpenQuery(string text)
        {
            controller.NewQuery("standin", Db);
            Windows.ActiveWindow.Text = text;
            return Windows.ActiveWindow;
        }

        [Fact]
        public void LauncherCommandsOpenWindows()
        {
            var router = new LauncherCommandRouter(controller);
            // Commands take the form verb:server.database, optionally followed by further
            // dot-separated parts. A plain newquery opens an empty window whose DATABASE option
            // names the database.
            router.OnCommandReceived($"newquery:standin.{Db}");
            Assert.Equal(("", Db), (Windows.ActiveWindow.Text, Windows.ActiveWindow.ConnectionInfo.AdvancedOptions["DATABASE"]));

            router.OnCommandReceived($"editobject:standin.{Db}.Sales.GetOrders");
            Assert.Equal("Sales.GetOrders", Windows.ActiveWindow.Title);
            Assert.Contains(" * Reads orders.\n", Windows.ActiveWindow.Text);
            Assert.EndsWith("GO\nALTER PROCEDURE Sales.GetOrders\nAS\nSELECT 100 AS [Percent_Done]", Windows.ActiveWindow.Text);

            // The verb is matched whatever its case, and a bracketed name containing a space still
            // parses. This name yields a CREATE OR ALTER script instead of the ALTER script above.
            router.OnCommandReceived($"EditObject:standin.{Db}.Sales.[New one]");
            Assert.Contains("\nCREATE OR ALTER PROCEDURE Sales.[New one]\n", Windows.ActiveWindow.Text);

            const string sql = "SELECT N'ütf ~~~ >>>' AS [x]";
            // The SQL travels as UTF-16 bytes in URL-safe Base64: padding is trimmed and '+' and
            // '/' become '-' and '_'. The non-ASCII letter checks that decoding restores the exact
            // text.
            string encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(sql)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            router.OnCommandReceived($"sql:standin.{Db}.{encoded}");
            Assert.Equal(sql, Windows.ActiveWindow.Text);

            var id = Guid.NewGuid();
            StandInDatabase.Run(Db, $"INSERT INTO dbo.tempsql VALUES ('{id}', 'SELECT 7')");
            router.OnCommandReceived($"sqlid:standin.{Db}.{id}");
            Assert.Equal("SELECT 7", Windows.ActiveWindow.Text);
            // The command consumes the queued row, so looking the same id up again returns null.
            Assert.Null(new SqlRepository(StandInDatabase.Builder(Db).ToString()).GetSqlFromId(id));

            // Neither a bare open command nor a sqlid that is not a GUID opens a window or shows a
            // message. Only the unreachable database reports, once, and the message includes the
            // server's own error text.
            int count = Windows.Windows.Count;
            router.OnCommandReceived($"open:standin.{Db}");
            router.OnCommandReceived($"sqlid:standin.{Db}.not-a-guid");
            Assert.Empty(ui.Messages);
            router.OnCommandReceived("newquery:standin.nodb");
            Assert.Equal(count, Windows.Windows.Count);
            var message = Assert.Single(ui.Messages);
            Assert.Contains("Unable to connect to the registered server standin.", message);
            Assert.Contains("Cannot open database \"nodb\" requested by the login.", message);
        }

        [Fact]
        public void EditSelectedObjectOpensItsAlterScript()
        {
            var active = OpenQuery("SELECT 1\nEXEC Sales.GetOrders 1");
            active.SetCaret(2, 10);
            controller.EditSelectedObject();
            var opened = Windows.ActiveWindow;
            Assert.Equal("Sales.GetOrders", opened.Title);
            // The new window reuses the very connection object of the window it came from.
            Assert.Same(active.ConnectionInfo, opened.ConnectionInfo);
            Assert.Contains("\nALTER PROCEDURE Sales.GetOrders\n", opened.Text);

            active = OpenQuery("-- see dbo.ADMIN_Users\nSELECT 1");
            // Offset 7 skips "-- see ", and 15 characters cover exactly "dbo.ADMIN_Users", so a
            // selection inside a comment is taken as the name.
            active.Select(7, 15);
            controller.EditSelectedObject();
            Assert.Equal("dbo.ADMIN_Users", Windows.ActiveWindow.Title);
            Assert.EndsWith("GO\nALTER VIEW dbo.ADMIN_Users AS SELECT 1 AS One", Windows.ActiveWindow.Text);

            // GetSqlModule returns null for Sales.Orders, so there is nothing to script and no
            // window opens.
            OpenQuery("EXEC Sales.Orders").SetCaret(1, 8);
            int count = Windows.Windows.Count;
            controller.EditSelectedObject();
            Assert.Equal(count, Windows.Windows.Count);
        }

        [Fact]
        public void ReplaceTabContentWritesTheAlterScriptIntoTheActiveWindow()
        {
            var active = OpenQuery("SELECT 1\nEXEC Sales.GetOrders");
            active.SetCaret(2, 20);
            int count = Windows.Windows.Count;
            controller.ReplaceTabContent();
            Assert.Equal(count, Windows.Windows.Count);
            // The SET lines repeat the module's own options, ANSI_NULLS on and QUOTED_IDENTIFIER
            // off, and come before the autocomment.
            Assert.StartsWith("SET ANSI_NULLS ON;\nSET QUOTED_IDENTIFIER OFF;\nGO\n/* <AUTOCOMMENT>\n", active.Text);
            Assert.EndsWith("\nALTER PROCEDURE Sales.GetOrders\nAS\nSELECT 100 AS [Percent_Done]", active.Text);
            Assert.Equal(0, active.Caret);
        }

        [Fact]
        public void QuickEditListsTheActiveDatabaseAndOpensTheChoice()
        {
            // The object list comes from the active window's database, so an empty window must be
            // open first.
            OpenQuery("");
            controller.OpenEditObjectTextbox();
            Assert.Contains(ui.Objects, o => o.ObjectId == 101 && o.Identifier.Name == "Sales.GetOrders");

            // EditObject plays the user's pick from the list. Sales.Orders, which has no module,
            // opens nothing.
            ui.EditObject(new Identifier("Sales", "GetOrders"));
            Assert.Equal("Sales.GetOrders", Windows.ActiveWindow.Title);
            Assert.Contains("\nALTER PROCEDURE Sales.GetOrders\n", Windows.ActiveWindow.Text);
            int count = Windows.Windows.Count;
            ui.EditObject(new Identifier("Sales", "Orders"));
            Assert.Equal(count, Windows.Windows.Count);
        }

        /// <summary>
        /// Process.Start cannot open a URL under Mono, but it runs a file whose relative path is the URL:
        /// each expected URL is such a script, in a scratch working folder, that records itself.
        /// </summary>
        [Fact]
        public void BrowseSelectedObjectOpensItsPage()
        {
            string[] urls =
            {
                "https://docs.example?id=20&TableName=dbo.ADMIN_Users",
                "https://docs.example?id=11&SqlModule=dbo.ADMIN_Run",
                "https://app.example/admin/Login.aspx?Link=WlDDuI-oNanaXCWZVgHZkv3qSXI&ObjectType=MenuItem&Id=42",
            };
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            string marker = Path.Combine(folder, "opened");
            foreach (var url in urls)
            {
                // Collapsing "//" to "/" turns "https:" into a directory under the scratch folder
                // and the rest of the URL into the file name.
                string path = Path.Combine(folder, url.Replace("//", "/"));
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                // Because echo writes the script's URL into the marker, the caller can tell which
                // of the three scripts ran.
                File.WriteAllText(path, $"#!/bin/sh\necho '{url}' > '{marker}'\n");
                Process.Start("chmod", $"+x '{path}'").WaitForExit();
            }

            string Browse(string text, int line, int column)
            {
                // Deleting the marker first keeps a previous call's URL from being read as this
                // call's result.
                File.Delete(marker);
                OpenQuery(text).SetCaret(line, column);
                string previous = Environment.CurrentDirectory;
                // Process.Start resolves the relative URL path against the current directory. The
                // finally block restores the directory even if the command throws.
                Environment.CurrentDirectory = folder;
                try
                {
                    controller.BrowseSelectedObject();
                }
                finally
                {
                    Environment.CurrentDirectory = previous;
                }
                // The browse call does not wait for the script, so the marker is polled for at
                // most 30 × 100 ms = 3 seconds. Null means nothing was opened.
                for (int i = 0; i < 30 && !File.Exists(marker); i++)
                    Thread.Sleep(100);
                return File.Exists(marker) ? File.ReadAllText(marker).Trim() : null;
            }

            Assert.Equal(urls[0], Browse("SELECT * FROM dbo.ADMIN_Users", 1, 16));
            // A name given without a schema gets dbo in the link.
            Assert.Equal(urls[1], Browse("EXEC ADMIN_Run", 1, 7));
            Assert.Equal(urls[2], Browse("/* <AUTOCOMMENT>\n * This procedure is called from the following menu items:\n *  Orders (42)\n", 3, 6));
            // Sales.GetOrders produces no link, so Browse returns null only after the full wait.
            Assert.Null(Browse("EXEC Sales.GetOrders", 1, 7));
            try
            {
                foreach (var setting in new[] { "", "ftp://docs.example" })
                {
                    // Both an empty documentation URL and a non-HTTP one suppress the table link.
                    // The finally block puts the original value back for the other tests.
                    StandInDatabase.Run(Db, $"UPDATE dbo.adminappvariable SET value = '{setting}' WHERE name = 'DocumentationWebsiteUrl'");
                    Assert.Null(Browse("SELECT * FROM dbo.ADMIN_Users", 1, 16));
                }
            }
            finally
            {
                StandInDatabase.Run(Db, "UPDATE dbo.adminappvariable SET value = 'https://docs.example' WHERE name = 'DocumentationWebsiteUrl'");
            }
        }

        [Fact]
        public void ChangesAreShownByTheDiffProgram()
        {
            // This folder holds a TortoiseMerge program that writes its diff into the file named
            // by TORTOISEMERGE_OUTPUT.
            string stubs = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../../../stubs/TortoiseMerge"));
            string output = Path.GetTempFileName();
            Environment.SetEnvironmentVariable("TORTOISEMERGE_OUTPUT", output);

            var identifier = new Identifier("Sales", "GetOrders");
            var history = new VersionHistoryRepository(StandInDatabase.Builder(Db).ToString());
            var change = history.GetLatestChanges(identifier, 1).Single();
            var texts = history.GetVersionTexts(identifier, change.From, change.To);
            // Until the folder is on PATH the diff program cannot start, and the Win32Exception
            // from starting the process reaches the caller.
            Assert.Throws<Win32Exception>(() => controller.DiffTool.ShowChange(change, texts[0], texts[1]));

            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            controller.DiffTool.ShowChange(change, texts[0], texts[1]);

            // The output is polled for up to 100 × 100 ms = 10 seconds, until a hunk header "@@"
            // shows the diff was written.
            for (int i = 0; i < 100 && !File.ReadAllText(output).Contains("@@"); i++)
                Thread.Sleep(100);
            string diff = File.ReadAllText(output);
            // The two sides are labelled with the From and To commit times. In the hunk, line1 is
            // removed while line2b and line3 stay as context.
            Assert.Contains("--- " + change.From.ChangeDatetime + "\n+++ " + change.To.ChangeDatetime + "\n", diff);
            Assert.Contains("\n-line1\n line2b\n line3", diff);
        }

        [Fact]
        public void RegisteredDatabasesAndSettingsLiveInTheRegistry()
        {
            var databases = controller.RegisteredDatabases;
            // Add returns the new entry's id, and the entry exposes the connection string's server
            // and database separately.
            var id = databases.Add(StandInDatabase.Builder(Db).ToString());
            var entry = Assert.Single(databases.GetAll(), d => d.Id == id);
            Assert.Equal((StandInDatabase.Server, Db), (entry.Server, entry.DatabaseName));
            databases.MostRecent = id;
            // A fresh RegisteredDatabases reads the same value, so MostRecent is stored rather
            // than held in the instance.
            Assert.Equal(id, new RegisteredDatabases().MostRecent);
            databases.Delete(id);
            Assert.DoesNotContain(databases.GetAll(), d => d.Id == id);

            // Each new Settings reads the stored value, so writing and reading through separate
            // instances checks persistence. The value ends false, as the other tests expect.
            new Settings().ShowCyratiaSpecificObjects = true;
            Assert.True(new Settings().ShowCyratiaSpecificObjects);
            new Settings().ShowCyratiaSpecificObjects = false;
            Assert.False(new Settings().ShowCyratiaSpecificObjects);
        }

        [Fact]
        public void QuickOpenSearchRules()
        {
            var objects = new SqlRepository(StandInDatabase.Builder(Db).ToString()).GetObjects().ToList();
            // The settings start with the specific objects hidden while the view claims they are
            // shown. Binding copies the settings' value into the view.
            var settings = new Settings { ShowCyratiaSpecificObjects = false };
            var view = new FakeQuickOpen { ShowCyratiaObjects = true };
            Identifier? chosen = null;
            new QuickOpenController(objects, settings).BindView(view, id => chosen = id);
            Assert.False(view.ShowCyratiaObjects);

            // Terms are split on whitespace and matched case-insensitively, in order: "sa" then
            // "ord" fits both Sales names, while "ord sa" fits neither.
            Assert.Equal(new[] { "Sales.GetOrders", "Sales.Orders" }, view.Search(" sa  ord "));
            Assert.Empty(view.Search("ord sa"));
            // The bracketed, dotted form matches only Sales.Orders, not Sales.GetOrders.
            Assert.Equal(new[] { "Sales.Orders" }, view.Search("[Sales].[Ord"));
            Assert.Empty(view.Search("split"));
            // The ADMIN objects stay hidden while the setting is off, so "admin" finds nothing.
            Assert.Empty(view.Search("admin"));
            // Whitespace alone gives null, meaning no search at all, unlike the empty list of a
            // search without hits.
            Assert.Null(view.Search("  "));

            view.SearchText = "admin";
            // Toggling shows the hidden objects and stores the choice. In ordinal order
            // ADMINDoWork comes first, because 'D' (0x44) sorts before '_' (0x5F).
            Assert.Equal(new[] { "dbo.ADMINDoWork", "dbo.ADMIN_Run", "dbo.ADMIN_Users" }, view.Toggle().OrderBy(n => n, StringComparer.Ordinal));
            Assert.True(new Settings().ShowCyratiaSpecificObjects);
            // Restores the stored setting for the other tests.
            new Settings().ShowCyratiaSpecificObjects = false;

            // Choosing an object hands its identifier to the callback given to BindView.
            view.Choose(objects.Single(o => o.ObjectId == 101));
            Assert.Equal(new Identifier("Sales", "GetOrders"), chosen);
        }
    }
}
