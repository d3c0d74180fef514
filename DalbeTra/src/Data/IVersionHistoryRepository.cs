/*
 * Reads an object's recent changes and rebuilds the full texts of chosen commits, one text per
 * requested commit.
 */
using System.Collections.Generic;
using DalbeTra.Model;

namespace DalbeTra.Data
{
    public interface IVersionHistoryRepository
    {
        IReadOnlyList<VersionChange> GetLatestChanges(Identifier identifier, int count);
        string[] GetVersionTexts(Identifier identifier, params VersionCommit[] versions);
    }
}
