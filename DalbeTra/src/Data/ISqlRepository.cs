/*
 * Database access used by the add-in. It reads modules, autocomments, objects, SQL text by Guid,
 * settings and supported metadata types. It can search definitions, and reports whether the server
 * is reachable and supports CREATE OR ALTER.
 */
using System;
using System.Collections.Generic;
using DalbeTra.Model;

namespace DalbeTra.Data
{
    public interface ISqlRepository
    {
        bool VerifyAvailable();
        Data.Module GetSqlModule(Identifier identifier);
        AutoComment GetAutoComment(Identifier identifier);
        bool GetSupportsCreateOrAlter();
        IEnumerable<SqlObject> GetObjects();
        SqlObject GetObject(Identifier identifier);
        string GetSqlFromId(Guid id);
        ISet<int> SearchObjectDefinitions(string searchText);
        string GetSystemSetting(string settingName);

        IEnumerable<string> GetSupportedMetaObjects();
    }
}
