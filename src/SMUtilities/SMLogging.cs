using System;
using System.Diagnostics;

namespace SMUtilities
{
	/// <summary>
	/// One line a call, formatted with its arguments, to standard error. LogV is the verbose
	/// level and logs in DEBUG builds only.
	/// </summary>
	public static class SMLogging
	{
		public static void Log(string format, params object[] args)
		{
			Console.Error.WriteLine(format, args);
		}
		
		[Conditional("DEBUG")]
		public static void LogV(string format, params object[] args)
		{
			Log(format, args);
		}
	}
}
