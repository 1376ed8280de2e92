/*
 * Signals that some items were not updated from a meeting document, carrying their
 * EntityNameDataSet and a message that names each of them.
 */
using System;
using System.Collections.Generic;
using System.Data;
using SelraNia.Common.DataSets;

namespace SelraNia.Common.Meeting.MeetingsPublish
{
    /// <summary>Items of a meeting document that others changed meanwhile, so that the publish left them as they were.</summary>
    [Serializable]
    public class MeetingUpdatedDocsException : Exception
    {
        public MeetingUpdatedDocsException(EntityNameDataSet unusedDocs)
            : base(BuildMessage(unusedDocs))
        {
            UnusedDocs = unusedDocs;
        }

        public EntityNameDataSet UnusedDocs { get; private set; }

        /// <summary>
        /// This is static because it runs inside the base-constructor call. A null data set gives
        /// the message with an empty list, and deleted rows are skipped.
        /// </summary>
        private static string BuildMessage(EntityNameDataSet unusedDocs)
        {
            var names = new List<string>();
            if (unusedDocs != null)
            {
                foreach (DataRow row in unusedDocs.List.Rows)
                {
                    if (row.RowState == DataRowState.Deleted)
                    {
                        continue;
                    }

                    string name = row.IsNull("Name") ? null : row["Name"].ToString();
                    // An item without a name is shown by its ID, for example "#42".
                    names.Add(string.IsNullOrEmpty(name) ? "#" + row["EntityID"] : name);
                }
            }

            return "These items were changed by other users in the meantime and were not updated from the document: "
                + string.Join(", ", names.ToArray());
        }
    }
}
