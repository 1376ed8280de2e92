/*
 * Turns an HTML fragment into plain text by loading it into an Aspose.Words document and saving
 * that document as text. Percent signs are swapped for a placeholder token before the load and
 * swapped back after the save, using one static map that the type initializer fills. HtmlStripTags
 * drives the conversion, and the two private helpers apply the map in each direction.
 */
using System;
using System.Collections.Generic;
using System.Web;
using Aspose.Words;
using System.IO;
using System.Text;

namespace SelraNia.Server.Data.Dashboard
{
    public static class HtmlHelperAspose
    {
        /// <summary>
        /// Maps each special character to its placeholder token; it is read by both helpers, so a
        /// new pair is applied in both directions.
        /// </summary>
        static Dictionary<string, string> SpecialCharsToBookmarksDic;

        static HtmlHelperAspose()
        {
            FilesModal modal = FilesModal.Modal;

            SpecialCharsToBookmarksDic = new Dictionary<string, string>();
            SpecialCharsToBookmarksDic.Add("%", "AB_Percentage");
        }

        public static string HtmlStripTags(string html)
        {
            if (html == null)
            {
                return html;
            }

            // For example, "50%" enters the conversion as "50AB_Percentage" and comes out as
            // "50%"; any literal "AB_Percentage" already in the input also comes back as "%".
            html = ReplaceSpecialCharsToBookmarks(html);
  
            byte[] buffer = System.Text.Encoding.UTF8.GetBytes(html);
            MemoryStream stream = new MemoryStream(buffer);

            Document doc = new Document(stream, new LoadOptions { LoadFormat = Aspose.Words.LoadFormat.Html, Encoding = Encoding.UTF8 });
            // The document is fully built from the buffer, so the input stream is no longer
            // needed.
            stream.Close();

            MemoryStream newstream = new MemoryStream();

            doc.Save(newstream, Aspose.Words.SaveFormat.Text);
            // Save leaves the position at the end of the stream; without the rewind the reader
            // would return an empty string.
            newstream.Position = 0;

            StreamReader textreader = new StreamReader(newstream);
            string text = textreader.ReadToEnd();

            newstream.Close();
            textreader.Close();

            text = ReplaceBookmarksToSpecialChars(text);

            return text;
        }

        private static string ReplaceSpecialCharsToBookmarks(string text)
        {
            foreach (var k in SpecialCharsToBookmarksDic.Keys)
            {
                text = text.Replace(k, SpecialCharsToBookmarksDic[k]);
            }
            return text;
        }

        private static string ReplaceBookmarksToSpecialChars(string text)
        {
            foreach (var k in SpecialCharsToBookmarksDic.Keys)
            {
                text = text.Replace(SpecialCharsToBookmarksDic[k], k);
            }
            return text;
        }
    }
}
