/*
 * SqlObjectType tells SQL implementations from CLR ones, and ObjectType groups them into broad
 * kinds. SqlObject.GetTypesFromTypeCode fills both, though it never yields DdlTrigger.
 */
namespace DalbeTra.Model
{
    public enum SqlObjectType
    {
        Unknown,
        Table,
        View,
        SqlStoredProcedure,
        ClrStoredProcedure,
        ExtendedProcedure,
        SqlTableValuedFunction,
        ClrTableValuedFunction,
        SqlScalarFunction,
        ClrScalarFunction,
        SqlDmlTrigger,
        ClrDmlTrigger,
        DdlTrigger,
        AggregateFunction,
        TableType,
        Diagram,
    }

    public enum ObjectType
    {
        Unknown,
        Table,
        View,
        Procedure,
        Function,
        DmlTrigger,
        DdlTrigger,
        AggregateFunction,
        TableType,
        Diagram,
    }
}
