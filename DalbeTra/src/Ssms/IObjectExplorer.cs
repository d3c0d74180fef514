/*
 * Selects the node of a given object and reports whether that succeeded.
 */
using DalbeTra.Model;

namespace DalbeTra.Ssms
{
    public interface IObjectExplorer
    {
        bool SelectNode(SqlObject sqlObject);
    }

}
