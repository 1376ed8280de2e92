using System.Globalization;
using System.Resources;

namespace SelraNia.Shared.Web.Resources.Enums
{
    /// <summary>
    /// Display names of the field data types. The texts are in FieldDataType.resx beside this file (embedded resource SelraNia.Shared.Web.Resources.Enums.FieldDataType.resources).
    /// </summary>
    public class FieldDataType
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal FieldDataType()
        {
        }

        public static ResourceManager ResourceManager
        {
            get
            {
                if (resourceMan == null)
                {
                    ResourceManager manager = SelraNia.Shared.Resources.ResourceLocator.Create("SelraNia.Shared.Web.Resources.Enums.FieldDataType", typeof(FieldDataType).Assembly);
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

        public static string Date
        {
            get { return ResourceManager.GetString("Date", resourceCulture); }
        }

        public static string Lookup
        {
            get { return ResourceManager.GetString("Lookup", resourceCulture); }
        }

        public static string MultiLookup
        {
            get { return ResourceManager.GetString("MultiLookup", resourceCulture); }
        }

        public static string MultipleResourcesField
        {
            get { return ResourceManager.GetString("MultipleResourcesField", resourceCulture); }
        }

        public static string Numerator
        {
            get { return ResourceManager.GetString("Numerator", resourceCulture); }
        }

        public static string User
        {
            get { return ResourceManager.GetString("User", resourceCulture); }
        }
    }
}
