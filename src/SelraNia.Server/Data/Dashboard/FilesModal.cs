/*
 * Turns a stored attachment into content a browser viewer can show. Word, Excel, CSV, PowerPoint,
 * PDF, TIFF and other image files become lists of base64 JPEG pages, while mail, text, XML, log
 * and HTML files become one sanitized HTML string. GetAttachmentImages loads and decompresses the
 * attachment and picks a converter from the last dot-separated part of its name. Spreadsheets and
 * slides are first rendered to one multi-frame TIFF, which ConvertTiffToImages then splits; the
 * multi-page branches cap output at the MaxViewerPages setting. One shared instance, created under
 * a static lock, registers the Aspose licenses; other members convert Word files to HTML,
 * Syncfusion workbooks to Aspose workbooks, and a mail message into a new Item.
 */
using ABCompressor = SelraNia.Common.Utilities.Compressors.ABCompressor;
using AttachmentImageView = SelraNia.Shared.Web.Common.Entities.AttachmentImageView;
using Attachment = SelraNia.Shared.Web.Common.Entities.Attachment;
using AttachmentImageViewFileTypeEnum = SelraNia.Shared.Web.Common.Entities.Enums.AttachmentImageViewFileTypeEnum;
using CommonSessionInfo = SelraNia.Common.Types.CommonSessionInfo;
using AttachmentTypeEnum = SelraNia.Common.Types.AttachmentTypeEnum;
using LogicException = SelraNia.Common.Logging.LogicException;
using ServerErrorCodes = SelraNia.Common.Logging.ServerErrorCodes;
using IDNameItemWithStatus = SelraNia.Shared.Web.Common.Entities.IDNameItemWithStatus;
using Item = SelraNia.Shared.Web.Common.Entities.Item;
using IDNameItem = SelraNia.Shared.Web.Common.Entities.IDNameItem;
using FullTemplate = SelraNia.Shared.Web.Common.Entities.Templates.FullTemplate;
using HtmlHelper = SelraNia.Shared.Web.Common.Helpers.HtmlHelper;
using HtmlSanitizer = SelraNia.Shared.Web.Common.Helpers.HtmlSanitizer;
using IllegalCharacters = SelraNia.Shared.Web.Common.Helpers.IllegalCharacters;
using License = Aspose.Words.License;
using FormLicense = Aspose.Pdf.License;
using SheetLicense = Aspose.Cells.License;
using SlidesLicense = Aspose.Slides.License;
using MailLicense = Aspose.Email.License;
using Licenses = SelraNia.Server.Common.Licences.Licenses;
using PrincipalItem = SelraNia.Shared.Web.Common.Entities.PrincipalItem;
using PrincipalInfo = SelraNia.Server.Data.Dashboard.BusinessLogic.PrincipalInfo;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using ImageSaveOptions = Aspose.Words.Saving.ImageSaveOptions;
using HtmlSaveOptions = Aspose.Words.Saving.HtmlSaveOptions;
using SaveFormat = Aspose.Words.SaveFormat;
using Bookmark = Aspose.Words.Bookmark;
using NodeCollection = Aspose.Words.NodeCollection;
using NodeType = Aspose.Words.NodeType;
using ResourceStrings = SelraNia.Server.Common.Resources.Strings;
using ExcelSaveType = Syncfusion.XlsIO.ExcelSaveType;
using System.Xml.Linq;
using Document = Aspose.Words.Document;
using MailMessage = Aspose.Email.Mail.MailMessage;
using SaveOptions = Aspose.Email.Mail.SaveOptions;

namespace SelraNia.Server.Data.Dashboard
{
    /// <summary>
    /// Reached only through the static Modal property, because the constructor is private, so the
    /// license registration in the constructor runs once per process before any instance method can
    /// be called.
    /// </summary>
    public class FilesModal : BaseModal
    {
        /// <summary>
        /// Assigned in the constructor from the shared server log and used for all debug and error
        /// tracing in this class.
        /// </summary>
        SelraNia.Common.Logging.Log.InnerLog Log;

        /// <summary>
        /// Lazily created by Modal under SyncLock; IsInitialized tests it for null.
        /// </summary>
        private static FilesModal m_Instance;
        private FilesModal()
        {
            Log = SelraNia.Common.Logging.Log.ServerLog;
            Log.Debug("Entering FilesModal Constructor");
            
            try
            {
                // One license blob feeds five Aspose license objects (Words, Pdf, Cells, Slides,
                // Email). Position is set back to 0 before each later SetLicense call, so every
                // product reads the blob from its start rather than from wherever the previous
                // call stopped.
                using (var stream = new MemoryStream(Licenses.Aspose_Total))
                {
                    Aspose.Words.License words = new Aspose.Words.License();
                    words.SetLicense(stream);
                    stream.Position = 0;
                    FormLicense form = new FormLicense();
                    form.SetLicense(stream);
                    stream.Position = 0;
                    SheetLicense workbook = new SheetLicense();
                    workbook.SetLicense(stream);
                    stream.Position = 0;
                    SlidesLicense slides = new SlidesLicense();
                    slides.SetLicense(stream);
                    stream.Position = 0;
                    MailLicense mail = new MailLicense();
                    mail.SetLicense(stream);
                }
            }
            catch (Exception ex)
            {
                // A license failure is only logged. The constructor still finishes and Modal still
                // stores the instance, so later conversions run with whatever license state the
                // libraries are left in.
                Log.Error("Init Aspose Total: ", ex);
            }

            Log.Debug("Exiting FilesModal Constructor");
        }

