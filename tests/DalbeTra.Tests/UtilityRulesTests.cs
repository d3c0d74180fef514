/*
 * Checks helper code: Patcher applying normal-format diffs, SeriesUtil.Merge updating a list in
 * place, a parameterless RelayCommand, SqlUtils.UnescapeLiteral, TreeBuilder grouping names by
 * underscore prefixes, and a connection-string round trip through ConnectionInfoUtilities. Each
 * test uses literal inputs and exact expected results.
 */
using System.Collections.Generic;
using System.Linq;
using DalbeTra.Ssms;
using DalbeTra.Ui.ViewModels;
using DalbeTra.Utilities;
using Microsoft.Data.SqlClient;
using Xunit;

namespace DalbeTra.Tests
{
    public class UtilityRulesTests
    {
        [Fact]
        public void PatcherAppliesNormalDiffs()
        {
            Assert.Equal("a\nB\nc\nd\n", Patcher.Patch("a\r\nb\r\nc", "2c2\n< b\n---\n> B\n3a4\n> d\n"));
            Assert.Equal("b\n", Patcher.Patch("a\nb", "1d0\n< a"));
            // A whitespace-only diff returns the input untouched, "\r\n" included.
            Assert.Equal("a\r\nb", Patcher.Patch("a\r\nb", "  \n"));
            Assert.Null(Patcher.Patch("a", "5c5\n< x\n---\n> y"));
        }

        [Fact]
        public void MergeKeepsMatchingTargetItems()
        {
            var comparer = EqualityComparer<string>.Default;
            // new string makes instances distinct from the source literals, so Assert.Same proves
            // that matching target items are kept, not replaced.
            string a = new string('a', 1), c = new string('c', 1);
            var target = new List<string> { a, "b", c };
            SeriesUtil.Merge(target, new[] { "a", "x", "c" }, comparer);
            Assert.Equal(new[] { "a", "x", "c" }, target);
            Assert.Same(a, target[0]);
            Assert.Same(c, target[2]);

            // Unmatched items before, between and after the matches are removed or added in place.
            target = new List<string> { "a", "b", "c", "d" };
            SeriesUtil.Merge(target, new[] { "b", "d", "e" }, comparer);
            Assert.Equal(new[] { "b", "d", "e" }, target);

            // With nothing in common, the target ends up equal to the source, even when the
            // lengths differ.
            target = new List<string> { "x", "y" };
            SeriesUtil.Merge(target, new[] { "p", "q", "r" }, comparer);
            Assert.Equal(new[] { "p", "q", "r" }, target);

            // Duplicate unmatched items are removed too.
            target = new List<string> { "a", "b", "b", "c" };
            SeriesUtil.Merge(target, new[] { "a", "x", "y", "c" }, comparer);
            Assert.Equal(new[] { "a", "x", "y", "c" }, target);

            target = new List<string> { "a", "b" };
            SeriesUtil.Merge(target, new[] { "a", "c" }, comparer);
            Assert.Equal(new[] { "a", "c" }, target);

            // Two 200,000-item lists with nothing in common must still merge within the test run
            // and end equal to the source.
            var longSource = Enumerable.Range(0, 200000).Select(i => "s" + i).ToArray();
            target = Enumerable.Range(0, 200000).Select(i => "t" + i).ToList();
            SeriesUtil.Merge(target, longSource, comparer);
            Assert.Equal(longSource, target);
        }

        [Fact]
        public void ParameterlessCommandIgnoresItsParameter()
        {
            bool ran = false;
            // The command is built from parameterless delegates. CanExecute is true while ran is
            // false, and Execute ignores the 42.
            var command = new RelayCommand(() => ran = true, () => !ran);
            Assert.True(command.CanExecute(new object()));
            command.Execute(42);
            Assert.True(ran);
        }

        [Fact]
        public void UnescapeLiteralTakesADoubledBackslashAsOne()
        {
            // The outer quotes are stripped, '' becomes ', each \\ becomes \ and \n becomes a
            // newline. Because \\ is read first, "\\new" keeps a backslash before "new".
            Assert.Equal(@"C:\new\tab" + "\n'", SqlUtils.UnescapeLiteral(@"'C:\\new\\tab\n'''"));
        }

        private class Node
        {
            public string Name;
            public Node[] Children;
        }

        /// <summary>
        /// A leaf prints as its name and a group as its name with its children in parentheses.
        /// </summary>
        private static string Show(Node n) => n.Children == null ? n.Name : n.Name + "(" + string.Join(",", n.Children.Select(Show)) + ")";

        [Fact]
        public void TreeBuilderGroupsByUnderscorePrefixes()
        {
            var builder = new TreeBuilder<string, Node>(m => new Node { Name = m }, (name, children) => new Node { Name = name, Children = children.ToArray() });
            foreach (var name in new[] { "usp_Get_Order", "usp_Get_Customer", "tbl", "a", "A_b", "x__y", "z_" })
                builder.Add(name, name);
            // A key that differs only in case is ignored, so "duplicate" never shows up and the
            // first value is kept.
            builder.Add("USP_GET_ORDER", "duplicate");

            // The two usp_Get_ names are grouped under "usp_Get", and "a" and "A_b" are grouped
            // under "a" regardless of case. "tbl", "x__y" and "z_" stay leaves, in the order they
            // were added.
            Assert.Equal("(usp_Get(usp_Get_Order,usp_Get_Customer),tbl,a(a,A_b),x__y,z_)", Show(builder.BuildTree()));
        }

        [Fact]
        public void ConnectionStringSurvivesUiConnectionInfo()
        {
            var sqlLogin = new SqlConnectionStringBuilder { DataSource = "srv,1433", InitialCatalog = "Sales", UserID = "u", Password = "p&<", Encrypt = false };
            // The display name and the colour value are stored unchanged, the colour under
            // CUSTOM_CONNECTION_COLOR.
            var info = ConnectionInfoUtilities.CreateConnectionInfo(sqlLogin, "Shown", "-16776961");
            Assert.Equal("Shown", info.DisplayName);
            Assert.Equal("-16776961", info.AdvancedOptions["CUSTOM_CONNECTION_COLOR"]);
            var back = info.ToConnectionString();
            // A SQL login survives the round trip, including & and < in the password and Encrypt
            // set to false.
            Assert.Equal(("srv,1433", "Sales", "u", "p&<", false, false), (back.DataSource, back.InitialCatalog, back.UserID, back.Password, back.IntegratedSecurity, (bool)back.Encrypt));

            var integrated = new SqlConnectionStringBuilder { DataSource = "srv", InitialCatalog = "db", IntegratedSecurity = true, Encrypt = true, TrustServerCertificate = true };
            // Integrated security, Encrypt and TrustServerCertificate all survive, and a null
            // display name and colour are accepted.
            back = ConnectionInfoUtilities.CreateConnectionInfo(integrated, null, null).ToConnectionString();
            Assert.Equal(("srv", "db", true, true, true), (back.DataSource, back.InitialCatalog, back.IntegratedSecurity, (bool)back.Encrypt, back.TrustServerCertificate));
        }
    }
}
