/*
 * Shows a version change given the texts of its From and To commits.
 */
using DalbeTra.Model;

namespace DalbeTra.ExternalTools
{
    public interface IDiffTool
    {
        void ShowChange(VersionChange change, string from, string to);
    }
}
