/*
 * Static lookups of the Low, Normal and High display names, each found by the key of its own name
 * in one shared ResourceManager under the culture in Culture.
 */
using System.Globalization;
using System.Resources;

namespace SelraNia.Shared.Resources.Enums
{
    /// <summary>
    /// Display names of the priorities. The texts are in PriorityEnum.resx beside this file (embedded resource SelraNia.Shared.Resources.Enums.PriorityEnum.resources).
    /// </summary>
    public class PriorityEnum
    {
        private static ResourceManager resourceMan;

        private static CultureInfo resourceCulture;

        internal PriorityEnum()
        {
        }

        public static ResourceManager ResourceManager
        {
            get
            {
                // Built on first use and kept for later lookups; keys are matched without regard
                // to case.
                if (resourceMan == null)
                {
                    ResourceManager manager = SelraNia.Shared.Resources.ResourceLocator.Create("SelraNia.Shared.Resources.Enums.PriorityEnum", typeof(PriorityEnum).Assembly);
                    manager.IgnoreCase = true;
                    resourceMan = manager;
                }

                return resourceMan;
            }
        }

        /// <summary>
        /// Null unless set, which means the current thread's UI culture; a value set here applies
        /// to every caller.
        /// </summary>
        public static CultureInfo Culture
        {
            get { return resourceCulture; }
            set { resourceCulture = value; }
        }

        public static string Low
        {
            get { return ResourceManager.GetString("Low", resourceCulture); }
        }

        public static string Normal
        {
            get { return ResourceManager.GetString("Normal", resourceCulture); }
        }

        /// <summary>
        /// Null comes back when no High entry exists for the culture or its fallbacks.
        /// </summary>
        public static string High
        {
            get { return ResourceManager.GetString("High", resourceCulture); }
        }
    }
}
