/*
 * Reads an object's change history from dbo.ADMINVersionHistory. Every call opens and disposes its
 * own connection, so the connection string is the only shared state. GetLatestChanges turns the
 * newest commits into pairs of neighbouring commits. GetVersionTexts rebuilds full texts for
 * chosen commits by replaying stored diffs forward from the oldest row with Patcher. The commits
 * it receives are usually ones returned by GetLatestChanges.
 */
using Microsoft.Data.SqlClient;
using DalbeTra.Model;
using DalbeTra.Utilities;
using System;
using System.Collections.Generic;
using System.Text;

namespace DalbeTra.Data
{
    public class VersionHistoryRepository : IVersionHistoryRepository
    {
        public VersionHistoryRepository(string connectionString)
        {
            ConnectionString = connectionString;
        }

        public string ConnectionString { get; }

        public IReadOnlyList<VersionChange> GetLatestChanges(Identifier identifier, int count)
        {
            IReadOnlyList<VersionChange> GetFromReader(SqlDataReader reader)
            {
                var rawResult = new List<VersionCommit>();
                while (reader.Read())
                {
                    var commit = new VersionCommit()
                    {
                        VersionId = reader.GetInt32(0),
                        ChangeUser = reader.GetString(1),
                        ChangeDatetime = reader.GetDateTime(2),
                    };

                    rawResult.Add(commit);
                }

                var result = new List<VersionChange>();
                // Rows arrive newest first, so each pair takes the older row as From and the newer
                // as To. Example: ids 9, 7, 4 give (7→9) and (4→7). With zero or one row the list
                // is empty.
                for(int i = 1; i < rawResult.Count; i++)
                {
                    var versionChange = new VersionChange() {
                        From = rawResult[i],
                        To = rawResult[i - 1]
                    };

                    result.Add(versionChange);
                }

                return result;
            }

            using (SqlConnection cnn = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = cnn.CreateCommand())
            {
                cmd.CommandText = $@"
SELECT TOP (@TopN)
	VersionHistoryId,
	ChangeUser,
	CONVERT(DATETIME, ChangeDateTime)
FROM
	dbo.ADMINVersionHistory
WHERE
	SchemaName = @SchemaName AND
	ObjectName = @ObjectName
ORDER BY
	ChangeDateTime DESC
";

                cmd.Parameters.AddWithValue("@SchemaName", identifier.SchemaName);
                cmd.Parameters.AddWithValue("@ObjectName", identifier.ObjectName);
                // Producing count changes needs count + 1 commits, because each change pairs two
                // neighbouring rows.
                cmd.Parameters.AddWithValue("@TopN", count + 1);

                cnn.Open();
                using (SqlDataReader reader = cmd.ExecuteReader())
                    return GetFromReader(reader);
            }
        }

        public string[] GetVersionTexts(Identifier identifier, params VersionCommit[] versions)
        {
            var result = new string[versions.Length];
            int readCount = 0;

            using (SqlConnection cnn = new SqlConnection(ConnectionString))
            using (SqlCommand cmd = cnn.CreateCommand())
            {
                cmd.CommandText = $@"
SELECT
	VersionHistoryId,
	Diff,
	FullVersion
FROM
	dbo.ADMINVersionHistory
WHERE
	SchemaName = @SchemaName AND
	ObjectName = @ObjectName
ORDER BY
	ChangeDateTime ASC
";

                cmd.Parameters.AddWithValue("@SchemaName", identifier.SchemaName);
                cmd.Parameters.AddWithValue("@ObjectName", identifier.ObjectName);

                cnn.Open();
                using (SqlDataReader reader = cmd.ExecuteReader())
                {
                    // Running text of the object, brought up to date row by row in ascending time
                    // order.
                    string currentVersion = null;

                    while (reader.Read())
                    {
                        var fullVersion = reader.GetValue(2) as string;
                        // A row that stores a full version replaces the running text. Otherwise
                        // the row's diff is applied to the previous text. Rows with no diff, or
                        // diffs that come before any full version, are skipped and their ids are
                        // never matched.
                        if (fullVersion != null)
                            currentVersion = fullVersion;
                        else
                        {
                            var diff = reader.GetValue(1) as string;
                            if (diff == null || currentVersion == null)
                                continue;

                            currentVersion = Patcher.Patch(currentVersion, diff);
                        }

                        var id = reader.GetInt32(0);

                        // Every slot whose commit has this id is filled, so a commit requested
                        // twice fills both slots and counts twice. The method returns as soon as
                        // every slot holds a text.
                        for(int i = 0; i < versions.Length; i++)
                            if(versions[i].VersionId == id)
                            {
                                result[i] = currentVersion?.Trim();
                                if (++readCount == result.Length)
                                    return result;
                            } 
                    }
                }
            }

            // Reached when the rows run out before every requested id has been matched. This
            // includes an empty versions array, because readCount is only checked after a match.
            throw new Exception("Unable to load the requested versions.");
        }
    }
}
