/*
 * Replaces every case-insensitive occurrence of a literal string in an Aspose.Words document with
 * either HTML text or a set of titled attachments. Each public Replace call runs the document
 * range's regex replace with a private callback, so the matches are handled by custom code instead
 * of plain text substitution. For each match, the callback first calls GetReplaceLoction. That
 * method splits runs so the match occupies whole runs and returns a builder positioned at the last
 * of them. The callback then inserts its content through that builder, deletes the matched runs
 * and returns Skip so Aspose adds nothing of its own.
 */
using SelraNia.Server.Common.Helpers;
using SelraNia.Shared.Web.Common.Entities;
using SelraNia.Shared.Web.Common.Entities.Enums;
using Aspose.Words;
using Aspose.Words.Drawing;
using Aspose.Words.Replacing;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace SelraNia.Server.Data.Dashboard.BusinessLogic
{
    /// <summary>
    /// Holds the target document passed to the constructor; both Replace overloads act on that same
    /// document.
    /// </summary>
    public class AsposeReplaceHelper
    {
        private Document mDoc { get; set; }
        public AsposeReplaceHelper(Document doc)
        {
            mDoc = doc;
        }

        /// <summary>
        /// Escaping the old text makes regex metacharacters such as "." or "(" match literally, so
        /// "{Name}" finds only that exact token, in any letter case.
        /// </summary>
        public void Replace(string oldText, string newText, bool useBuilderFormatting = true)
        {
            Regex regex = new Regex(Regex.Escape(oldText), RegexOptions.IgnoreCase);
            mDoc.Range.Replace(regex, new ReplaceEvaluatorFindAndInsertText(newText, useBuilderFormatting), false);
        }


        /// <summary>
        /// Each match of the old text is swapped for the whole attachment list, so a token that
        /// appears twice gets every attachment inserted twice.
        /// </summary>
        public void Replace(string oldText, List<SelraNia.Shared.Web.Common.Entities.AttachmentImageView> attachments)
        {
            Regex regex = new Regex(Regex.Escape(oldText), RegexOptions.IgnoreCase);
            mDoc.Range.Replace(regex, new ReplaceEvaluatorFindAndInsertAttachments(attachments), false);
        }

        /// <summary>
        /// Callback for the text overload; it stores the HTML and the formatting flag once and
        /// applies them at every match.
        /// </summary>
        private class ReplaceEvaluatorFindAndInsertText : IReplacingCallback
        {
            private string mText { get; set; }
            private bool UseBuilderFormatting { get; set; }

            public ReplaceEvaluatorFindAndInsertText(string text, bool useBuilderFormatting = true)
            {
                mText = text;
                UseBuilderFormatting = useBuilderFormatting;
            }

            ReplaceAction IReplacingCallback.Replacing(ReplacingArgs e)
            {
                ReplaceLoction loc = GetReplaceLoction(e);

                // The HTML goes in before the match runs are removed, because the builder's
                // position is anchored to the last of those runs.
                loc.Builder.InsertHtml(mText, UseBuilderFormatting);

                foreach (Run run in loc.Runs)
                    run.Remove();

                // Skip tells Aspose not to apply its own replacement, since the document has
                // already been changed here.
                return ReplaceAction.Skip;
            }
        }

        /// <summary>
        /// Callback for the attachment overload; at each match it writes every attachment's title
        /// followed by that attachment's content.
        /// </summary>
        private class ReplaceEvaluatorFindAndInsertAttachments : IReplacingCallback
        {
            private List<SelraNia.Shared.Web.Common.Entities.AttachmentImageView> mAttachments { get; set; }

            public ReplaceEvaluatorFindAndInsertAttachments(List<SelraNia.Shared.Web.Common.Entities.AttachmentImageView> attachments)
            {
                mAttachments = attachments;
            }

            ReplaceAction IReplacingCallback.Replacing(ReplacingArgs e)
            {
                ReplaceLoction loc = GetReplaceLoction(e);
                mAttachments.ForEach(i =>
                {
                    // The title is inserted as HTML using the builder's current formatting, ahead
                    // of the attachment's entries.
                    loc.Builder.InsertHtml(i.Title, true);

                    i.Base64List.ForEach(b =>
                    {
                        // The file type belongs to the attachment, so every Base64 entry of one
                        // attachment follows the same branch: a decoded image or raw HTML.
                        if (i.FileType == AttachmentImageViewFileTypeEnum.Image)
                        {
                            byte[] imageBytes = Convert.FromBase64String(b);
                            using (var ms = new MemoryStream(imageBytes, 0, imageBytes.Length))
                            {
                                System.Drawing.Image image = System.Drawing.Image.FromStream(ms, true);

                                // Each image starts a new section on a new page, so its size is
                                // later computed from that section's page setup.
                                loc.Builder.InsertBreak(BreakType.SectionBreakNewPage);

                                double targetHeight;
                                double targetWidth;
                                CalculateImageSize(loc.Builder, image, out targetHeight, out targetWidth);
                                // The image is positioned relative to the page at offsets 30 and
                                // 20 points, inline, with the size from CalculateImageSize.
                                loc.Builder.InsertImage(image, RelativeHorizontalPosition.Page, 30d, RelativeVerticalPosition.Page, 20d, targetWidth, targetHeight, WrapType.Inline);
                            }
                        }
                        else
                            loc.Builder.InsertHtml(b);
                    });
                });

            

                foreach (Run run in loc.Runs)
                    run.Remove();

                return ReplaceAction.Skip;
            }

            /// <summary>
            /// Keeps an image at its natural size if it fits inside the page margins; otherwise it
            /// limits the image to the margin box on its tighter side.
            /// </summary>
            private void CalculateImageSize(DocumentBuilder builder, System.Drawing.Image img, out double targetHeight, out double targetWidth)
            {
                PageSetup pageSetup = builder.CurrentSection.PageSetup;

                // These two start as the usable page area, the page size minus both margins on
                // each axis.
                targetHeight = pageSetup.PageHeight - pageSetup.TopMargin - pageSetup.BottomMargin;
                targetWidth = pageSetup.PageWidth - pageSetup.LeftMargin - pageSetup.RightMargin;

                double pageHeightPoints = ConvertUtil.PixelToPoint(img.Height);
                double pageWidthPoints = ConvertUtil.PixelToPoint(img.Width);

                // If the image will fit in the page then return its real size.
                if (pageHeightPoints < targetHeight && pageWidthPoints < targetWidth)
                {
                    targetHeight = pageHeightPoints;
                    targetWidth = pageWidthPoints;
                    return;
                }

                // Worked example: usable area 450 wide by 700 high, image 900 by 700 points.
                // wRatio is 2 and hRatio is 1, so width stays 450 and height becomes 700 * (1/2) =
                // 350, keeping the image's 9:7 shape.
                double wRatio = pageWidthPoints / targetWidth;
                double hRatio = pageHeightPoints / targetHeight;

                if (wRatio > hRatio)
                    targetHeight = targetHeight * (hRatio / wRatio);
                else
                    targetWidth = targetWidth * (wRatio / hRatio);
            }
        }

        /// <summary>
        /// Pairs the builder positioned at a match with the runs that make up that match, which the
        /// callback must remove.
        /// </summary>
        public class ReplaceLoction
        {
            public DocumentBuilder Builder { get; set; }

            public ArrayList Runs { get; set; }
        }

        /// <summary>
        /// Example: a run "Hello {NAME} world" with the match at offset 6 is split into "Hello "
        /// and "{NAME} world". The loop below adds nothing, because 12 characters exceed the 6
        /// still needed. The tail is then split into "{NAME}" and " world", and only "{NAME}" lands
        /// in the list.
        /// </summary>
        public static ReplaceLoction GetReplaceLoction(ReplacingArgs e)
        {
            // This is a Run node that contains either the beginning or the complete match.
            Node currentNode = e.MatchNode;

            // The first (and may be the only) run can contain text before the match,
            // in this case it is necessary to split the run.
            if (e.MatchOffset > 0)
                currentNode = SplitRun((Run)currentNode, e.MatchOffset);

            // This array is used to store all nodes of the match for further deletion.
            ArrayList runs = new ArrayList();

            // Find all runs that contain parts of the match string.
            int remainingLength = e.Match.Value.Length;
            // Runs that fit wholly inside the remaining match length are collected. A run exactly
            // as long as the rest is taken here too, leaving remainingLength at 0 so no split
            // follows.
            while (remainingLength > 0 && currentNode != null && currentNode.GetText().Length <= remainingLength)
            {
                runs.Add(currentNode);
                remainingLength = remainingLength - currentNode.GetText().Length;

                // Select the next Run node.
                // Have to loop because there could be other nodes such as BookmarkStart etc.
                do
                {
                    currentNode = currentNode.NextSibling;
                }
                while (currentNode != null && currentNode.NodeType != NodeType.Run);
            }

            // Split the last run that contains the match if there is any text left.
            if (currentNode != null && remainingLength > 0)
            {
                SplitRun((Run)currentNode, remainingLength);
                runs.Add(currentNode);
            }

            // Now that we know all the nodes that are used in match, we will create a document builder
            // and move it to the position after the last node of the match.
            DocumentBuilder builder = new DocumentBuilder(e.MatchNode.Document as Document);
            builder.MoveTo(runs[runs.Count - 1] as Run);

            return new ReplaceLoction { Runs = runs, Builder = builder };
        }

        /// <summary>
        /// Deep-clones the run so the tail keeps the same character formatting. "abcdef" at
        /// position 2 leaves "ab" in place and returns a new "cdef" run inserted right after it.
        /// </summary>
        private static Run SplitRun(Run run, int position)
        {
            Run afterRun = (Run)run.Clone(true);
            afterRun.Text = run.Text.Substring(position);
            run.Text = run.Text.Substring(0, position);
            run.ParentNode.InsertAfter(afterRun, run);
            return afterRun;
        }
    
    }
}
