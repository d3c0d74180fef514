/*
 * A single commit, with its id, author and time, and a change that pairs an older From commit with
 * a newer To commit.
 */
using System;

namespace DalbeTra.Model
{
    public class VersionCommit
    {
        public int VersionId;
        public DateTime ChangeDatetime;
        public string ChangeUser;
    }

    public class VersionChange
    {
        public VersionCommit From;
        public VersionCommit To;
    }
}
