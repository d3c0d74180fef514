/*
 * Checks the model's parsing and scripting rules without a database. The covered areas are
 * Identifier parsing, quoting, caret lookup, creation and equality; the ALTER scripts and
 * auto-comment block of SqlModule and ClrModule; reading a meta object out of an auto-comment
 * header; object-name classification; type-code mapping; and which object types count as relevant.
 * Each test calls the members directly and compares exact strings or tuples, so any change in
 * spacing, case or line breaks in those members fails here. Some expected texts use
 * Environment.NewLine and others a literal "\n" or "\r\n", which shows which breaks the code
 * writes itself and which it copies from the definition.
 */
using System;
using System.Linq;
using DalbeTra.Data;
using DalbeTra.Model;
using Xunit;

namespace DalbeTra.Tests
{
    public class IdentifierTests
    {
        [Fact]
        public void ParsesBracketedPartsAndRejectsLeftoverText()
        {
            // Surrounding spaces are dropped and a doubled ]] inside brackets reads as one ]. A
            // slot the text does not fill is padded with null, so two parts asked as three give
            // "a]b", "c", null.
            Assert.Equal(new[] { "a]b", "c", null }, Identifier.Parse(" [a]]b].c ", 3));
            Assert.Equal(new[] { "srv", "db" }, Identifier.Parse("srv.db", 2));
            // More dotted parts than the count, text after a closing bracket, and an unclosed
            // bracket all fail. ThrowsAny lets any exception type pass.
            Assert.ThrowsAny<Exception>(() => Identifier.Parse("a.b.c", 2));
            Assert.ThrowsAny<Exception>(() => Identifier.Parse("[a]x.b", 2));
            Assert.ThrowsAny<Exception>(() => Identifier.Parse("[ab", 1));
        }

        [Fact]
        public void QuotesOnlyNamesThatNeedIt()
        {
            // "Orders" comes back bare while "Table1" is bracketed, and an embedded ] is doubled
            // inside the brackets.
            Assert.Equal("Orders", Identifier.QuoteName("Orders"));
            Assert.Equal("[Table1]", Identifier.QuoteName("Table1"));
            Assert.Equal("[a]]b]", Identifier.QuoteName("a]b"));
            // QuotedName quotes each part on its own and writes a null schema as dbo.
            Assert.Equal("[my schema].Orders", new Identifier("my schema", "Orders").QuotedName);
            Assert.Equal("dbo.Orders", new Identifier(null, "Orders").QuotedName);
        }

        [Fact]
        public void FindsTheNameUnderTheCaret()
        {
            // In "EXEC dbo.Foo 1", caret 7 falls inside "dbo", yet the whole dotted name comes
            // back, so the lookup spreads across the dot in both directions.
            Assert.True(Identifier.TryExtractFromString("EXEC dbo.Foo 1", 7, out var id));
            Assert.Equal("dbo.Foo", id.Name);
            // Caret 20 sits on the dot between the bracketed parts; the brackets are stripped and
            // the inner spaces are kept.
            Assert.True(Identifier.TryExtractFromString("SELECT * FROM [my s].[t 1]", 20, out id));
            Assert.Equal(("my s", "t 1"), (id.SchemaName, id.ObjectName));
            // Caret 8 equals the string length, so a caret just past the last character still
            // finds the name before it.
            Assert.True(Identifier.TryExtractFromString("EXEC Foo", 8, out id));
            Assert.Equal("Foo", id.ObjectName);
            // Caret 13 is at the numeric argument 1, which is not taken as a name.
            Assert.False(Identifier.TryExtractFromString("EXEC dbo.Foo 1", 13, out _));
        }

        [Fact]
        public void CreatesFromOneToFourParts()
        {
            // With one part, the schema defaults to dbo and HasExplicitSchema stays false. Extra
            // leading parts go out through db and then server, so "d.s.o" gives database d and
            // "[v].d.s.o" gives server v with its brackets removed.
            var one = Identifier.Create("o", out var db, out var server);
            Assert.Equal(("dbo", "o", null, null), (one.SchemaName, one.ObjectName, db, server));
            Assert.False(one.HasExplicitSchema);
            var two = Identifier.Create("s.o", out db, out server);
            Assert.Equal(("s", "o", null, null), (two.SchemaName, two.ObjectName, db, server));
            var three = Identifier.Create("d.s.o", out db, out server);
            Assert.Equal(("s", "o", "d", null), (three.SchemaName, three.ObjectName, db, server));
            var four = Identifier.Create("[v].d.s.o", out db, out server);
            Assert.Equal(("s", "o", "d", "v"), (four.SchemaName, four.ObjectName, db, server));
        }

        [Fact]
        public void ComparesIgnoringCaseWithDboByDefault()
        {
            // Equality ignores case and treats a null schema as dbo. The hash codes agree as well,
            // as they must for such identifiers to work as dictionary keys.
            Assert.Equal(new Identifier(null, "Orders"), new Identifier("DBO", "orders"));
            Assert.Equal(new Identifier(null, "Orders").GetHashCode(), new Identifier("DBO", "orders").GetHashCode());
            // Schema and object name each take part in equality.
            Assert.NotEqual(new Identifier("s", "Orders"), new Identifier("dbo", "Orders"));
            Assert.NotEqual(new Identifier("s", "Orders"), new Identifier("s", "Order"));
        }
    }

