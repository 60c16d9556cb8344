/*
 * Implements the restore command. It parses options and exactly one solution path, then picks a
 * server and makes sure a login cookie exists. Next it reads project paths from the solution's
 * Project lines and gathers component references from each csproj. For each distinct component it
 * fills the shared cache with the icon, info and package files, then copies and unpacks them into
 * the solution's Components folder. Downloads run one at a time: Download starts an asynchronous
 * transfer, DownloadComponentFromServer blocks on waiter until the completion handler sets it, and
 * downloadFailed carries errors back. A failed component is logged and the loop moves on to the
 * next.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Xml.Linq;
using ICSharpCode.SharpZipLib.Zip;
using Mono.Options;
using Xamarin.Components.Ide;
using Xamarin.Components.Ide.ApiClients;

namespace Xamarin.Components
{
	[CommandHandler("restore", CommandDescription = "Restores installed components from the given solution")]
	public class RestoreCommandHandler : ICommandHandler
	{
		/// <summary>
		/// Set by the option callbacks during Parse; staging and development also go to the login
		/// and component-check workflows.
		/// </summary>
		bool showHelp = false;
		bool staging = false;
		bool development = false;
		
		string user = null;
		string password = null;
		
		/// <summary>
		/// Collects the file names whose download progress reached a nonzero multiple of five
		/// percent.
		/// </summary>
		HashSet<string> filesWithProgress = new HashSet<string>();
		/// <summary>
		/// Replaced on each DownloadComponentFromServer call and set by Download's completion
		/// handler.
		/// </summary>
		System.Threading.AutoResetEvent waiter = null;
		bool downloadFailed;
		
		public string InvokedName { get; set; }

		OptionSet GetOptionSet()
		{
			// Options ending in "=" need a value. The trailing true hides an option from the help
			// text. "production" does nothing because the production server is already the
			// default.
			return new OptionSet () {
				{ "h|help", "Show this message and exit", v => showHelp = v != null },
				{ "production", "Use the production server (default)", v => {}, true },
				{ "s|staging", "Use the staging server", v => staging = v != null, true },
				{ "d|development", "Use the development server", v => development = v != null, true },
				{ "u|user=", "Username to use to log in to the server", v => user = v, true },
				{ "p|password=", "Password to use to log in to the server", v => password = v, true }
			};
		}
		
		public void Invoke (string[] args)
		{
			var options = GetOptionSet ();
			List<string> extra = null;
			try {
				extra = options.Parse (args);
			} catch (OptionException e) {
				Console.WriteLine ("xamarin-component restore: ");
				Console.WriteLine (e.Message);
				Console.WriteLine ("Try `xamarin-component restore --help' for more information.");
				
				Environment.Exit (1);
			}
			
			// Anything other than exactly one positional argument, the solution path, prints help
			// and exits with code 1.
			if (showHelp || extra == null || extra.Count != 1) {
				ShowHelp ();
				Environment.Exit (1);
			}

			string server = "https://components.example";
			server = development ? "https://components-dev.example" : (staging ? 
				"https://components-stage.example" : server);
			// COMPONENTS_SERVER overrides everything; otherwise development beats staging, which
			// beats the default.
			server = Environment.GetEnvironmentVariable ("COMPONENTS_SERVER") ?? server;
			
			// Logging in before any request matters because Download sends the shared cookie jar.
			Utility.RunLoginWorkflowIfMissingCookie(this, staging, development, server, user, password);
		
			var solFile = extra [0];
			if (!File.Exists (solFile)) {
				Log.Fatal ("{0} does not exist.", 1, solFile);
			}
			
			string solutionDirectory = Path.GetDirectoryName (solFile);
			
			var lines = new string[0];
			try {
				// Only lines starting with "Project" are kept, e.g. Project("{type}") = "App",
				// "App\App.csproj", "{id}".
				lines = File.ReadAllLines (solFile).Where (l => l.StartsWith ("Project", StringComparison.Ordinal)).ToArray ();
			} catch (Exception e) {
				Log.Fatal ("Error while reading solution file: {0}", 1, e.Message);
			}
			
			var projList = new List<string> ();
			foreach (var line in lines) {
				var split = line.Split (new char[] {','});
				// That example splits on commas into exactly three parts, and the middle one,
				// trimmed of spaces and quotes, is App\App.csproj. A line with any other number of
				// parts, such as a name containing a comma, is logged and skipped.
				if (split.Length != 3) {
					Log.Error ("Bad project file descriptor in solution file: {0}",
					           line);
					continue;
				}
				
				projList.Add (split[1].Trim().Trim (new char[] {'"'}));
			}
			
			// Distinct compares the anonymous objects by all three fields. A component with the
			// same id, version and trial flag used by several projects is restored only once.
			var sections = projList.SelectMany (p => GetComponentReferences (Path.Combine (solutionDirectory, p), server))
				.Select (cref => new { ComponentId = cref.Item1, ComponentVersion = cref.Item2, Trial = cref.Item3 }).Distinct ().ToArray ();
			var componentsDir = Path.Combine (solutionDirectory, "Components");
			
			if (!Directory.Exists (componentsDir)) {
				try {
					Directory.CreateDirectory (componentsDir);
				} catch (Exception e) {
					Log.Fatal ("Cannot create components target directory: {0}", 1, e.Message);
				}
			}

			//
			// Our goal here is to go through each component that we've found from the projects,
			// download it from the server, into the global component cache, then use the global
			// component cache to put the relevant information into the solution.
			//
			foreach (var sec in sections) {
				bool hadError = false;
				Log.Info ("[*] Restoring {0} v{1}", sec.ComponentId, sec.ComponentVersion);
				// The non-short-circuit |= means the restore step still runs after a failed
				// download.
				hadError |= !DownloadComponentFromServer (server, sec.ComponentId, sec.ComponentVersion, sec.Trial);
				hadError |= !RestoreComponentIntoSolution (sec.ComponentId, sec.ComponentVersion, sec.Trial, solutionDirectory);
				if (hadError) {
					Log.Error ("[*] Failed to restore {0} v{1}", sec.ComponentId, sec.ComponentVersion);
				} else {
					Log.Info ("[*] Successfully restored {0} v{1}", sec.ComponentId, sec.ComponentVersion);
				}
			}
		}
		
		//
		// This will copy the component fileset from the global component cache
		// into the specified solution directory's Components folder.
		//
		bool RestoreComponentIntoSolution (string componentId, string componentVersion, bool isTrial, string solutionDirectory)
		{
			// Names must match DownloadComponentFromServer's: id "Foo", version "1.2", trial gives
			// Foo-1.2-trial.png and .info from ComponentInfo, and Foo-1.2-trial.xam from
			// Components.
			string projectDir = Path.Combine (solutionDirectory, "Components");
			
			string cacheDir = Utility.GetXamarinCacheDir ();
			string resultDir = Path.Combine (cacheDir, "Components");
			string resultInfoDir = Path.Combine (cacheDir, "ComponentInfo");
			
			string trialExt = isTrial ? "-trial" : "";
			
			string iconBase = string.Format ("{0}-{1}{2}.{3}", componentId, componentVersion, trialExt, "png");
			string infoBase = string.Format ("{0}-{1}{2}.{3}", componentId, componentVersion, trialExt, "info");
			string packageBase = string.Format ("{0}-{1}{2}.{3}", componentId, componentVersion, trialExt, "xam");
			
			string icon = Path.Combine (resultInfoDir, iconBase);
			string info = Path.Combine (resultInfoDir, infoBase);
			string package = Path.Combine (resultDir, packageBase);
			
			// Any missing file stops the restore before anything is copied.
			if (!File.Exists (icon)) {
				Log.Error ("Missing icon file for {0} v{1}", componentId, componentVersion);
				return false;
			}
			
			if (!File.Exists (info)) {
				Log.Error ("Missing info file for {0} v{1}", componentId, componentVersion);
				return false;
			}
			
			if (!File.Exists (package)) {
				Log.Error ("Missing package for {0} v{1}", componentId, componentVersion);
				return false;
			}
			
			// Overwriting lets a repeated restore replace earlier copies.
			File.Copy (icon, Path.Combine (projectDir, iconBase), true);
			File.Copy (info, Path.Combine (projectDir, infoBase), true);
			
			return UnpackComponent (package, projectDir);
		}

		//
		// Extract the given file into the specified destination directory; false when it fails
		//
		bool UnpackComponent (string file, string destinationDirectory)
		{
			// The target folder is named after the package file, e.g. Components/Foo-1.2-trial.
			var componentDirectory = Path.Combine (destinationDirectory, Path.GetFileNameWithoutExtension (file));
			try {
				string resultingDir = Path.GetFileNameWithoutExtension (file);
				string ignore = null;
				
				// A trial archive's root folder carries the non-trial name, so "Foo-1.2-trial"
				// gives "Foo-1.2"; otherwise the root must be "Foo-1.2-trial" itself.
				if (resultingDir.EndsWith ("-trial", StringComparison.OrdinalIgnoreCase))
					ignore = resultingDir.Remove (resultingDir.Length - "-trial".Length);
				
				// The progress callback ignores the values it gets.
				UnpackZip (file, ignore ?? resultingDir, componentDirectory, (progress) => {
				});
				return true;
			} catch (Exception ex) {
				Log.Error ("Unable to unpack component {0}: {1}", file, ex.Message);
				// Only this component's own folder is removed; the others in the destination stay.
				try {
					if (Directory.Exists (componentDirectory))
						Directory.Delete (componentDirectory, true);
				} catch (Exception cleanEx) {
					Log.Error ("Unable to clean up after failing to unpack component: {0}", cleanEx.Message);
				}
				return false;
			}
		}
		
		//
		// Utility to extract zip files
		//
		static char[] dirSeps = new [] { '\\', '/' };
		/// <summary>
		/// The first pass sums the entries' sizes as the progress total; the second pass extracts.
		/// </summary>
		static void UnpackZip (string zipFile, string ignoreRoot, string extractTo, Action<float> progress)
		{
			using (var fz = new ZipFile (zipFile)) {
				long totalSize = 0;
				foreach (ZipEntry ze in fz)
					totalSize += ze.Size;
				var oldProgress = 0F;
				long sizeCounter = 0;
				byte [] buf = new byte [4096];
				// Trailing separators are trimmed so the root compares equal. The prefix ends in a
				// separator so a sibling such as "Foo-1.2x" does not pass the StartsWith test.
				var extractRoot = Path.GetFullPath (extractTo).TrimEnd (dirSeps);
				var extractPrefix = extractRoot + Path.DirectorySeparatorChar;
				foreach (ZipEntry ze in fz) {
					var pathSegments = ze.Name.Split (dirSeps, StringSplitOptions.RemoveEmptyEntries);
					
					// With a root given, every entry must begin with it and that segment is
					// replaced by extractTo, so "Foo-1.2/lib/a.dll" becomes extractTo/lib/a.dll.
					// Without one, all segments are kept under extractTo.
					if (ignoreRoot != null) {
						if (pathSegments [0] != ignoreRoot)
							throw new Exception ("Unexpected root item '" + ze.Name + "' in zip file.");
						pathSegments [0] = extractTo;
					} else {
						pathSegments [0] = Path.Combine (extractTo, pathSegments [0]);
					}
					
					var name = Path.GetFullPath (Path.Combine (pathSegments));
					// After resolving ".." segments, an entry must be the root or lie under it,
					// otherwise extraction stops with an exception.
					if (name != extractRoot && !name.StartsWith (extractPrefix, StringComparison.Ordinal))
						throw new Exception ("Unexpected item '" + ze.Name + "' outside the extraction directory in zip file.");
					
					if (ze.IsDirectory) {
						Directory.CreateDirectory (name);
						continue;
					}
					
					// The parent is created because an archive may list files without separate
					// directory entries.
					Directory.CreateDirectory (Path.GetDirectoryName (name));
					
					using (FileStream streamWriter = File.Create (name)) {
						var stream = fz.GetInputStream (ze);
						int size;
						while ((size = stream.Read (buf, 0, buf.Length)) > 0) {
							streamWriter.Write (buf, 0, size);
							sizeCounter += size;
							// With totalSize 8192, the first 4096-byte read gives p = 0.5; the
							// callback fires only when p changes.
							var p = (float) sizeCounter / (float) totalSize;
							if (Math.Abs (oldProgress - p) > 0) {
								progress (p);
								oldProgress = p;
							}
						}
					}
				}
			}
		}
		
		//
		// Functions to get and download the relevant URLs
		//
		
		static string GetComponentIconUri (string server, string id)
		{
			return WebRequestUtils.BuildUrl (server, new [] {"icon", id});
		}
		
		static string GetComponentInfoUri (string server, string id, string version)
		{
			return WebRequestUtils.BuildUrl (server + "/api", new [] {"component_info", id, version});
		}
		
		static string GetComponentDownloadUri (string server, string id, string version, bool isTrial)
		{
			return WebRequestUtils.BuildUrl (server + "/api", new [] {isTrial ? "trial" : "download"}, new {Id = id, Version = version});
		}
		
		void Download (string uri, string target)
		{
			var wc = new CookieClient ();
			// The shared jar replaces the client's own so requests carry the login session.
			wc.Cookies = Utility.GetCookieJar ();
			
			var realUri = new Uri (uri);
			// The waiter is set on success and on error alike, and an error only raises
			// downloadFailed.
			wc.DownloadFileCompleted += (sender, e) => {
				if (e.Error != null) {
					Log.Error ("Failed to download {0}: {1}", e.UserState as string,
						e.Error.Message);
					downloadFailed = true;
				}
				
				waiter.Set ();
			};

			wc.DownloadProgressChanged += (sender, e) => {
				// Records files that hit a nonzero multiple of five percent; the set is only added
				// to.
				if (e.ProgressPercentage % 5 == 0 && e.ProgressPercentage > 0) {
					filesWithProgress.Add ((string)e.UserState);
				}
			};
			
			var targetDir = new DirectoryInfo (Path.GetDirectoryName (target));
			if (!targetDir.Exists)
				targetDir.Create ();
			
			// Returns at once; the target's file name is the user token seen by both handlers, and
			// the caller must wait on waiter.
			wc.DownloadFileAsync (realUri, target, Path.GetFileName (target));
		}

		bool DownloadComponentFromServer (string server, string componentId, string componentVersion, bool isTrial)
		{
			string cacheDir = Utility.GetXamarinCacheDir ();
			string componentsCacheDir = Path.Combine (cacheDir, "Components");
			string iconCacheDir = Path.Combine (cacheDir, "ComponentInfo");
			
			// Build up the names expected for these files, including the -trial suffix
			// if the component is a trial version
			string trialExt = isTrial ? "-trial" : "";
			
			string iconBase = string.Format ("{0}-{1}{2}.{3}", componentId, componentVersion, trialExt, "png");
			string infoBase = string.Format ("{0}-{1}{2}.{3}", componentId, componentVersion, trialExt, "info");
			string packageBase = string.Format ("{0}-{1}{2}.{3}", componentId, componentVersion, trialExt, "xam");
			
			// Get the URLs for the component we need
			string iconUri = GetComponentIconUri (server, componentId);
			string infoUri = GetComponentInfoUri (server, componentId, componentVersion);
			string downloadUri = GetComponentDownloadUri (server, componentId, componentVersion, isTrial);
			
			// Build up a dictionary of URIs and filenames based on the state of the local component cache (skipping files we already have)
			var toDownload = new Dictionary<string, string> ();
			// Keys are URLs; only files missing from the cache are queued.
			if (!File.Exists (Path.Combine (iconCacheDir, iconBase)))
				toDownload.Add (iconUri, Path.Combine (iconCacheDir, iconBase));
			
			if (!File.Exists (Path.Combine (iconCacheDir, infoBase)))
				toDownload.Add (infoUri, Path.Combine (iconCacheDir, infoBase));
			
			if (!File.Exists (Path.Combine (componentsCacheDir, packageBase)))
				toDownload.Add (downloadUri, Path.Combine (componentsCacheDir, packageBase));
				
			// A fully cached component succeeds without contacting the server.
			if (!toDownload.Any ())
				return true;
			
			Log.Info ("Downloading {0} {1}", componentId, componentVersion);
			
			// The server check runs only when something has to be fetched.
			if (!Utility.RunCheckWorkflowForComponent (this, staging, development, componentId, componentVersion)) {
				Log.Warn ("Could not find component {0} v{1} on server, skipping restore.", componentId, componentVersion);
				return false;
			}
			
			// A fresh event and a cleared flag per call keep results from earlier components
			// apart.
			waiter = new System.Threading.AutoResetEvent (false);
			downloadFailed = false;
			
			// Download each needed file, waiting until each download finishes
			foreach (var kvp in toDownload) {
				var targetDir = kvp.Key.Contains ("xam") ? componentsCacheDir : iconCacheDir;
				Download (kvp.Key, Path.Combine (targetDir, kvp.Value));
				// Blocks until the completion handler fires, so downloads never overlap.
				waiter.WaitOne ();
			}
			// True only if no completed download reported an error.
			return !downloadFailed;
		}
		
		// Item 1 is the component ID, 2 is the version (the highest available if it's unspecified), 3 indicates whether it's a trial
		IEnumerable<Tuple<string, string, bool>> GetComponentReferences (string projectPath, string server)
		{
			if (string.IsNullOrWhiteSpace (projectPath))
				yield break;

			// Solution files use backslashes, which are turned into slashes off Windows.
			if (!Platform.IsWindows)
				projectPath = projectPath.Replace ('\\', '/');
			
			// Only paths ending in csproj are read; solution folders and other project types yield
			// nothing. Because this is an iterator, loading happens when Invoke enumerates it, and
			// load errors surface there.
			if (!projectPath.EndsWith ("csproj", StringComparison.OrdinalIgnoreCase))
				yield break;
			
			var csprojDoc = XDocument.Load (projectPath);
			// Only elements in the MSBuild 2003 namespace are found.
			var compreferences = csprojDoc.Descendants (MsBuildNamespace + "XamarinComponentReference").ToArray ();
			
			if (!compreferences.Any ())
				yield break;

			foreach (var reference in compreferences) {
				var reference_include = reference.Attribute ("Include");
				if (reference_include == null || string.IsNullOrWhiteSpace (reference_include.Value)) {
					Log.Warn ("Could not pull component ID attribute from component reference in {0}, skipping reference.",
					          projectPath);
					continue;
				}
				var componentId = reference_include.Value;
				
				var reference_version = reference.Element (MsBuildNamespace + "Version");
				string packageVersion;
				if (reference_version == null || string.IsNullOrWhiteSpace (reference_version.Value)) {
					Log.Warn ("Could not pull component version element from component reference with ID {1} in {0}, assuming latest.",
					          projectPath, componentId);
					// The server is queried separately for each reference that has no version.
					packageVersion = Utility.GetHighestVersionForComponent (server, componentId);
				} else {
					packageVersion = reference_version.Value;
				}
				
				var isTrial = false;
				// The suffix match ignores case: "Foo-Trial" yields id "Foo" and trial true.
				if (componentId.EndsWith ("-trial", StringComparison.OrdinalIgnoreCase)) {
					isTrial = true;
					
					// Trim for request to the server
					componentId = componentId.Remove (componentId.Length - "-trial".Length);
				}
				
				yield return Tuple.Create (componentId, packageVersion, isTrial);
			}
		}
		
		public void ShowHelp ()
		{
			ShowHelp (GetOptionSet ());
		}

		void ShowHelp (OptionSet p)
		{
			Console.WriteLine ("Usage: xamarin-component restore [path-to-solution]");
			Console.WriteLine ("Restores the component packages from the given solution.");
			Console.WriteLine ();
			p.WriteOptionDescriptions (Console.Out);
		}
		
		static readonly XNamespace MsBuildNamespace = "http://schemas.microsoft.com/developer/msbuild/2003";
	}
}
