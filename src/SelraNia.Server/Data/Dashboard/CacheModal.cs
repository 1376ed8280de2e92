/*
 * Plain record of one item's fields, with the start and due dates nullable and the field values,
 * attachments and the whole record kept as strings.
 */
using System;

namespace SelraNia.Server.Data.Dashboard
{
    internal class CachedItem
    {
        public long Id { get; set; }
        public string Subject { get; set; }
        public string Template { get; set; }
        public string Description { get; set; }
        public string From { get; set; }
        public string To { get; set; }
        public string CC { get; set; }
        public DateTime? StartDate { get; set; }
        public DateTime? DueDate { get; set; }
        public string FieldValues { get; set; }
        public string Attachments { get; set; }
        public string Folder { get; set; }
        public string JSON { get; set; }
    }
}
