/*
 * Runs an external command and exits the whole program with the command's exit code if it fails.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace Xamarin.Components.Packaging
{
	public static class Utility
	{
		public static void Exe(string command, params string[] args)
		{
			var info = new ProcessStartInfo()
			{
				FileName = command,
				Arguments = string.Join (" ", args.Where (x => !string.IsNullOrWhiteSpace (x)).Select (x => "\"" + x + "\"")),
				CreateNoWindow = true,
				RedirectStandardOutput = true,
				RedirectStandardError = true,
				UseShellExecute = false
			};

			Console.WriteLine("Running {0} {1}...", info.FileName, info.Arguments);

			var proc = Process.Start(info);
			// Standard output is drained asynchronously while standard error is read to the end,
			// which blocks until the process closes it.
			proc.BeginOutputReadLine();
			var err = proc.StandardError.ReadToEnd();

			proc.WaitForExit (20000);
			
			if (proc.ExitCode != 0) {
				Console.WriteLine("Command failed! Error output follows...");
				Console.WriteLine(err);
				Environment.Exit(proc.ExitCode);
			}
		}
	}
}