        /// <summary>
        /// Creates one empty Word, PDF, Cells and Slides object and drops it; nothing is kept or
        /// returned, so the only effect is whatever each library does on its first construction.
        /// The Email library has no counterpart here.
        /// </summary>
        public void KickStart()
        {
            Log.Debug("Entering KickStart");

            Log.Debug("KickStarting Word document");
            Aspose.Words.Document doc = new Aspose.Words.Document();

            Log.Debug("KickStarting PDF document");
            Aspose.Pdf.Document pdfDocument = new Aspose.Pdf.Document();

            Log.Debug("KickStarting excel workbook");
            Aspose.Cells.Workbook workbook = new Aspose.Cells.Workbook();

            Log.Debug("KickStarting PPT presentation");
            Aspose.Slides.Presentation presentation = new Aspose.Slides.Presentation();

            Log.Debug("Exiting KickStart");
        }

        /// <summary>
        /// Check-and-create happens inside the lock, so two first callers cannot both run the
        /// constructor and register the licenses twice. The return reads the field after the lock;
        /// nothing in this class ever sets it back to null.
        /// </summary>
        public static FilesModal Modal
        {
            get
            {
                lock (FilesModal.SyncLock)
                {
                    if (FilesModal.m_Instance == null)
                    {
                        FilesModal.m_Instance = new FilesModal();
                    }
                }
                return FilesModal.m_Instance;
            }
        }

        /// <summary>
        /// Reads the field without taking the lock and never creates the instance. It is true only
        /// after some caller of Modal has finished the constructor.
        /// </summary>
        public static bool IsInitialized
        {
            get
            {
                return FilesModal.m_Instance != null;
            }
        }

        

