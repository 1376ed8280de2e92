using System;
using System.Collections.Generic;

namespace SelraNia.Common.ReportService
{
    public static class ReportHelper
    {
        /// <summary>The report fields that show an item's updates (activities) rather than the item.</summary>
        public static readonly List<long> ActivityFieldIDs = new List<long> { (long)ReportFieldID.Response };

        /// <summary>The report field of a field ID: a system field (ReportFieldID) or, with <paramref name="isCustomField"/>, a custom field.</summary>
        public static ReportField GetField(long fieldID, bool isCustomField, bool isLink)
        {
            string name;
            if (!isCustomField && Enum.IsDefined(typeof(ReportFieldID), (int)fieldID))
            {
                name = ((ReportFieldID)(int)fieldID).ToString();
            }
            else if (isCustomField)
            {
                name = "F" + fieldID;
            }
            else
            {
                throw new ArgumentOutOfRangeException("fieldID", fieldID, "Not a report system field.");
            }

            return new ReportField
            {
                ID = fieldID,
                Name = name,
                IsCustomField = isCustomField,
                IsLink = isLink
            };
        }

        /// <summary>Whether <paramref name="fieldID"/> is a system field of the report.</summary>
        public static bool IsSystemField(long fieldID)
        {
            return fieldID >= 0 && fieldID <= int.MaxValue && Enum.IsDefined(typeof(ReportFieldID), (int)fieldID);
        }
    }
}