    public class ModuleScriptTests
    {
        private static readonly string NL = Environment.NewLine;

        /// <summary>
        /// Every module is s.p with ANSI_NULLS on and QUOTED_IDENTIFIER off, which is why each
        /// expected script opens with those two SET lines and GO.
        /// </summary>
        private static SqlModule Module(string definition) =>
            new SqlModule(new Identifier("s", "p")) { Definition = definition, UsesAnsiNull = true, UsesQuotedIdentifiers = false };

        [Fact]
        public void AlterScriptKeepsSettingsAndTextBeforeCreate()
        {
            // Only the CREATE that is real code becomes ALTER; the ones inside a -- comment and a
            // string literal stay. The SET lines end with NewLine, while the definition's own "\n"
            // is copied as written.
            var script = Module("-- CREATE in a comment\nCREATE PROCEDURE s.p AS SELECT 'CREATE'").ScriptAsAlter();
            Assert.Equal($"SET ANSI_NULLS ON;{NL}SET QUOTED_IDENTIFIER OFF;{NL}GO{NL}-- CREATE in a comment\nALTER PROCEDURE s.p AS SELECT 'CREATE'", script);
            // A block comment and quoted text are skipped the same way. A lowercase "create"
            // becomes upper-case ALTER, while the rest of the statement keeps its case.
            Assert.EndsWith("ALTER view v AS SELECT 1", Module("/* create */ 'create' create view v AS SELECT 1").ScriptAsAlter());
        }

        [Fact]
        public void AutoCommentBlockReplacesALegacyOne()
        {
            // The definition starts with an older AUTOCOMMENT block, which the script must drop in
            // favour of the new one.
            var module = Module("/* <AUTOCOMMENT>\n * old text\n */\nCREATE PROCEDURE s.p AS SELECT 1");
            var comment = new AutoComment { Comment = "A\n x\nB", InsertDatetime = new DateTime(2020, 1, 2, 3, 4, 5) };
            comment.VersionHistory.Add(Tuple.Create("alice", new DateTimeOffset(2021, 5, 6, 7, 8, 9, TimeSpan.FromHours(2))));

            // Splitting on NewLine shows that the block is written line by line with NewLine, even
            // though the comment text uses "\n".
            var lines = module.ScriptAsAlter(comment).Split(new[] { NL }, StringSplitOptions.None);

            Assert.Equal(new[]
            {
                "SET ANSI_NULLS ON;", "SET QUOTED_IDENTIFIER OFF;", "GO", "/* <AUTOCOMMENT>", " *",
                " * THESE COMMENTS WERE AUTOMATICALLY GENERATED ON 2020-01-02 03:04:05",
                " * ALL MODIFICATIONS WITHIN THE AUTOCOMMENT TAG WILL BE LOST UPON REGENERATION", " *",
                " * A", " *  x", " * ", " * B", " * Latest changes:", " *  2021-05-06 07:08:09 +02:00 alice",
                " * ", " * </AUTOCOMMENT>", " */", "GO", "ALTER PROCEDURE s.p AS SELECT 1",
            }, lines);
        }

        [Fact]
        public void EncryptedModuleAndStubs()
        {
            // A null Definition yields a one-line note that the module is encrypted, not a script.
            Assert.Equal("-- s.p is encrypted.", Module(null).ScriptAsAlter());
            // With true, the statement is CREATE OR ALTER and a schema containing a space is
            // bracketed. The "\r" are removed so the check does not depend on line breaks.
            Assert.Contains($"\nCREATE OR ALTER PROCEDURE [my s].p\n", SqlModule.GetCreateStatement(new Identifier("my s", "p"), true).Replace("\r", ""));
            var plain = SqlModule.GetCreateStatement(new Identifier(null, "p"), false);
            // With false, a leading comment announces a stub, followed by a plain CREATE with the
            // dbo default.
            Assert.StartsWith("-- Object dbo.p does not exist in database, generating stub.", plain);
            Assert.Contains("\nCREATE PROCEDURE dbo.p\n", plain.Replace("\r", ""));
        }

        [Fact]
        public void ClrModuleNamesItsAssembly()
        {
            var module = new ClrModule(new Identifier(null, "F")) { AssemblyName = "Asm", ClassName = "Cls", MethodName = "M" };
            // A CLR module scripts only as comments naming assembly, class and method, joined with
            // a literal "\r\n".
            Assert.Equal("-- dbo.F is defined in\r\n-- assembly: Asm\r\n-- class:    Cls\r\n-- method:   M", module.ScriptAsAlter());
        }
    }

