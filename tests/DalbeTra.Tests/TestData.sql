-- Test data, loaded through the SQL Server stand-in into a fresh database; PostgreSQL's dialect.
-- Catalog rows stand for the objects a real server would have.
CREATE SCHEMA sales;
CREATE SCHEMA sadevtools;
INSERT INTO sys.schemas VALUES (1, 'dbo'), (5, 'SaDevTools'), (7, 'Sales');
INSERT INTO sys.objects (object_id, name, schema_id, parent_object_id, type, is_ms_shipped) VALUES
    (100, 'Orders', 7, 0, 'U', 0), (101, 'GetOrders', 7, 0, 'P', 0), (102, 'OrdersAudit', 7, 100, 'TR', 0),
    (103, 'ADMIN_Users', 1, 0, 'V', 0), (104, 'ADMINDoWork', 1, 0, 'P', 0), (105, 'ClrSplit', 1, 0, 'FT', 0),
    (106, 'SqlModuleUses', 5, 0, 'U', 0), (107, 'Secret', 7, 0, 'P', 0), (108, 'spt_values', 1, 0, 'U', 1),
    (109, 'OrderType', 7, 0, 'TT', 0), (110, 'xp_cmd', 1, 0, 'X', 0), (111, 'ADMIN_Run', 1, 0, 'P', 0);
INSERT INTO sys.sql_modules VALUES
    (101, E'CREATE PROCEDURE Sales.GetOrders\nAS\nSELECT 100 AS [Percent_Done]', true, false),
    (102, 'CREATE TRIGGER Sales.OrdersAudit ON Sales.Orders AFTER INSERT AS SELECT 2', true, true),
    (103, 'CREATE VIEW dbo.ADMIN_Users AS SELECT 1 AS One', true, true),
    (104, 'CREATE PROCEDURE dbo.ADMINDoWork AS SELECT ''50%'' AS Ratio', true, true),
    (107, NULL, true, true);
INSERT INTO sys.assemblies VALUES (1, 'SqlUtils');
INSERT INTO sys.assembly_modules VALUES (105, 1, 'Utils.Strings', 'Split');

CREATE TABLE sadevtools.sqlmoduleuses (objectname citext, schemaname citext, commenttext text, insertdatetime timestamp);
INSERT INTO sadevtools.sqlmoduleuses VALUES ('GetOrders', 'Sales', E'Reads orders.\nThis procedure is called from the following menu items:\n Orders (42)', '2024-03-01 10:20:30');

CREATE TABLE dbo.adminversionhistory (versionhistoryid int, schemaname citext, objectname citext, changeuser text,
    changedatetime timestamptz, diff text, fullversion text);
INSERT INTO dbo.adminversionhistory VALUES
    (1, 'Sales', 'GetOrders', 'ann', '2024-01-01 08:00:00+00', NULL, E'line1\nline2'),
    (2, 'Sales', 'GetOrders', 'bob', '2024-01-02 08:00:00+00', E'2c2\n< line2\n---\n> line2b', NULL),
    (3, 'Sales', 'GetOrders', 'cid', '2024-01-03 08:00:00+00', E'2a3\n> line3', NULL),
    (4, 'Sales', 'GetOrders', 'dan', '2024-01-04 08:00:00+00', E'1d0\n< line1', NULL);

CREATE TABLE dbo.adminappvariable (name citext, value text);
INSERT INTO dbo.adminappvariable VALUES ('ApplicationUrl', 'https://app.example/'), ('DocumentationWebsiteUrl', 'https://docs.example');
CREATE TABLE dbo.adminlink (linkalias text, menuitemidfrom int);
INSERT INTO dbo.adminlink VALUES ('MenuItem', 93965), ('Guide', 93965), ('MenuItem', 93965), ('Job', 1);

CREATE TABLE dbo.tempsql (sqlid uuid PRIMARY KEY, sqltext text);
CREATE FUNCTION dbo.ADMININTERNAL_SqlEditor_DequeueTempSql(sqlid uuid) RETURNS text LANGUAGE sql
    AS $$ DELETE FROM dbo.tempsql T WHERE T.sqlid = $1 RETURNING T.sqltext $$;
