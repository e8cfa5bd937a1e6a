// Stand-in for the framework's Sage.Configuration assembly, which can't be had.
using System;
using System.IO;

namespace Sage.Configuration
{
	public static class LibraryManager
	{
		/// <summary>
		/// The program's base directory, where the shipped Data folder is copied.
		/// </summary>
		public static string SharedConfigLocation
		{
			get { return AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar, '\\'); }
		}
	}
}
