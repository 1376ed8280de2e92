/*
 * Adds or replaces one attachment row in a meeting data set's Attachments table, choosing the
 * attachment kind by whether file bytes are given. It scans the existing rows once to find a row
 * of the same kind to reuse and the lowest AttachID present. It then fills the row through Set,
 * which writes only the columns the table has.
 */
using System;
using System.Data;
using SelraNia.Common.ClientDataSets;
using SelraNia.Common.Types;

namespace SelraNia.Common.Meeting.MeetingsPublish
{
    public static class MeetingHelper
    {
        /// <summary>
        /// Puts the meeting's published document into the meeting item's attachments: the file itself
        /// (<paramref name="data"/> with its file name), or, when <paramref name="data"/> is null, a link to it.
        /// The attachment of that kind the meeting already has is replaced; otherwise a new attachment is added.
        /// </summary>
        public static void SetMeetingAttachment(long accountID, long delegateID, byte[] data, CDocDataSet meeting, string nameOrLink)
        {
            if (meeting == null)
            {
                throw new ArgumentNullException("meeting");
            }

            if (string.IsNullOrEmpty(nameOrLink))
            {
                throw new ArgumentException("The attachment needs a file name or a link.", "nameOrLink");
            }

            DataTable attachments = meeting.Attachments;
            int type = (int)(data == null ? AttachmentTypeEnum.Link : AttachmentTypeEnum.Meeting);
            DataRow row = null;
            long lowestID = 0;

            foreach (DataRow existing in attachments.Rows)
            {
                if (existing.RowState == DataRowState.Deleted)
                {
                    continue;
                }

                if (!existing.IsNull("AttachID"))
                {
                    // lowestID starts at 0, so the new ID is always negative. With IDs 12, -1 and
                    // -3 it becomes -4; with only positive IDs it becomes -1.
                    lowestID = Math.Min(lowestID, Convert.ToInt64(existing["AttachID"]));
                }

                // Only the first live row of the same type is reused; further rows of that type
                // are left alone.
                if (row == null && !existing.IsNull("AttachType") && Convert.ToInt32(existing["AttachType"]) == type)
                {
                    row = existing;
                }
            }

            bool isNew = row == null;
            if (isNew)
            {
                row = attachments.NewRow();
                row["AttachID"] = lowestID - 1;
                row["AttachType"] = type;
            }

            Set(row, "Name", nameOrLink);
            Set(row, "DisplayText", nameOrLink);
            // For a link, the null data is written as DBNull, clearing any bytes a reused row
            // held.
            Set(row, "BinaryData", data);
            Set(row, "AttachedOn", DateTime.Now);
            Set(row, "AttachedBy", accountID);
            Set(row, "AttachedByDelegate", delegateID);
            Set(row, "CanDelete", true);
            Set(row, "CanEdit", true);

            if (isNew)
            {
                // A new row is added to the table only after it is filled; a reused row is changed
                // in place.
                attachments.Rows.Add(row);
            }
        }

        private static void Set(DataRow row, string column, object value)
        {
            if (row.Table.Columns.Contains(column))
            {
                row[column] = value ?? DBNull.Value;
            }
        }
    }
}