    public class ClassificationTests
    {
        [Fact]
        public void MetaObjectIsReadFromAnOpenAutoComment()
        {
            // The header is an auto-comment block with no closing tag that lists menu items, each
            // with an id in parentheses.
            const string header = "/* <AUTOCOMMENT>\r\n * This procedure is called from the following menu items:\r\n *  Orders (042)\r\n *  Guide ({0B4A5C67-1D2E-4F30-8A9B-0C1D2E3F4A5B})\r\n";
            // With the caret on the "Orders" line, the number in parentheses becomes a MenuItem id
            // and the leading zero is dropped, so 042 gives "42".
            Assert.True(CyratiaMetaObject.TryExtractFromAutoCommentString(header, header.IndexOf("Orders"), out var meta));
            Assert.Equal(("MenuItem", "42"), (meta.Type, meta.Id));
            // An id in braces comes back lowercased and without braces.
            Assert.True(CyratiaMetaObject.TryExtractFromAutoCommentString(header, header.IndexOf("Guide"), out meta));
            Assert.Equal("0b4a5c67-1d2e-4f30-8a9b-0c1d2e3f4a5b", meta.Id);
            // These must fail: a closed block, a missing "menu items" heading, an id that is
            // neither a number nor a braced GUID, and a caret on the header's first line.
            Assert.False(CyratiaMetaObject.TryExtractFromAutoCommentString(header + " * </AUTOCOMMENT>", header.IndexOf("Orders"), out _));
            Assert.False(CyratiaMetaObject.TryExtractFromAutoCommentString(header.Replace("menu items", "things"), header.IndexOf("Orders"), out _));
            Assert.False(CyratiaMetaObject.TryExtractFromAutoCommentString(header.Replace("(042)", "(x)"), header.IndexOf("Orders"), out _));
            Assert.False(CyratiaMetaObject.TryExtractFromAutoCommentString(header, header.IndexOf("AUTOCOMMENT"), out _));
        }

        [Theory]
        [InlineData("CyratiaWeb", "x", true, true)]
        [InlineData("dbo", "ADMIN_Users", true, true)]
        [InlineData("dbo", "ADMINDEV_Tool", true, true)]
        [InlineData("dbo", "ADMINUsers", true, false)]
        [InlineData("dbo", "PUBLISHData", true, false)]
        [InlineData("SaDevTools", "x", true, false)]
        [InlineData("Sales", "ADMIN_X", false, false)]
        [InlineData("dbo", "admin_x", false, false)]
        public void CyratiaObjectRules(string schema, string name, bool isCyratia, bool isPublic)
        {
            // The rows show: any name in the CyratiaWeb schema counts and is public; ADMIN_ and
            // ADMINDEV_ under dbo count and are public; ADMINUsers, PUBLISHData and the SaDevTools
            // schema count but are not public; ADMIN_ under another schema and lowercase admin_ do
            // not count.
            Assert.Equal(isCyratia, SqlRepository.IsCyratiaObject(schema, name, out var pub));
            Assert.Equal(isPublic, pub);
        }

        [Fact]
        public void TypeCodesMapToBothEnums()
        {
            (SqlObjectType, ObjectType) Map(string code)
            {
                // Codes match regardless of case and a trailing space, so "p " is a procedure and
                // "tf" a table-valued function. IF and TF map to the same pair, X has no
                // ObjectType, and SQ is unknown in both enums.
                SqlObject.GetTypesFromTypeCode(code, out var sqlType, out var objectType);
                return (sqlType, objectType);
            }

            Assert.Equal((SqlObjectType.SqlStoredProcedure, ObjectType.Procedure), Map("p "));
            Assert.Equal((SqlObjectType.SqlTableValuedFunction, ObjectType.Function), Map("IF"));
            Assert.Equal((SqlObjectType.SqlTableValuedFunction, ObjectType.Function), Map("tf"));
            Assert.Equal((SqlObjectType.ExtendedProcedure, ObjectType.Unknown), Map("X"));
            Assert.Equal((SqlObjectType.SqlDmlTrigger, ObjectType.DmlTrigger), Map("TR"));
            Assert.Equal((SqlObjectType.Unknown, ObjectType.Unknown), Map("SQ"));
        }

        [Fact]
        public void RelevantObjectTypesLeaveOutExtendedProceduresAndTableTypes()
        {
            // Enum.GetValues returns values sorted by their numbers, so the expected array is in
            // the enum's declared order with the left-out types simply missing.
            var relevant = Enum.GetValues(typeof(SqlObjectType)).Cast<SqlObjectType>().Where(DatabaseObjectsDataSource.IsRelevantObjectType);
            Assert.Equal(new[]
            {
                SqlObjectType.Table, SqlObjectType.View, SqlObjectType.SqlStoredProcedure, SqlObjectType.ClrStoredProcedure,
                SqlObjectType.SqlTableValuedFunction, SqlObjectType.ClrTableValuedFunction, SqlObjectType.SqlScalarFunction,
                SqlObjectType.ClrScalarFunction, SqlObjectType.SqlDmlTrigger, SqlObjectType.ClrDmlTrigger, SqlObjectType.DdlTrigger,
                SqlObjectType.AggregateFunction,
            }, relevant.ToArray());
        }
    }
}
