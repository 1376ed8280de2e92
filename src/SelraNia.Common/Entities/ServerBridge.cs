using System;
using System.Reflection;

namespace SelraNia.Common.Entities
{
	/// <summary>
	/// SelraNia.Common sits below the server: the entities reach the server's data layer (EntityReader, DocCommands,
	/// PrincipalCommands, GeneralLogic, StateMachineHelper) by type name in this assembly, so that this namespace
	/// builds whether or not those server files are in the build yet. A missing server type fails the call, not the build.
	/// </summary>
	internal static class ServerBridge
	{
		private static Type GetServerType(string typeName)
		{
			Type type = typeof(ServerBridge).Assembly.GetType(typeName, false);
			if (type == null)
				throw new InvalidOperationException(string.Format("The server type '{0}' is not in this build.", typeName));
			return type;
		}

		/// <summary>Creates an instance of a server type with its parameterless constructor.</summary>
		internal static object Create(string typeName)
		{
			return Activator.CreateInstance(GetServerType(typeName));
		}

		/// <summary>Calls a public static method of a server type whose parameters take the given arguments.</summary>
		internal static T CallStatic<T>(string typeName, string methodName, params object[] args)
		{
			MethodInfo method = null;
			foreach (MethodInfo candidate in GetServerType(typeName).GetMethods(BindingFlags.Public | BindingFlags.Static))
			{
				if (candidate.Name != methodName)
					continue;
				ParameterInfo[] parameters = candidate.GetParameters();
				if (parameters.Length != args.Length)
					continue;
				bool fits = true;
				for (int i = 0; i < args.Length && fits; i++)
					fits = args[i] == null ? !parameters[i].ParameterType.IsValueType : parameters[i].ParameterType.IsInstanceOfType(args[i]);
				if (fits)
				{
					method = candidate;
					break;
				}
			}
			if (method == null)
				throw new MissingMethodException(typeName, methodName);
			try
			{
				return (T)method.Invoke(null, args);
			}
			catch (TargetInvocationException e)
			{
				throw e.InnerException ?? e;
			}
		}

		/// <summary>Reads a public instance property.</summary>
		internal static T GetProperty<T>(object instance, string propertyName)
		{
			PropertyInfo property = instance.GetType().GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);
			if (property == null)
				throw new MissingMemberException(instance.GetType().FullName, propertyName);
			try
			{
				return (T)property.GetValue(instance, null);
			}
			catch (TargetInvocationException e)
			{
				throw e.InnerException ?? e;
			}
		}
	}
}
