/*
 * Reads embedded text resources by manifest name and caches each text in a static dictionary under
 * a lock, so concurrent callers wait for one another and each resource is read at most once.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;

namespace SelraNia.Server.Common.Helpers
{
    public class ResourceHelper
    {
        static Dictionary<string, string> ResourceDic = new Dictionary<string, string>();

        private static Assembly[] LoadedAssemblies = null;
        private static Assembly _assembly = null;

        static ResourceHelper()
        {
            _assembly = new ResourceHelper().GetType().Assembly;
            // The assembly list is a snapshot taken once, so assemblies loaded later are never
            // searched.
            LoadedAssemblies = AppDomain.CurrentDomain.GetAssemblies();
        }

        public static string GetResource(string resourceName)
        {
            var result = "";
            lock (ResourceDic)
            {
                if (ResourceDic.ContainsKey(resourceName))
                {
                    result = ResourceDic[resourceName];
                }
                else
                {
                    // Picks the first loaded assembly whose name occurs in resourceName; with no
                    // match, _assembly keeps the one chosen by an earlier call, or else this
                    // class's own.
                    foreach (var assembly in LoadedAssemblies)
                    {
                        if (resourceName.Contains(assembly.GetName().Name))
                        {
                            _assembly = assembly;
                            break;
                        }
                    }

                    // An unknown name gives a null stream, StreamReader then throws, and nothing
                    // is cached.
                    using (var stream = _assembly.GetManifestResourceStream(resourceName))
                    using (var reader = new StreamReader(stream))
                    {
                        result = reader.ReadToEnd();
                        ResourceDic.Add(resourceName, result);
                    }
                }
            }

            return result;
        }
    }
}
