using System;
using System.Reflection;
using SelraNia.Common.API;

namespace SelraNia.Common.Config
{
	/// <summary>
	/// Names the class that implements IAPIManager (the server sets AssemblyName, and FullTypeName where it differs
	/// from the default) and creates it by reflection for GlobalSettings.Logic.
	/// </summary>
	public static class APIManager
	{
		public const string DefaultFullTypeName = "SelraNia.Server.Logic.APIManager";

		private static readonly object syncRoot = new object();
		private static string assemblyName;
		private static string fullTypeName;
		private static IAPIManager instance;

		public static string AssemblyName
		{
			get { return assemblyName; }
			set
			{
				lock (syncRoot)
				{
					if (!string.Equals(assemblyName, value, StringComparison.Ordinal))
					{
						assemblyName = value;
						instance = null;
					}
				}
			}
		}

		public static string FullTypeName
		{
			get { return string.IsNullOrEmpty(fullTypeName) ? DefaultFullTypeName : fullTypeName; }
			set
			{
				lock (syncRoot)
				{
					if (!string.Equals(fullTypeName, value, StringComparison.Ordinal))
					{
						fullTypeName = value;
						instance = null;
					}
				}
			}
		}

		/// <summary>The one IAPIManager of the process, created on first use.</summary>
		public static IAPIManager Instance
		{
			get
			{
				IAPIManager current = instance;
				if (current == null)
				{
					lock (syncRoot)
					{
						if (instance == null)
						{
							instance = Create();
						}
						current = instance;
					}
				}
				return current;
			}
		}

		private static IAPIManager Create()
		{
			Type type = null;
			foreach (Assembly loaded in AppDomain.CurrentDomain.GetAssemblies())
			{
				// With no AssemblyName set, any loaded assembly that holds FullTypeName will do.
				if (string.IsNullOrEmpty(assemblyName) || string.Equals(loaded.GetName().Name, assemblyName, StringComparison.OrdinalIgnoreCase))
				{
					type = loaded.GetType(FullTypeName, false);
					if (type != null)
					{
						break;
					}
				}
			}
			if (type == null)
			{
				if (string.IsNullOrEmpty(assemblyName))
				{
					throw new InvalidOperationException("APIManager.AssemblyName is not set and no loaded assembly holds " + FullTypeName + ".");
				}
				type = Assembly.Load(assemblyName).GetType(FullTypeName, true);
			}
			if (!typeof(IAPIManager).IsAssignableFrom(type))
			{
				throw new InvalidOperationException(type.FullName + " does not implement " + typeof(IAPIManager).FullName + ".");
			}
			return (IAPIManager)Activator.CreateInstance(type);
		}
	}
}
