/*
 * A database object as listed from the catalog: its ids, two-part name and raw type code. Its
 * SqlObjectType and ObjectType are worked out once from the type code in the constructor. The
 * Cyratia flags and Parent are left to be filled in after construction.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Security.Policy;

namespace DalbeTra.Model
{
    public class SqlObject
    {
        public SqlObject(int objectId, int? parentId, string schema, string name, string type)
        {
            Identifier = new Identifier(schema, name);
            ObjectId = objectId;
            ParentId = parentId;
            TypeDescription = type;

            GetTypesFromTypeCode(type, out var sqlType, out var objectType);
            Type = sqlType;
            ObjectType = objectType;
        }

        public int ObjectId { get; }
        /// <summary>
        /// Null when the object has no parent object.
        /// </summary>
        public int? ParentId { get; }
        public Identifier Identifier { get; }
        public string TypeDescription { get; }
        public bool IsCyratiaSpecific { get; set; }
        public bool IsCyratiaPublic { get; set; }

        public SqlObjectType Type { get; }
        public ObjectType ObjectType { get; }

        /// <summary>
        /// Settable only within this assembly. It is not filled from ParentId here.
        /// </summary>
        public SqlObject Parent { get; internal set; }

        /// <summary>
        /// Turns a type code into two enum values. The code is trimmed and upper-cased, so a padded
        /// "p " matches "P". IF and TF both become SqlTableValuedFunction. Extended procedures keep
        /// ObjectType.Unknown, and unrecognised codes give Unknown for both.
        /// </summary>
        public static void GetTypesFromTypeCode(string type, out SqlObjectType sqlType, out ObjectType objectType)
        {
            switch (type.Trim().ToUpperInvariant())
            {
                case "X":
                    sqlType = SqlObjectType.ExtendedProcedure;
                    objectType = ObjectType.Unknown;
                    return;
                case "P":
                    sqlType = SqlObjectType.SqlStoredProcedure;
                    objectType = ObjectType.Procedure;
                    return;
                case "PC":
                    sqlType = SqlObjectType.ClrStoredProcedure;
                    objectType = ObjectType.Procedure;
                    return;
                case "FN":
                    sqlType = SqlObjectType.SqlScalarFunction;
                    objectType = ObjectType.Function;
                    return;
                case "FS":
                    sqlType = SqlObjectType.ClrScalarFunction;
                    objectType = ObjectType.Function;
                    return;
                case "IF":
                case "TF":
                    sqlType = SqlObjectType.SqlTableValuedFunction;
                    objectType = ObjectType.Function;
                    return;
                case "FT":
                    sqlType = SqlObjectType.ClrTableValuedFunction;
                    objectType = ObjectType.Function;
                    return;
                case "V":
                    sqlType = SqlObjectType.View;
                    objectType = ObjectType.View;
                    return;
                case "U":
                    sqlType = SqlObjectType.Table;
                    objectType = ObjectType.Table;
                    return;
                case "TR":
                    sqlType = SqlObjectType.SqlDmlTrigger;
                    objectType = ObjectType.DmlTrigger;
                    return;
                case "TA":
                    sqlType = SqlObjectType.ClrDmlTrigger;
                    objectType = ObjectType.DmlTrigger;
                    return;
                case "AF":
                    sqlType = SqlObjectType.AggregateFunction;
                    objectType = ObjectType.AggregateFunction;
                    return;
                case "TT":
                    sqlType = SqlObjectType.TableType;
                    objectType = ObjectType.TableType;
                    return;
                case "DIAGRAM":
                    sqlType = SqlObjectType.Diagram;
                    objectType = ObjectType.Diagram;
                    return;
                default:
                    sqlType = SqlObjectType.Unknown;
                    objectType = ObjectType.Unknown;
                    return;
            }
        }
    }
}
