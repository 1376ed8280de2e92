/*
 * Builds exit point modules from a configuration value and hands them out by interface. On first
 * use, GetLoadedModules parses the setting and creates one instance per configured type.
 * LoadModules then keeps, for each interface asked for, the instances that implement it, in
 * configured order, and caches that list. The shared lock covers both caches, and Reset clears
 * them so the next call reads the setting again.
 */
using System;
using System.Collections.Generic;
using System.Configuration;

namespace SelraNia.Common.ExitPoints
{
    /// <summary>
    /// Loads the exit point modules that the appSettings key "ExitPoints" names.
    /// The value lists assembly-qualified type names separated by ';' or new lines, each optionally
    /// preceded by a module name and '|' ("MyRules|Company.Rules.RulesModule, Company.Rules").
    /// No key or an empty value is a valid setting: then there are no modules.
    /// A module class is created once and serves every exit point interface it implements.
    /// </summary>
    public class ExitPointsManager
    {
        /// <summary>
        /// The appSettings key that ReadSetting reads.
        /// </summary>
        public const string SettingKey = "ExitPoints";

        /// <summary>
        /// The one shared manager. The constructor is protected so a subclass can override
        /// ReadSetting.
        /// </summary>
        private static readonly ExitPointsManager s_instance = new ExitPointsManager();

        /// <summary>
        /// Guards m_loaded and m_modulesByInterface. GetLoadedModules takes no lock itself and is
        /// called only inside it.
        /// </summary>
        private readonly object m_lock = new object();
        /// <summary>
        /// Holds, per interface type, a List of IExitPointModule of that type. It is stored as
        /// object because the list types differ.
        /// </summary>
        private readonly Dictionary<Type, object> m_modulesByInterface = new Dictionary<Type, object>();
        /// <summary>
        /// Null until the setting is read. After a read it is a list, possibly empty, so a blank
        /// setting is not read again before Reset.
        /// </summary>
        private List<LoadedModule> m_loaded;

        private class LoadedModule
        {
            public string Name;
            public string Location;
            public object Instance;
        }

        protected ExitPointsManager()
        {
        }

        public static ExitPointsManager Instance
        {
            get { return s_instance; }
        }

        /// <summary>The configured modules that implement <typeparamref name="T"/>, in the configured order.</summary>
        public List<IExitPointModule<T>> LoadModules<T>() where T : class
        {
            lock (m_lock)
            {
                object cached;
                if (!m_modulesByInterface.TryGetValue(typeof(T), out cached))
                {
                    var modules = new List<IExitPointModule<T>>();
                    foreach (LoadedModule loaded in GetLoadedModules())
                    {
                        // The same instance serves every interface it implements. A type that
                        // implements none of the requested ones is left out without a log entry.
                        T instance = loaded.Instance as T;
                        if (instance != null)
                        {
                            modules.Add(new ExitPointModule<T>(loaded.Name, loaded.Location, instance));
                        }
                    }

                    cached = modules;
                    m_modulesByInterface[typeof(T)] = cached;
                }

                // A copy is returned, so callers can add to or remove from their list without
                // changing the cache.
                return new List<IExitPointModule<T>>((List<IExitPointModule<T>>)cached);
            }
        }

        /// <summary>Forgets the loaded modules, so that the next call reads the setting again.</summary>
        public void Reset()
        {
            lock (m_lock)
            {
                // Instances already handed out remain usable by whoever holds them; only the cache
                // drops them.
                m_loaded = null;
                m_modulesByInterface.Clear();
            }
        }

        protected virtual string ReadSetting()
        {
            return ConfigurationManager.AppSettings[SettingKey];
        }

        private List<LoadedModule> GetLoadedModules()
        {
            if (m_loaded != null)
            {
                return m_loaded;
            }

            var loaded = new List<LoadedModule>();
            string setting = ReadSetting();

            if (!string.IsNullOrWhiteSpace(setting))
            {
                // Splitting on CR and LF as well as ';' lets one module be listed per line. A CRLF
                // pair yields no empty entry because empty pieces are removed.
                string[] entries = setting.Split(new[] { ';', '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                foreach (string rawEntry in entries)
                {
                    string entry = rawEntry.Trim();
                    if (entry.Length == 0)
                    {
                        continue;
                    }

                    string name = null;
                    string typeName = entry;
                    // Only the first '|' separates. For " |X.Y, Z" the name is empty, so
                    // LoadModule falls back to the type name "Y".
                    int separator = entry.IndexOf('|');
                    if (separator >= 0)
                    {
                        name = entry.Substring(0, separator).Trim();
                        typeName = entry.Substring(separator + 1).Trim();
                    }

                    LoadedModule module = LoadModule(name, typeName);
                    if (module != null)
                    {
                        loaded.Add(module);
                    }
                }

                // For "A;B" where only A loads, this logs "1 of 2" as a warning. It logs at
                // Information only when every entry loaded, and nothing is logged for a blank
                // setting.
                ExitPointsLog.WriteEntry("{0} of {1} configured module(s) loaded.",
                    loaded.Count == entries.Length ? ExitPointsLog.Level.Information : ExitPointsLog.Level.Warning,
                    new object[] { loaded.Count, entries.Length });
            }

            // Failed entries are remembered as absent, so they are not tried again until Reset.
            m_loaded = loaded;
            return m_loaded;
        }

        private static LoadedModule LoadModule(string name, string typeName)
        {
            try
            {
                // With throwOnError true, an unknown type or assembly throws and ends up in the
                // catch below. Without an assembly name, Type.GetType searches only the calling
                // assembly and mscorlib.
                Type type = Type.GetType(typeName, true);
                // The same message is logged for interfaces, since neither kind can be created.
                if (type.IsAbstract || type.IsInterface)
                {
                    ExitPointsLog.WriteEntry("Type '{0}' can not be created: it is abstract.", ExitPointsLog.Level.Error, new object[] { typeName });
                    return null;
                }

                return new LoadedModule
                {
                    Name = string.IsNullOrEmpty(name) ? type.Name : name,
                    Location = type.Assembly.IsDynamic ? type.Assembly.FullName : type.Assembly.Location,
                    Instance = Activator.CreateInstance(type)
                };
            }
            catch (Exception ex)
            {
                ExitPointsLog.WriteEntry("Module '{0}' could not be loaded.", ex, ExitPointsLog.Level.Error, new object[] { typeName });
                return null;
            }
        }
    }
}
