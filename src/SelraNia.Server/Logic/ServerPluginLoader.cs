/*
 * Loads the server plugins named in the ABServerPlugIns setting once, under a lock. It calls
 * OnLoad on each plugin and keeps them so UnloadPlugins can call OnUnload in the same order.
 */
using System;
using System.Collections;
using System.Reflection;
using SelraNia.Common.Config;
using SelraNia.Common.Logging;

namespace SelraNia.Server.Logic
{
	public class ServerPluginLoader
	{
		private readonly ArrayList _plugins = new ArrayList();
		/// <summary>
		/// Set only after a full pass, under syncLock; an empty setting or an entry without a dot
		/// returns before it is set.
		/// </summary>
		private static bool IsLoaded = false;
		private static object syncLock = new object();

		public void LoadPlugins()
		{
			lock (syncLock)
			{
				if (IsLoaded == false)
				{
					string setting = ConfigReader.GetValue("ABServerPlugIns");
					if (String.IsNullOrEmpty(setting))
					{
						Log.GetLog().Warn("ABServerPlugIns key is not configured in the Web.config. This could cause lack of functionality of the server!");
						return;
					}
					string[] classNames = setting.Split(',');
					for (int i = 0; i < classNames.Length; i++)
					{
						string className = classNames[i];
						// Everything before the last dot is taken as the assembly name, so
						// Foo.Bar.Plugin loads assembly Foo.Bar. Entries are not trimmed after the
						// split.
						int index = className.LastIndexOf(".");
						if (index == -1)
						{
							Log.GetLog().Warn(string.Format("The key {0} in the Web.config is not set correctly.", className));
							return;
						}
						string assemblyName = className.Substring(0, index);
						try
						{
							Assembly assembly = Assembly.Load(assemblyName);

							// A missing type yields null and a wrong type fails the cast. Both end
							// in the catch, which logs the error and moves on to the next entry.
							IABServerPlugIn plugin = (IABServerPlugIn)assembly.CreateInstance(className);
							if (plugin == null)
							{
								throw new Exception(string.Format("Failed to create an instance of {0} object.", className));
							}
							
							plugin.OnLoad();
							_plugins.Add(plugin);
						}
						catch (Exception exception)
						{
							Log.GetLog().Error(string.Format("Error in loading plugin {0}: {1}", assemblyName, exception.ToString()));
						}

					}
					string summary = string.Format("Found {0} plugin(s), {1} loaded successfully.", classNames.Length, _plugins.Count);
					// The log level follows the outcome: error when none loaded, warning when some
					// failed, info when all loaded.
					if (_plugins.Count == 0)
						Log.GetLog().Error(summary);
					else if (_plugins.Count < classNames.Length)
						Log.GetLog().Warn(summary);
					else
						Log.GetLog().Info(summary);

					IsLoaded = true;
				}
			}
		}

		public void UnloadPlugins()
		{
			for (int a = 0; a < _plugins.Count; a++)
			{
				((IABServerPlugIn)_plugins[a]).OnUnload();
			}
		}
	}
}
