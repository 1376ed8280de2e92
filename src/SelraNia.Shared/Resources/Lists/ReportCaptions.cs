using System.Globalization;
using System.Resources;

namespace SelraNia.Shared.Resources.Lists
{
    /// <summary>
    /// Header captions of the system columns (FieldID -1) in the Excel and PDF reports, by column name ("DocID" is
    /// looked up as "ID"). The texts are in ReportCaptions.resx beside this file (embedded resource SelraNia.Shared.Resources.Lists.ReportCaptions.resources).
    /// </summary>
    public class ReportCaptions
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal ReportCaptions()
        {
        }

        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    ResourceManager manager = SelraNia.Shared.Resources.ResourceLocator.Create("SelraNia.Shared.Resources.Lists.ReportCaptions", typeof(ReportCaptions).Assembly);
                    manager.IgnoreCase = true;
                    resourceMan = manager;
                }

                return resourceMan;
            }
        }

        public static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }
    }
}
