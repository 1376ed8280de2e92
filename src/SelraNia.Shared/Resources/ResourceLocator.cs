using System;
using System.Linq;
using System.Reflection;
using System.Resources;

namespace SelraNia.Shared.Resources
{
    /// <summary>
    /// Finds the embedded .resources of a resource class whatever name the build gave it: "Namespace.Class"
    /// (the DependentUpon convention) or the root namespace followed by the folder path.
    /// </summary>
    public static class ResourceLocator
    {
        public static ResourceManager Create(string baseName, Assembly assembly)
        {
            string wanted = baseName + ".resources";
            string[] names = assembly.GetManifestResourceNames();
            string found = names.FirstOrDefault(n => n == wanted)
                ?? names.FirstOrDefault(n => n.EndsWith("." + wanted, StringComparison.Ordinal));

            return new ResourceManager(found == null ? baseName : found.Substring(0, found.Length - ".resources".Length), assembly);
        }
    }
}
