/*
 * Gives Aspose.Words a fresh in-memory stream for each image it saves, and lets Aspose close it
 * afterwards, so no image files are written.
 */
using Aspose.Words.Saving;

namespace SelraNia.Server.Data.Dashboard
{
    public class HandleImageSaving : IImageSavingCallback
    {
        void IImageSavingCallback.ImageSaving(ImageSavingArgs e)
        {
            e.ImageStream = new System.IO.MemoryStream();
            e.KeepImageStreamOpen = false;
        }
    }
}
