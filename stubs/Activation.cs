// Stand-in for the framework's Sage.Activation assembly, which can't be had: creates a type
// named in configuration.
using System;
using System.Reflection;

namespace Sage.Activation
{
	public static class TypeFactory
	{
		/// <summary>
		/// Loads the assembly by name and creates the type through its public parameterless
		/// constructor.
		/// </summary>
		public static object CreateDotNetComponent(string assembly, string type)
		{
			return Activator.CreateInstance(Assembly.Load(assembly).GetType(type, true));
		}

		/// <summary>
		/// Loads the assembly from the codebase file path and creates the type.
		/// </summary>
		public static object CreateDotNetComponent(string assembly, string type, string codebase)
		{
			return Activator.CreateInstance(Assembly.LoadFrom(codebase).GetType(type, true));
		}
	}
}