        /// <param name="generateAttachmentThumbnails">Whether thumbnails of the pages come too; AttachmentImageView of this version holds only the pages, so the pages are all it returns.</param>
        public AttachmentImageView GetAttachmentImages(long delegateID, long docID, long attachID, int rotationAngle, out int verticalResolution, out int horizontalResolution, out string errorMsg, Attachment attachment = null, bool isDispatcher = false, bool generateAttachmentThumbnails = false)
        {
            Log.Debug("Entering GetAttachmentImages, delegateID: " + delegateID + ", docID: " + docID + ", attachID: " + attachID);
            // Starts empty; the Word branch and the branches that call a converter with an out
            // parameter overwrite it when the page cap is hit. A non-empty message still comes
            // back alongside a normal result.
            errorMsg = String.Empty;
            List<string> base64List = new List<string>();

            // A caller-supplied attachment is used as it is and skips the lookup; isDispatcher
            // matters only to this lookup.
            if (attachment == null)
            {
                attachment = WebModal.Modal.GetAttachment(delegateID, docID, attachID, isDispatcher);                
            }
            // Defaults of 300 DPI. Only the Excel, CSV, PowerPoint, tif and image branches
            // overwrite them through ConvertTiffToImages, so Word, PDF, jpeg and text results
            // always report 300.
            verticalResolution = 300;
            horizontalResolution = 300;

            // Image means Base64List holds base64 JPEG pages. The text-like branches switch this
            // to FormattedText, where the list holds a single HTML string instead.
            var FileType = AttachmentImageViewFileTypeEnum.Image;
            // The decompressed bytes replace BinaryData on the attachment object itself, so an
            // attachment passed in by the caller is changed as well. The stream below reads the
            // replaced bytes.
            if (ABCompressor.Instance.IsCompressed(attachment.BinaryData))
                attachment.BinaryData = ABCompressor.Instance.Decompress((byte[])attachment.BinaryData.Clone());
            Log.Debug("Attachment name is: " + attachment.Name);


            // Page cap for every multi-page branch, taken from server settings with 20 as the
            // default.
            int maxPageNumber = SettingsModal.Modal.GetServerSettings("MaxViewerPages", 20);
            // Empty pieces are dropped, so "report..final.DOCX" gives ["report", "final", "DOCX"]
            // and ext "DOCX", which the switch lowercases to "docx". A name without a dot becomes
            // its own ext and usually reaches the default case. An empty name gives an empty list,
            // skips the switch entirely, and returns an empty Image result.
            List<string> attchNameSplit = attachment.Name.Split(new string[] { "." }, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (attchNameSplit != null && attchNameSplit.Count > 0)
            {
                string ext = attchNameSplit[attchNameSplit.Count - 1];
                Log.Debug("Attachment name is a " + ext + " file");

                using (MemoryStream stream = new MemoryStream(attachment.BinaryData))
                {
                    Document doc;
                    switch (ext.ToLower())
                    {
                        case "doc":
                        case "docx":
                        case "dot":
                        case "dotx":
                            Log.Debug("Converting Word file to Jpeg");

                            doc = new Document(stream);
                            // Example: a 35-page document with a cap of 20 sets the
                            // MaxPageNumberExceeded message and renders only pages 0 to 19.
                            int docPageCount = doc.PageCount;
                            if (docPageCount > maxPageNumber)
                            {
                                errorMsg = String.Format(ResourceStrings.MaxPageNumberExceeded, maxPageNumber);
                                docPageCount = maxPageNumber;
                            }
                            // Each pass renders exactly one page (PageIndex i, PageCount 1) into
                            // its own JPEG at quality 100, so the list holds one entry per page.
                            for (int i = 0; i < docPageCount; i++)
                            {
                                ImageSaveOptions imageSaveOptions = new ImageSaveOptions(SaveFormat.Jpeg);
                                imageSaveOptions.JpegQuality = 100;
                                imageSaveOptions.PageIndex = i;
                                imageSaveOptions.PageCount = 1;

                                using (MemoryStream docStream = new MemoryStream())
                                {
                                    doc.Save(docStream, imageSaveOptions);
                                    // The rotation mapping treats each negative angle as its
                                    // clockwise equal, so -270 acts like 90 and -90 like 270. Any
                                    // other non-zero value, such as 45 or 360, matches no case.
                                    // The page is still decoded and re-saved, but it is not
                                    // turned.
                                    if (rotationAngle != 0)
                                    {
                                        using (MemoryStream rotatedStream = new MemoryStream())
                                        using (var jpegImage = System.Drawing.Image.FromStream(docStream))
                                        {
                                        switch (rotationAngle)
                                        {
                                            case -270:
                                            case 90:
                                                jpegImage.RotateFlip(RotateFlipType.Rotate90FlipNone);
                                                break;
                                            case -180:
                                            case 180:
                                                jpegImage.RotateFlip(RotateFlipType.Rotate180FlipNone);
                                                break;
                                            case -90:
                                            case 270:
                                                jpegImage.RotateFlip(RotateFlipType.Rotate270FlipNone);
                                                break;
                                        }
                                        jpegImage.Save(rotatedStream, ImageFormat.Jpeg);
                                        // docStream is emptied and refilled with the rotated JPEG,
                                        // so the Base64 line below serves the rotated and
                                        // unrotated paths alike.
                                        docStream.SetLength(0);
                                        rotatedStream.WriteTo(docStream);
                                        }
                                    }
                                    base64List.Add(Convert.ToBase64String(docStream.ToArray()));
                                }
                            }
                            break;
                        case "xls":
                        case "xlsx":
                            Log.Debug("Converting Excel file to Tiff");

                            Aspose.Cells.Workbook excelWorkBook = new Aspose.Cells.Workbook(stream);
                            // ConvertExcelToImages overwrites both resolutions and errorMsg with
                            // the values reported by the TIFF split.
                            base64List = ConvertExcelToImages(excelWorkBook, rotationAngle, maxPageNumber, out verticalResolution, out horizontalResolution, out errorMsg);
                            break;
                        case "csv":
                            Log.Debug("Converting CSV file to Tiff");
                            // Loaded with the Csv load format, then sent through the same
                            // rendering path as xls and xlsx.
                            Aspose.Cells.Workbook excelWorkBookCSV = new Aspose.Cells.Workbook(stream, new Aspose.Cells.LoadOptions(Aspose.Cells.LoadFormat.Csv));
                            base64List = ConvertExcelToImages(excelWorkBookCSV, rotationAngle, maxPageNumber, out verticalResolution, out horizontalResolution, out errorMsg);
                            break;
                        case "ppt":
                        case "pptx":
                            Log.Debug("Converting PPT file to Tiff");

                            using (Aspose.Slides.Presentation pres = new Aspose.Slides.Presentation(stream))
                            {
                                using (MemoryStream slidesStream = new MemoryStream())
                                {
                                    // The whole presentation is saved as one multi-frame TIFF
                                    // first, and the page cap is applied only when
                                    // ConvertTiffToImages splits it. Every slide is rendered even
                                    // when most are then dropped.
                                    pres.Save(slidesStream, Aspose.Slides.Export.SaveFormat.Tiff);
                                    base64List = ConvertTiffToImages(slidesStream, rotationAngle, maxPageNumber, out verticalResolution, out horizontalResolution, out errorMsg);
                                }
                            }
                            break;
                        case "pdf":
                            // The PDF converter has no resolution outputs, so both values stay at
                            // 300 here.
                            base64List = ConvertPdfToImages(stream, rotationAngle, maxPageNumber, out errorMsg);
                            break;
                        case "eml":
                        case "msg":
                            Log.Debug("Generating Email Html");
                            FileType = AttachmentImageViewFileTypeEnum.FormattedText;

                            // Both eml and msg are loaded by MailMessage.Load. The single list
                            // entry is HTML text built by GetHtmlMsg, not base64.
                            MailMessage message = MailMessage.Load(stream);
                            string mainTxt = GetHtmlMsg(message);
                            base64List.Add(mainTxt);
                            break;
                        case "tif":
                            // Only the exact extension "tif" lands here; a ".tiff" name matches no
                            // case and throws in the default branch.
                            base64List = ConvertTiffToImages(stream, rotationAngle, maxPageNumber, out verticalResolution, out horizontalResolution, out errorMsg);
                            break;
                        case "png":
                        case "gif":
                        case "jpg":
                        case "bmp":
                        case "emf":
                        case "exif":
                        case "icon":
                        case "wmf":
                            // keepResolution is true here, so each image is re-encoded as JPEG at
                            // its own pixel size whatever its DPI. A single-frame image yields one
                            // entry.
                            base64List = ConvertTiffToImages(stream, rotationAngle, maxPageNumber, out verticalResolution, out horizontalResolution, out errorMsg, true);
                            break;
                        case "jpeg":
                            Log.Debug("Getting Jpeg file array");
                            byte[] ImageContent;
                            // An unrotated ".jpeg" file is returned byte for byte. ".jpg" is not
                            // handled here; it goes through ConvertTiffToImages with the other
                            // image types.
                            if (rotationAngle == 0)
                                ImageContent = stream.ToArray();
                            else
                            {
                                System.Drawing.Image jpegImage = System.Drawing.Image.FromStream(stream);
                                switch (rotationAngle)
                                {
                                    case -270:
                                    case 90:
                                        jpegImage.RotateFlip(RotateFlipType.Rotate90FlipNone);
                                        break;
                                    case -180:
                                    case 180:
                                        jpegImage.RotateFlip(RotateFlipType.Rotate180FlipNone);
                                        break;
                                    case -90:
                                    case 270:
                                        jpegImage.RotateFlip(RotateFlipType.Rotate270FlipNone);
                                        break;
                                }
                                using (MemoryStream memoryStream = new MemoryStream())
                                {
                                    jpegImage.Save(memoryStream, ImageFormat.Jpeg);
                                    ImageContent = memoryStream.ToArray();
                                }
                            }
                            base64List.Add(System.Convert.ToBase64String(ImageContent));
                            break;
                        // Handles numbered rotations such as "app.log.3": ext is "3" and the part
                        // before it is "log", so the file is shown as text. At least three parts
                        // are needed, so "log.1" is skipped. Names like "data.bin.3" add nothing
                        // and return an empty Image result with no error.
                        case "1":
                        case "2":
                        case "3":
                        case "4":
                        case "5":
                        case "6":
                        case "7":
                        case "8":
                        case "9":
                        case "10":
                            if (attchNameSplit.Count - 2 > 0)
                            {
                                Log.Debug("Attachment name is a " + attchNameSplit[attchNameSplit.Count - 2] + " file");
                                if (attchNameSplit[attchNameSplit.Count - 2] == "log")
                                {
                                    FileType = AttachmentImageViewFileTypeEnum.FormattedText;
                                    base64List.Add(GetTextFromStream(stream, true, false));
                                }
                            }
                            break;
                        case "txt":
                            FileType = AttachmentImageViewFileTypeEnum.FormattedText;
                            string content = string.Empty;
                            // Bytes that pass the UTF-8 check are read directly. Any other bytes
                            // are first converted from the system default code page to UTF-8, so
                            // the reader sees UTF-8 either way. Plain text gets the AlignRight
                            // wrapper, because addLtrWrapper is false.
                            if (IsUTF8Bytes(attachment.BinaryData))
                                content = GetTextFromStream(stream, false, false);
                            else
                            {
                                var newStream = new MemoryStream(Encoding.Convert(Encoding.Default,
                                    Encoding.UTF8, attachment.BinaryData));
                                content = GetTextFromStream(newStream, false, false);
                            }
                            base64List.Add(content);
                            break;
                        case "xml":
                        case "xaml":
                            FileType = AttachmentImageViewFileTypeEnum.FormattedText;
                            // xml true makes GetTextFromStream indent and escape the markup
                            // through FormatXml before wrapping it.
                            base64List.Add(GetTextFromStream(stream, true, true));
                            break;
                        case "log":
                        case "htm":
                        case "html":
                            FileType = AttachmentImageViewFileTypeEnum.FormattedText;
                            // Log and HTML files are read as they are, wrapped AlignLeft, and
                            // passed through the sanitizer; HTML tags are not escaped here, unlike
                            // the xml branch.
                            base64List.Add(GetTextFromStream(stream, true, false));
                            break;
                        default:
                            // Any other extension throws LogicException with the
                            // FileTypeNotSupportedInViewer code, so no result is returned.
                            throw new LogicException(String.Format(ResourceStrings.FileTypeNotSupportedInViewer, ext), ServerErrorCodes.FileTypeNotSupportedInViewer);
                    }
                }
            }

            // Title is the full stored name, extension included, and Lock is copied from the
            // attachment.
            var result = new AttachmentImageView()
            {
                AttachID = attachID,
                Base64List = base64List,
                DocID = docID,
                Title = attachment.Name,
                FileType = FileType,
                Lock = attachment.Lock
            };

            Log.Debug("Exiting GetAttachmentImages, Pages: " + base64List.Count + ", FileType: " + FileType.ToString());
            return result;
        }

        

        /// <summary>
        /// Walks the bytes as UTF-8 sequences. The number of leading 1 bits in a lead byte gives
        /// the length of the sequence, and each following byte must have the form 10xxxxxx.
        /// Example: 0xC3 0xA9 passes, because 0xC3 shifted once gives 0x86 (top bit set, counter 2)
        /// and then 0x0C (stop), and 0xA9 &amp; 0xC0 equals 0x80. Any exception is logged, and the
        /// method still returns true.
        /// </summary>
        private bool IsUTF8Bytes(byte[] data)
        {
            try
            {
                // The count of bytes left in the current character, the current one included. A
                // value of 1 means the next byte must start a new character.
                int charByteCounter = 1;
                for (int i = 0; i < data.Length; i++)
                {
                    byte curByte = (byte)data[i];
                    if (charByteCounter == 1)
                    {
                        if (curByte >= 0x80)
                        {
                            // The shift happens on a byte, so each result is cut back to 8 bits.
                            // This is what lets the loop stop once the run of leading 1 bits ends.
                            while ((((curByte <<= 1) & 0x80) != 0))
                            {
                                charByteCounter++;
                            }
                            // A count of 1 means the lead position held a 10xxxxxx byte, such as a
                            // lone 0x80. A count above 6 comes from 0xFE (7) or 0xFF (8). Both
                            // cases reject the data.
                            if (charByteCounter == 1 || charByteCounter > 6) return false;
                        }
                    }
                    else
                    {
                        if ((curByte & 0xC0) != 0x80) return false;
                        charByteCounter--;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.Error("IsUTF8Bytes failed!!!",ex);
            }
            return true;
        }

        /// <summary>
        /// Changes the page setup of every sheet in the workbook passed in, then renders the whole
        /// workbook to one multi-page 300 DPI TIFF. PageCount is maxPageNumber + 1, so an overlong
        /// workbook yields one frame more than the cap and the split sets the message. Example:
        /// with a cap of 20, a 50-page workbook renders 21 frames, the split sees 21 &gt; 20, sets
        /// errorMsg and keeps 20.
        /// </summary>
        private List<string> ConvertExcelToImages(Aspose.Cells.Workbook workbook, int rotationAngle, int maxPageNumber, out int verticalResolution, out int horizontalResolution, out string errorMsg)
        {
            Log.Debug("Entering ConvertExcelToImages");
            List<string> base64List = new List<string>();
            
            foreach (Aspose.Cells.Worksheet worksheet in workbook.Worksheets)
            {
                worksheet.PageSetup.PrintGridlines = true;
                worksheet.PageSetup.Orientation = Aspose.Cells.PageOrientationType.Portrait;
                // Gridlines, portrait orientation and FitToPagesTall 0 are set on every sheet
                // before saving; they affect only the in-memory workbook.
                worksheet.PageSetup.FitToPagesTall = 0;
            }

            using (MemoryStream excelStream = new MemoryStream())
            {
                Aspose.Cells.ImageSaveOptions options = new Aspose.Cells.ImageSaveOptions(Aspose.Cells.SaveFormat.Tiff);
                options.ImageOrPrintOptions.VerticalResolution = 300;
                options.ImageOrPrintOptions.HorizontalResolution = 300;
                options.ImageOrPrintOptions.PageCount = maxPageNumber + 1;

                workbook.Save(excelStream, options);

                base64List = ConvertTiffToImages(excelStream, rotationAngle, maxPageNumber, out verticalResolution, out horizontalResolution, out errorMsg);
            }

            Log.Debug("Exiting ConvertExcelToImages");
            return base64List;
        }

        private string GetTextFromStream(MemoryStream attachmentStream, bool addLtrWrapper, bool xml)
        {
            Log.Debug("Entering GetTextFromStream, addLtrWrapper: " + addLtrWrapper + ", xml: " + xml);

            string htmlStr = "";
            // The stream is rewound first, so the whole attachment is read even if something else
            // has already moved its position.
            attachmentStream.Position = 0;
            var reader = new StreamReader(attachmentStream);

            htmlStr = reader.ReadToEnd();
            if (xml)
                htmlStr = FormatXml(htmlStr);
            if (addLtrWrapper)
            {
                // The wrapper differs only in its class: AlignLeft when addLtrWrapper is true,
                // AlignRight otherwise. The wrapper goes through the sanitizer together with the
                // content.
                htmlStr = "<div id=\"TextViewerWrapper\" class=\"AlignLeft\" style=\"word-wrap: break-word;\">" + htmlStr + "</div>";
            }
            else
            {
                htmlStr = "<div id=\"TextViewerWrapper\" class=\"AlignRight\" style=\"word-wrap: break-word;\">" + htmlStr + "</div>";
            }
            htmlStr = HtmlSanitizer.SanitizeHtml(htmlStr);
            
            Log.Debug("Exiting GetTextFromStream");
            return htmlStr;
        }

        /// <summary>
        /// XDocument.ToString re-indents the XML. The angle brackets are then replaced with
        /// &amp;lt; and &amp;gt; so the markup shows as text in the HTML viewer, and each &amp;gt;
        /// is followed by a newline. Text that fails to parse is returned unchanged, without
        /// escaping.
        /// </summary>
        private string FormatXml(string xml)
        {
            Log.Debug("Entering FormatXml");
            string formattedXml = "";
            try
            {
                var xDocument = XDocument.Parse(xml);
                formattedXml = xDocument.ToString();
                formattedXml = formattedXml.Replace("<", "&lt;").Replace(">", "&gt;\n");
            }
            catch (Exception)
            {
                formattedXml = xml;
            }
            Log.Debug("Exiting FormatXml");
            return formattedXml;
        }

        /// <summary>
        /// Builds a header block with the date in the current principal's DateFormat, then From,
        /// Subject, To, CC and attachment names, each value HTML-encoded and each address in a
        /// title attribute. The CC and attachment sections are omitted when empty. The message
        /// body, saved as HTML, is sanitized and appended after the header.
        /// </summary>
        private string GetHtmlMsg(MailMessage message)
        {
            Log.Debug("Entering GetHtmlMsg");

            var principal = PrincipalInfo.GetPrincipal(false, false);
            string htmlStr = "<div class=\"MailHeader\">";
            htmlStr += "<div class=\"MailDate\">" + message.Date.ToString(principal.DateFormat) + "</div>";
            htmlStr += "<div class=\"MailFrom\" title=\"" + HtmlHelper.EncodeHtml(message.From.Address) + "\"><b>From:</b> " + HtmlHelper.EncodeHtml(message.From.DisplayName) + "</div>";
            htmlStr += "<div class=\"MailSubject\"><b>Subject:</b> " + HtmlHelper.EncodeHtml(message.Subject) + "</div>";
            htmlStr += "<div class=\"MailTo\"><b>To:</b> " + string.Join(",", message.To.Select(
                to => "<span title=\"" + HtmlHelper.EncodeHtml(to.Address) + "\">" + HtmlHelper.EncodeHtml(to.DisplayName) + "</span>")) + "</div>";

            htmlStr += message.CC.Count == 0 ? "" : "<div class=\"MailCC\"><b>CC:</b> " + string.Join(", ", message.CC.Select(
                cc => "<span title=\"" + HtmlHelper.EncodeHtml(cc.Address) + "\">" + HtmlHelper.EncodeHtml(cc.DisplayName) + "</span>")) + "</div>";

            htmlStr += message.Attachments.Count == 0 ? "" : "<div class=\"MailAttchments\"><b>Attachments:</b> " + string.Join(", ", message.Attachments.Select(
                attach => "<span class=\"glyphicons glyphicons-paperclip\"></span>" + HtmlHelper.EncodeHtml(attach.Name))) + "</div>";

            htmlStr += "</div>";

            using (MemoryStream stream = new MemoryStream())
            {
                // The body is taken from the library's default HTML export of the whole message;
                // only this part goes through HtmlSanitizer, while the header above relies on
                // EncodeHtml.
                message.Save(stream, SaveOptions.DefaultHtml);

                stream.Position = 0;
                StreamReader reader = new StreamReader(stream);

                string mailContent = reader.ReadToEnd();
                htmlStr += HtmlSanitizer.SanitizeHtml(mailContent);
            }
            
            Log.Debug("Exiting GetHtmlMsg");
            return htmlStr;
        }

        /// <summary>
        /// Opens the stream once to count frames, then opens it again for every page and selects
        /// frame i, so each page is decoded on its own and disposed after use. The out resolutions
        /// end up holding the values of the last page processed, or 300 when there are no pages.
        /// Frames that are not 300 by 300 DPI, unless keepResolution is set, are resized to a 300
        /// DPI equivalent with a fixed 1:√2 page shape.
        /// </summary>
        private List<string> ConvertTiffToImages(MemoryStream attachmentStream, int rotationAngle, int maxPageNumber, out int verticalResolution, out int horizontalResolution, out string errorMsg, bool keepResolution = false)
        {
            Log.Debug("Entering ConvertTiffToImages");
            List<string> base64List = new List<string>();
            errorMsg = string.Empty;

            verticalResolution = 300;
            horizontalResolution = 300;
            int tiffPageCount;
            System.Drawing.Imaging.FrameDimension frameDimension;
            using (System.Drawing.Image tiff = System.Drawing.Image.FromStream(attachmentStream))
            {
                // Uses the first dimension the image reports; for a multi-page TIFF this counts
                // pages, and a single still image gives a count of 1.
                frameDimension = new System.Drawing.Imaging.FrameDimension(tiff.FrameDimensionsList[0]);
                tiffPageCount = tiff.GetFrameCount(frameDimension);
            }

            if (tiffPageCount > maxPageNumber)
            {
                errorMsg = String.Format(ResourceStrings.MaxPageNumberExceeded, maxPageNumber);
                tiffPageCount = maxPageNumber;
            }

            for (int i = 0; i < tiffPageCount; i++)
            {
                using (System.Drawing.Image tiffImage = System.Drawing.Image.FromStream(attachmentStream))
                {
                    tiffImage.SelectActiveFrame(frameDimension, i);

                    // Same angle mapping as in GetAttachmentImages; other angles leave the frame
                    // as it is.
                    switch (rotationAngle)
                    {
                        case -270:
                        case 90:
                            tiffImage.RotateFlip(RotateFlipType.Rotate90FlipNone);
                            break;
                        case -180:
                        case 180:
                            tiffImage.RotateFlip(RotateFlipType.Rotate180FlipNone);
                            break;
                        case -90:
                        case 270:
                            tiffImage.RotateFlip(RotateFlipType.Rotate270FlipNone);
                            break;
                    }

                    // The casts truncate, so a reported 299.9 DPI becomes 299 and the frame takes
                    // the resize path.
                    verticalResolution = (int)tiffImage.VerticalResolution;
                    horizontalResolution = (int)tiffImage.HorizontalResolution;

                    using (MemoryStream tiffStream = new MemoryStream())
                    {
                        if ((horizontalResolution == 300 && verticalResolution == 300) || keepResolution)
                        {
                            tiffImage.Save(tiffStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                        }
                        else
                        {
                            System.Drawing.Bitmap bitMap = null;
                            // The ratio of width to height after scaling each axis to 300 DPI.
                            // Example: a 1700x2200 page at 200 DPI gives (1.5×1700)/(1.5×2200) ≈
                            // 0.77, which is portrait.
                            double resultInt = (300.0 / horizontalResolution * tiffImage.Width) / ((300.0 / verticalResolution) * tiffImage.Height);

                            if (resultInt < 1)
                            {
                                // Portrait: the width is scaled to 300 DPI and the height is set
                                // to width × √2. From the example, 2550 wide gives 2550 × 1.414 ≈
                                // 3606 high, so the original height is not kept.
                                using (bitMap = new System.Drawing.Bitmap(tiffImage, new Size(Convert.ToInt32(300.0 / horizontalResolution * tiffImage.Width), Convert.ToInt32((300.0 / horizontalResolution * tiffImage.Width) * Math.Sqrt(2)))))
                                bitMap.Save(tiffStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                            }
                            else
                            {
                                // Landscape or square, with a ratio of 1 or more: the height is
                                // scaled to 300 DPI and the width is set to height × √2. A
                                // 2200x1700 page at 200 DPI becomes about 3606x2550.
                                using (bitMap = new System.Drawing.Bitmap(tiffImage, Convert.ToInt32((300.0 / verticalResolution * tiffImage.Height) * Math.Sqrt(2)), Convert.ToInt32(300.0 / verticalResolution * tiffImage.Height)))
                                bitMap.Save(tiffStream, System.Drawing.Imaging.ImageFormat.Jpeg);
                            }
                        }
                        var byteImage = tiffStream.ToArray();
                        base64List.Add(Convert.ToBase64String(byteImage));
                    }
                }
            }

            Log.Debug("Exiting ConvertTiffToImages");
            return base64List;
        }

        /// <summary>
        /// Pages in Aspose.Pdf are numbered from 1, hence the loop from 1 through pdfPageCount.
        /// Rotation is written into each page of the in-memory document before it is rendered;
        /// unmatched angles keep the page's own rotation. Every page is rendered as a JPEG at 300
        /// DPI and quality 100.
        /// </summary>
        private List<string> ConvertPdfToImages(MemoryStream pdfStream, int rotationAngle, int maxPageNumber, out string errorMsg)
        {
            Log.Debug("Entering ConvertPdfToImages");
            errorMsg = String.Empty;
            List<string> base64List = new List<string>();

            Log.Debug("ConvertPdfToImages - Creating new PDF document");
            Aspose.Pdf.Document pdfDoc = new Aspose.Pdf.Document(pdfStream);
            Log.Debug("ConvertPdfToImages - Finished creating new PDF document");

            int pdfPageCount = pdfDoc.Pages.Count;
            Log.Debug("ConvertPdfToImages - pdf pagecount: " + pdfPageCount + ", maxPageNumber: " + maxPageNumber);
            if (pdfPageCount > maxPageNumber)
            {
                errorMsg = String.Format(ResourceStrings.MaxPageNumberExceeded, maxPageNumber);
                pdfPageCount = maxPageNumber;
            }
            for (int i = 1; i <= pdfPageCount; i++)
            {
                Log.Debug("ConvertPdfToImages - rotating page: " + i + " to " + rotationAngle + " degrees");
                switch (rotationAngle)
                {
                    case -270:
                    case 90:
                        pdfDoc.Pages[i].Rotate = Aspose.Pdf.Rotation.on90;
                        break;
                    case -180:
                    case 180:
                        pdfDoc.Pages[i].Rotate = Aspose.Pdf.Rotation.on180;
                        break;
                    case -90:
                    case 270:
                        pdfDoc.Pages[i].Rotate = Aspose.Pdf.Rotation.on270;
                        break;
                }

                using (MemoryStream jpegStream = new MemoryStream())
                {
                    Log.Debug("ConvertPdfToImages - Setting page " + i + " Resolution to 300");
                    Aspose.Pdf.Devices.Resolution resolution300 = new Aspose.Pdf.Devices.Resolution(300);
                    Log.Debug("ConvertPdfToImages - Creating page " + i + " JEPG device");
                    Aspose.Pdf.Devices.JpegDevice jpegDevice = new Aspose.Pdf.Devices.JpegDevice(resolution300, 100);
                    Log.Debug("ConvertPdfToImages - Processing page " + i + " JPEG");
                    jpegDevice.Process(pdfDoc.Pages[i], jpegStream);
                    Log.Debug("ConvertPdfToImages - Convertion page " + i + " to base 64");
                    base64List.Add(System.Convert.ToBase64String(jpegStream.ToArray()));
                }
            }

            Log.Debug("Exiting ConvertPdfToImages");
            return base64List;
        }

        /// <summary>
        /// Removes every bookmark and every field-start node before the HTML export, so neither
        /// appears in the output.
        /// </summary>
        public string GetWordHtml(Stream inputStream, int inputLength)
        {
            Log.Debug("Entering GetWordHtml");
            var htmlStr = string.Empty;
            Document doc = new Document(inputStream);

            // Remove all bookmarks from the document
            for (int i = doc.Range.Bookmarks.Count - 1; i >= 0; i--)
            {
                Bookmark bookmark = doc.Range.Bookmarks[i];
                bookmark.Remove();
            }

            // Remove field starts from the document
            NodeCollection fieldStarts = doc.GetChildNodes(NodeType.FieldStart, true);
            // Removes from the last index down, so each RemoveAt(i) leaves the lower indices still
            // valid.
            for (int i = fieldStarts.Count - 1; i >= 0; i--)
            {
                fieldStarts.RemoveAt(i);
            }
            HtmlSaveOptions options = new HtmlSaveOptions();
            // Every image that the HTML export writes is passed to a HandleImageSaving instance.
            options.ImageSavingCallback = new HandleImageSaving();
            // This is to ensure RTL or LTR is correctly displayed in the doc by adding a language info
            options.ExportLanguageInformation = true;


            using (MemoryStream stream = new MemoryStream())
            {
                doc.Save(stream, options);
                stream.Position = 0;
                StreamReader reader = new StreamReader(stream);
                htmlStr = reader.ReadToEnd();
            }
            Log.Debug("Exiting GetWordHtml");
            return htmlStr;
        }

        /// <summary>
        /// The hand-off goes through the binary XLS format in memory. The stream is rewound after
        /// SaveAs so that Aspose reads from its start, and the new workbook is built before the
        /// stream is disposed.
        /// </summary>
        public Aspose.Cells.Workbook ConvertSyncfusionWorkbookToAsposeWorkbook(Syncfusion.XlsIO.IWorkbook workbook)
        {
            Aspose.Cells.Workbook AsposeWorkbook;
            using (MemoryStream excelStream = new MemoryStream())
            {
                workbook.SaveAs(excelStream, ExcelSaveType.SaveAsXLS);
                excelStream.Position = 0;
                AsposeWorkbook = new Aspose.Cells.Workbook(excelStream);
            }
            return AsposeWorkbook;
        }

        public Item GetNewItemFromEmail(int templateID, int delegateID, MemoryStream messageStream)
        {
            Log.Debug("Entering GetNewItemFromEmail parameters are: TemplateID: " + templateID + " DelegateID: " + delegateID);
            var message = MailMessage.Load(messageStream);
            Log.Debug("Load Mail Message");
            // The delegate's session is set on the thread before any principal lookup below runs.
            CommonSessionInfo.SetThreadSession(new CommonSessionInfo(delegateID));
            //Fill To List
            List<IDNameItemWithStatus> toList = new List<IDNameItemWithStatus>();
            var mailAddCol = message.To;

            // Each To address is looked up as a principal. Addresses with no matching principal
            // are dropped silently, so toList can be shorter than the message's To list.
            foreach (var to in mailAddCol)
            {
                var principal = SelraNia.Common.Config.GlobalSettings.Logic.PrincipalLogic.PrincipalByEmail(to.Address, false);
                if (principal != null)
                {
                    toList.Add(new IDNameItemWithStatus
                    {
                        ID = principal.EntityID,
                        Name = principal.PrincipalName
                    });
                }
            }

            //Fill CC List
            List<IDNameItem> ccList = new List<IDNameItem>();
            var ccMailAddCol = message.CC;
            foreach (var cc in ccMailAddCol)
            {
                var principal = SelraNia.Common.Config.GlobalSettings.Logic.PrincipalLogic.PrincipalByEmail(cc.Address, false);
                if (principal != null)
                {
                    ccList.Add(new IDNameItem(principal.EntityID, principal.PrincipalName));
                }
            }

            List<Attachment> attachList = new List<Attachment>();
            var attachmentCol = message.Attachments;
            // Pre-decrement means the first attachment gets ID -2, then -3, and so on. New
            // attachments thus carry negative IDs that are unique within this item.
            int newAttachCounter = -1;
            foreach (var attach in attachmentCol)
            {
                // The attachment's whole content stream is read; GetBinaryData disposes its
                // BinaryReader, which also closes ContentStream.
                byte[] binaryData = GetBinaryData(attach.ContentStream, (int)attach.ContentStream.Length);
                attachList.Add(new Attachment()
                {
                    AttachID = --newAttachCounter,
                    Name = attach.Name,
                    AttachType = AttachmentTypeEnum.MANUALY_ADDED,
                    BinaryData = binaryData,
                    Size = binaryData != null ? binaryData.Length : 0
                });
            }

            string description = string.Empty;
            using (MemoryStream stream = new MemoryStream())
            {
                // The description is the whole message exported as HTML, headers included; below,
                // illegal characters are replaced and the result is HTML-encoded rather than
                // sanitized.
                message.Save(stream, SaveOptions.DefaultHtml);
                stream.Position = 0;
                StreamReader reader = new StreamReader(stream);
                description = reader.ReadToEnd();
            }

            Log.Debug("Details Message: Subject: " + message.Subject + " To: " + message.To + " CC: " + message.CC + " Attachments: " + message.Attachments + " Description: " + description);
            FullTemplate template = null;
            // A negative template ID is treated as 0, and the Item is constructed with this
            // clamped value.
            if (templateID < 0)
            {
                templateID = 0;
            }
            if (templateID > 0)
            {
                template = SelraNia.Server.Data.Dashboard.TemplateModal.Modal.GetCachedTemplate(delegateID, templateID, false);
            }

            // Priority 2 and Status 1 are fixed for every item made from mail. Reference is a new
            // GUID with its dashes removed, which gives 32 hex characters.
            var item = new Item(templateID)
            {
                Priority = 2,
                Subject = message.Subject,
                Description = HtmlHelper.EncodeHtml(IllegalCharacters.ReplaceStr(description)),
                TO = toList,
                CC = ccList,
                Status = 1,
                Attachments = attachList,
                Reference = Guid.NewGuid().ToString().Replace("-", "")
            };

            Log.Debug("Exiting GetNewItemFromEmail");
            return item;
        }

        /// <summary>
        /// ReadBytes returns at most size bytes, and fewer if the stream ends first. Disposing the
        /// BinaryReader closes the given stream too, so callers cannot reuse it afterwards.
        /// </summary>
        public byte[] GetBinaryData(Stream stream, int size)
        {
            byte[] content = null;
            using (var reader = new BinaryReader(stream))
            {
                content = reader.ReadBytes(size);
            }
            return content;
        }

        /// <summary>
        /// Static lock object for Modal's check-and-create.
        /// </summary>
        private static Object SyncLock = new Object();
    }
}
