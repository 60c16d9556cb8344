using System;
using System.Diagnostics;

namespace Xamarin.Components
{
	/// <summary>
	/// Simple logging static class.
	/// </summary>
	static class Log
	{
		#region Static methods

		/// <summary>
		/// Info level logging.
		/// </summary>
		/// <param name="str">The format string.</param>
		/// <param name="args">Arguments to be substituted in the format string.</param>
		public static void Info(string str, params object[] args)
		{
			// The header is written without a newline, so the message follows on the same line.
			WriteHeader ("INFO", ConsoleColor.White, ConsoleColor.Blue);
			// str is a format string, so literal braces in it must be doubled. Text passed through
			// args is not parsed.
			Console.WriteLine (str, args);
		}

		/// <summary>
		/// Debug level logging.
		/// </summary>
		/// <param name="str">The format string.</param>
		/// <param name="args">Arguments to be substituted in the format string.</param>
		[Conditional("DEBUG")]
		public static void Debug(string str, params object[] args)
		{
			WriteHeader ("DEBUG", ConsoleColor.Black, ConsoleColor.Yellow);
			Console.WriteLine (str, args);
		}

		/// <summary>
		/// Log as fatal, write to the console, and then terminate the application.
		/// </summary>
		/// <param name="str">The format string.</param>
		/// <param name="exitCode">The code to terminate with.</param>
		/// <param name="args">Arguments to substitute in the format string.</param>
		public static void Fatal(string str, int exitCode = 1, params object[] args)
		{
			Error (str, args);

			Environment.Exit (exitCode);
		}

		/// <summary>
		/// Warn level logging.
		/// </summary>
		/// <param name="str">The format string.</param>
		/// <param name="args">Arguments to be substituted in the format string.</param>
		public static void Warn(string str, params object[] args)
		{
			WriteHeader ("WARNING", ConsoleColor.Black, ConsoleColor.Yellow);
			Console.WriteLine (str, args);
		}

		/// <summary>
		/// Error level logging.
		/// </summary>
		/// <param name="message">The format string.</param>
		/// <param name="args">Arguments to be substituted in the format string.</param>
		public static void Error(string message, params object[] args)
		{
			WriteHeader ("ERROR", ConsoleColor.Red, ConsoleColor.White);
			Console.WriteLine (message, args);
		}

		static void WriteHeader(string level, ConsoleColor foreground, ConsoleColor background)
		{
			using (new ConsoleCrayon (foreground, background))
			{
				// The running command's name is added when there is one.
				if (MainClass.CurrentCommand == null)
					Console.Write ("{0}:", level);
				else
					Console.Write ("{0} ({1}):", level, MainClass.CurrentCommand.InvokedName);
			}

			// Written after the colors are restored, so only the label is colored.
			Console.Write (" ");
		}

		#endregion
	}
}
