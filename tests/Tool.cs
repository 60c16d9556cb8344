/*
 * Runs the tool's dll under dotnet in its own temporary folder, with cache and cookie paths inside
 * it so separate Tool objects share no state. Run applies Env, feeds stdin and returns the exit
 * code with combined output. MakePackage chains create and package through Run, and Dispose
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

namespace Xamarin.Components.Tests
{
	// Runs the built tool (xamarin-component.dll) as the README starts it, in a folder of its own.
	public class Tool : IDisposable
	{
		public readonly string Dir = Path.Combine (Path.GetTempPath (), "xc-tests-" + Guid.NewGuid ().ToString ("N"));
		public readonly Dictionary<string, string> Env = new Dictionary<string, string> ();
		/// <summary>
		/// Run passes this path to dotnet as its first argument.
		/// </summary>
		public string Program = typeof (InstallCommandHandler).Assembly.Location;

		public Tool ()
		{
			Directory.CreateDirectory (Dir);
			Env ["XDG_CACHE_HOME"] = Path.Combine (Dir, "cache");
			Env ["COOKIE_JAR_PATH"] = Path.Combine (Dir, "cookies");
		}

		/// <summary>
		/// Walks up from the output folder to the first folder holding stubs/mdoc; if none is
		/// found, GetDirectoryName reaches null and Path.Combine throws.
		/// </summary>
		public static string RepoRoot {
			get {
				var dir = AppContext.BaseDirectory;
				while (!Directory.Exists (Path.Combine (dir, "stubs", "mdoc")))
					dir = Path.GetDirectoryName (dir);
				return dir;
			}
		}

		public (int Code, string Output) Run (string stdin, params string[] args)
		{
			var info = new ProcessStartInfo ("dotnet") {
				WorkingDirectory = Dir, UseShellExecute = false,
				RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
			};
			info.ArgumentList.Add (Program);
			foreach (var arg in args)
				info.ArgumentList.Add (arg);
			// Env is read on every Run, so later changes such as PATH in MakePackage apply to all
			// later runs.
			foreach (var pair in Env)
				info.Environment [pair.Key] = pair.Value;
			using (var proc = Process.Start (info)) {
				// Closing stdin gives prompts an end of input once the given text runs out.
				proc.StandardInput.Write (stdin ?? string.Empty);
				proc.StandardInput.Close ();
				// Reading stderr asynchronously while draining stdout keeps the child from
				// blocking on a full stderr pipe.
				var error = proc.StandardError.ReadToEndAsync ();
				var output = proc.StandardOutput.ReadToEnd ();
				proc.WaitForExit ();
				// Stderr is appended after all of stdout, not interleaved.
				return (proc.ExitCode, output + error.Result);
			}
		}

		public string InDir (params string[] parts)
		{
			// For example, InDir("awesome", "lib") gives Dir/awesome/lib.
			return Path.Combine (Dir, Path.Combine (parts));
		}

		// What `create awesome` writes, with the library, slashdoc, sample solution and screenshot
		// that its component.yaml names, then `package` run on it; returns the .xam path.
		public string MakePackage (string version = "1.0", bool skipDocs = true)
		{
			// Each line answers one prompt of create, with the version on the third line.
			Run (string.Format ("Awesome Lib\ny\n{0}\nMe\nhttp://me.example\nAn awesome lib.\n", version), "create", "awesome");
			Directory.CreateDirectory (InDir ("awesome", "lib", "ios"));
			// Any existing assembly serves as the library, here the one that defines
			// Sundown.Markdown.
			File.Copy (typeof (Sundown.Markdown).Assembly.Location, InDir ("awesome", "lib", "ios", "Awesome.dll"), true);
			File.WriteAllText (InDir ("awesome", "lib", "ios", "Awesome.xml"), "<doc><members/></doc>");
			Directory.CreateDirectory (InDir ("awesome", "samples", "AwesomeSample"));
			File.WriteAllText (InDir ("awesome", "samples", "AwesomeSample", "AwesomeSample.sln"), "Microsoft Visual Studio Solution File, Format Version 12.00\n");
			Directory.CreateDirectory (InDir ("awesome", "component", "screenshots"));
			File.Copy (InDir ("awesome", "component", "awesome_512x512.png"), InDir ("awesome", "component", "screenshots", "screenshot1.png"), true);
			var yaml = InDir ("awesome", "component", "component.yaml");
			// Adds both keys before every "..." in the file, which ends the YAML document.
			File.WriteAllText (yaml, File.ReadAllText (yaml).Replace ("...", "no_build: true\nskip_docs: " + (skipDocs ? "true" : "false") + "\n..."));
			if (!skipDocs)
				Env ["PATH"] = Path.Combine (RepoRoot, "stubs", "mdoc") + Path.PathSeparator + Environment.GetEnvironmentVariable ("PATH");
			var result = Run (null, "package", InDir ("awesome", "component"));
			var xam = InDir ("awesome", "component", "awesome-" + version + ".xam");
			// For version "2.0" the file checked is awesome-2.0.xam.
			if (result.Code != 0 || !File.Exists (xam))
				throw new Exception ("package failed: " + result.Output);
			return xam;
		}

		public void Dispose ()
		{
			try {
				// Errors are swallowed so Dispose never throws.
				Directory.Delete (Dir, true);
			} catch {
				// Ignore
			}
		}
	}
}
