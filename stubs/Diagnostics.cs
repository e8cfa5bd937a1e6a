// Stand-in for the framework's Sage.Diagnostics assembly, which can't be had: argument checks,
// logging to standard error, and the exception handler type, with only the members that
// Sage.Data.AOF calls.
using System;

namespace Sage.Diagnostics
{
	public enum MessageType
	{
		Error,
		Information
	}

	/// <summary>
	/// A provider's configured exception handler; nothing calls one, so it has no members.
	/// </summary>
	public interface IReportErrorExceptionHandler
	{
	}

	public static class ArgumentValidator
	{
		public static void ValidateNonEmptyString(string value, string name, string source)
		{
			if(value == null)
				throw new ArgumentNullException(name, source + ": " + name + " is null");
			if(value.Length == 0)
				throw new ArgumentException(source + ": " + name + " is empty", name);
		}

		public static void ValidateNonNullReference(object value, string name, string source)
		{
			if(value == null)
				throw new ArgumentNullException(name, source + ": " + name + " is null");
		}

		public static void ValidateMinIntegerValue(int value, string name, string source, int min)
		{
			if(value < min)
				throw new ArgumentOutOfRangeException(name, value, source + ": " + name + " is below " + min);
		}
	}

	public static class EventLogger
	{
		public static void WriteMessage(string source, string message, MessageType type)
		{
			Console.Error.WriteLine("{0} {1}: {2}", type, source, message);
		}
	}

	public static class ErrorTrace
	{
		public static void WriteLine(object source, string message)
		{
			Console.Error.WriteLine("{0}: {1}", source, message);
		}
	}
}
