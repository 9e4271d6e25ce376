/*
 * Appends timestamped lines to a log file the caller names; exceptions get an ERROR prefix.
 */
using System;
using System.IO;


namespace ColoHelper
{
	public static class ErrorLogging
	{
		public static void LogError(string logFile, Exception ex)
		{
			append(logFile, string.Format("ERROR {0}", ex));
		}

		public static void Debug(string logFile, string message)
		{
			append(logFile, message);
		}

		static void append(string logFile, string text)
		{
			// File.AppendAllText creates a missing file. Each line carries the local time to the
			// second and ends in the platform newline.
			File.AppendAllText(logFile, string.Format("{0:yyyy-MM-dd HH:mm:ss} {1}{2}", DateTime.Now, text, Environment.NewLine));
		}
	}
}
