/*
 * Part of the SQL Server stand-in: what PostgreSQL lacks of the SQL that the add-in sends, and the
 * piece of SQL Server's catalog and built-ins that its queries read. Translate rewrites only TOP
 * (n), CONVERT(DATETIME, x) and LIKE; every other statement reaches PostgreSQL as it is. Catalog
 * creates, in each database served, the sys tables (objects, schemas, sql_modules,
 * assembly_modules, assemblies, the view tables, and server_properties, whose rows a test or run
 * may change) and the functions object_id, SERVERPROPERTY and sql_like. Text that SQL Server's
 * default collation compares ignoring case is citext here.
 */
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal static class Translator
    {
        private static readonly Regex Top = new Regex(@"\bSELECT\s+TOP\s*\(\s*([^)]+?)\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex ConvertDateTime = new Regex(@"\bCONVERT\s*\(\s*DATETIME\s*,\s*([^()]+?)\s*\)", RegexOptions.IgnoreCase);
        private static readonly Regex Like = new Regex(@"([\w.@]+)\s+LIKE\s+([\w.@]+|'(?:[^']|'')*')", RegexOptions.IgnoreCase);

        public static string Translate(string sql)
        {
            sql = ConvertDateTime.Replace(sql, "CAST($1 AS timestamp)");
            sql = Like.Replace(sql, "sys.sql_like($1, $2)");
            Match top = Top.Match(sql);
            if (top.Success)
                sql = Top.Replace(sql, "SELECT", 1).TrimEnd().TrimEnd(';') + " LIMIT " + top.Groups[1].Value;
            return sql;
        }

        public const string Catalog = @"
BEGIN;
SELECT pg_advisory_xact_lock(1433);
CREATE EXTENSION IF NOT EXISTS citext SCHEMA public;
CREATE SCHEMA IF NOT EXISTS dbo;
CREATE SCHEMA IF NOT EXISTS sys;
CREATE TABLE IF NOT EXISTS sys.schemas (schema_id int PRIMARY KEY, name citext NOT NULL);
CREATE TABLE IF NOT EXISTS sys.objects (object_id int PRIMARY KEY, name citext NOT NULL, schema_id int NOT NULL,
    parent_object_id int NOT NULL DEFAULT 0, type citext NOT NULL, is_ms_shipped int NOT NULL DEFAULT 0);
CREATE TABLE IF NOT EXISTS sys.sql_modules (object_id int PRIMARY KEY, definition text,
    uses_ansi_nulls boolean NOT NULL DEFAULT true, uses_quoted_identifier boolean NOT NULL DEFAULT true);
CREATE TABLE IF NOT EXISTS sys.assemblies (assembly_id int PRIMARY KEY, name citext NOT NULL);
CREATE TABLE IF NOT EXISTS sys.assembly_modules (object_id int PRIMARY KEY, assembly_id int NOT NULL,
    assembly_class citext, assembly_method citext);
CREATE OR REPLACE VIEW sys.tables AS SELECT * FROM sys.objects WHERE type = 'U';
CREATE TABLE IF NOT EXISTS sys.server_properties (name citext PRIMARY KEY, value text);
INSERT INTO sys.server_properties VALUES ('ProductVersion', '16.0.1000.6'), ('ProductLevel', 'RTM'), ('ServerName', '{ServerName}')
    ON CONFLICT DO NOTHING;

CREATE OR REPLACE FUNCTION sys.serverproperty(property text) RETURNS text LANGUAGE sql STABLE AS
$$ SELECT value FROM sys.server_properties WHERE name = property::citext $$;

-- One or two parts, bracketed or not; the schema is dbo when not given.
CREATE OR REPLACE FUNCTION sys.object_id(object_name text) RETURNS int LANGUAGE plpgsql STABLE AS $$
DECLARE
    parts text[] := '{}';
    part text[];
    n int;
BEGIN
    FOR part IN SELECT regexp_matches(object_name, '\[((?:[^\]]|\]\])*)\]|([^.\[\]]+)', 'g') LOOP
        parts := parts || replace(coalesce(part[1], part[2]), ']]', ']');
    END LOOP;
    n := coalesce(array_length(parts, 1), 0);
    IF n = 0 THEN RETURN NULL; END IF;
    RETURN (SELECT O.object_id FROM sys.objects O JOIN sys.schemas S ON S.schema_id = O.schema_id
            WHERE lower(O.name) = lower(parts[n]) AND lower(S.name) = lower(CASE WHEN n > 1 THEN parts[n - 1] ELSE 'dbo' END));
END $$;

-- SQL Server's LIKE: % and _ as wildcards, [...] a character class, ignoring case.
CREATE OR REPLACE FUNCTION sys.sql_like(value text, pattern text) RETURNS boolean LANGUAGE plpgsql IMMUTABLE AS $$
DECLARE
    regex text := '^';
    i int := 1;
    c text;
    close int;
BEGIN
    WHILE i <= length(pattern) LOOP
        c := substr(pattern, i, 1);
        IF c = '%' THEN
            regex := regex || '.*';
        ELSIF c = '_' THEN
            regex := regex || '.';
        ELSIF c = '[' AND strpos(substr(pattern, i + 2), ']') > 0 THEN
            close := i + 1 + strpos(substr(pattern, i + 2), ']');
            regex := regex || '[' || replace(replace(substr(pattern, i + 1, close - i - 1), '\', '\\'), '[', '\[') || ']';
            i := close;
        ELSE
            regex := regex || regexp_replace(c, '([^A-Za-z0-9 ])', '\\\1');
        END IF;
        i := i + 1;
    END LOOP;
    RETURN value ~* (regex || '$');
END $$;
COMMIT;
";
    }
}
