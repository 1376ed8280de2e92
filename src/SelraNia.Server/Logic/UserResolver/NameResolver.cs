/*
 * Lazily creates one shared INameResolver. It is a CustomNameResolver when "ExternalResolver"
 * under "SelraNia.UserImport" is true, otherwise a DefaultNameResolver. Any failure while building
 * it is logged as a warning and the default resolver is used, so Instance always returns an
 * object.
 */
using System;

using SelraNia.Common;
using SelraNia.Common.Logging;
using SelraNia.Common.Config;

namespace SelraNia.Server.Logic.UserResolver
{
    public class NameResolver
    {
        private static readonly object _locker = new object();

        private static INameResolver _instance;

        public static INameResolver Instance
        {
            get {
                // Double-checked locking: the second test inside the lock keeps concurrent first
                // callers from each building a resolver.
                if (_instance == null) {
                    lock (_locker) {
                        if (_instance == null) {
                            _instance = CreateInstance();
                        }
                    }
                }

                return _instance;
            }
        }

        private static INameResolver CreateInstance()
        {
            try {
                bool useCustom = GlobalSettings.ServerSettings["SelraNia.UserImport"].AsBool("ExternalResolver", false);
                
                INameResolver instance = (!useCustom) ? (INameResolver)new DefaultNameResolver() : (INameResolver)new CustomNameResolver();

                Log.GetLog().Info(string.Format("Name resolver: '{0}'.", instance));
                return instance;
            }
            catch (Exception ex) {
                // Covers both a bad setting and a CustomNameResolver whose script is missing or
                // does not compile.
                Log.GetLog().Warn("Failed to create name resolver. Using the default one.", ex);
            }

            return new DefaultNameResolver();
        }
    }
}
