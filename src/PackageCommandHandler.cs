/*
 * Builds a store package from the component.yaml in a target directory, which defaults to the
 * current directory. Invoke reads the first YAML document as a key-value map and derives the
 * output file name from the id, version and trial keys. It then runs make when a Makefile is
 * present, and builds either the listed projects or every solution found, unless no_build is set.
 * Next it resolves document, icon, library, screenshot and sample paths against the target into a
 * PackageSpec, building samples along the way. Finally it hands the spec to PackageCreator, which
 * creates and then validates the package.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xamarin.Components.Packaging;
using Xamarin.Components.Packaging.Creation;
using System.Yaml.Serialization;
namespace Xamarin.Components
{
	[CommandHandler ("package", CommandDescription = "Packages the component in the current or given directory.")]
	public class PackageCommandHandler : ICommandHandler
	{
		public string InvokedName { get; set; }

		/// <summary>
		/// On Windows this is the .NET Framework 4 msbuild under WINDIR. Elsewhere it is mdtool at
		/// a fixed path inside the Xamarin Studio application bundle.
		/// </summary>
		string GetPathToBuildTool()
		{
			if (Platform.IsWindows) {
				return Path.Combine (Environment.GetEnvironmentVariable ("WINDIR"), "Microsoft.NET", "Framework", "v4.0.30319", "msbuild.exe");
			}
			return Path.Combine ("/Applications", "Xamarin Studio.app", "Contents", "MacOS", "mdtool");
		}

		/// <summary>
		/// msbuild takes the configuration as /p:Configuration=X, while mdtool needs the build verb
		/// first and takes -c:X. For example, on a Mac, App.sln with Release runs "mdtool build
		/// -c:Release App.sln". A null configuration adds no flag, so the tool's default
		/// configuration applies.
		/// </summary>
		void RunBuildTool (string path, string configuration = null)
		{
			var toolPath = GetPathToBuildTool ();
			var args = new List<string> ();
			if (!Platform.IsWindows) {
				args.Add ("build");
			}
			if (configuration != null) {
				args.Add (Platform.IsWindows ? "/p:Configuration=" + configuration : "-c:" + configuration);
			}
			args.Add (path);
			Packaging.Utility.Exe (toolPath, args.ToArray());
		}

		/// <summary>
		/// Uses the path given under yamlKey. If that is blank, it takes the first file named
		/// fileName found at any depth under directory. A file found there comes back relative to
		/// directory, so target/Details.md gives Details.md, ready for the caller to combine with
		/// target.
		/// </summary>
		string FindFile (Dictionary<object, object> yamlData, string yamlKey, string directory, string fileName, string error)
		{
			var filePath = yamlData.GetValueOrDefaultOrError<string> (yamlKey, () => null, null, null);
			if (String.IsNullOrWhiteSpace(filePath))
				filePath = Directory.GetFiles (directory, fileName, SearchOption.AllDirectories).Select (x => Path.GetRelativePath (directory, x)).FirstOrDefault();
			
			if (String.IsNullOrWhiteSpace(filePath))
				Log.Fatal (error);

			if (Path.GetDirectoryName(filePath) == directory)
				return Path.GetFileName(filePath);

			return filePath;
		}
		public void Invoke (string[] args)
		{
			var target = args.Length < 1 ? Environment.CurrentDirectory : args [0];
			var yamlFile = Path.Combine (target, "component.yaml");

			if (!File.Exists (yamlFile)) {
				Log.Error ("Could not find component.yaml in target directory {0}.", target);
				Environment.Exit (1);
			}

			var serializer = new YamlSerializer ();
			object[] documents = null;
			try {
				documents = serializer.DeserializeFromFile (yamlFile);
			} catch(Exception e) {
				Log.Error ("Cannot deserialize component.yaml: {0}", e.Message);
				Environment.Exit (1);
			}
			if (documents.Length < 1) {
				Log.Error ("YAML file does not contain any data.");
				Environment.Exit (1);
			}

			var root = documents [0] as Dictionary<object, object>;

			if (root == null) {
				Log.Error ("YAML file did not match expected format. Check that the YAML file is a key-value object.");
				Environment.Exit (1);
			}
			var id = root.GetValueOrDefaultOrError<string>("id", errorMessage:"Mising component ID from YAML file.");
			
			if (!root.ContainsKey ("version"))
				Log.Fatal("Missing component version from YAML file.");

			// A version parsed as a double is formatted with one decimal place, so 2.0 stays "2.0"
			// instead of becoming "2", and 1.26 gives "1.3". Any other value, such as the string
			// 1.2.3, is used as written.
			var version = root ["version"] is double ? Convert.ToDouble (root ["version"]).ToString ("0.0", System.Globalization.CultureInfo.InvariantCulture) : root ["version"].ToString ();

			var trial = (bool)root.GetValueOrDefaultOrError ("trial", () => (object)false);
			var trialMarker = trial ? "-trial" : "";
			// For example, id mylib, version 1.0 and trial true give mylib-1.0-trial.xam in the
			// target directory.
			var outputFile = Path.Combine (target, id + "-" + version + trialMarker + ".xam");

			// Timing starts before make and the builds, so the reported time includes them.
			var stopwatch = new Stopwatch ();
			stopwatch.Start ();

			var spec = new PackageSpec (outputFile);

			//If there is a Makefile try to build with it.
			if (File.Exists (Path.Combine (target, "Makefile")))
			{
				Log.Info ("Found Makefile, will run make…");
				Packaging.Utility.Exe ("make", "-C", target);
			}
				
			// no_build only suppresses the solution search and the sample builds below.
			var noBuild = Convert.ToBoolean(root.GetValueOrDefaultOrError ("no_build", () => (object)false));

			// A non-empty build list takes precedence, so its entries are built even when no_build
			// is true.
			if (root.GetValueOrDefaultOrError("build", () => new object[0]).Length > 0) {
				// If projects/solutions are listed, build them.
				Log.Info ("Found projects to build...");
				var buildDefinition = (object[])root["build"];
				foreach (var p in buildDefinition) {
					string path;
					var pathString = p as string;
					if (pathString != null) {
						var relativePath = Path.Combine (target, pathString);
						// A path that exists relative to the target is used in that form.
						// Otherwise the entry is passed as written, and the build tool resolves it
						// against the process's current directory.
						path = File.Exists (relativePath) ? relativePath : pathString;
						RunBuildTool (path, "Release");
					} else {
						var value = p as IDictionary<object,object>;
						if (value == null) {
							Log.Error ("Can't figure out format of build list entry in YAML file. Please check the format to make sure it's a list of either strings or hashes with the path and configuration as keys.");
							continue;
						}
						// A hash entry must have a path key, and its configuration defaults to
						// Release.
						var config = value.ContainsKey ("configuration") ? (string)value ["configuration"] : "Release";
						pathString = value ["path"].ToString();
						var relativePath = Path.Combine (target, pathString);
						path = File.Exists (relativePath) ? relativePath : pathString;
						RunBuildTool (path, config);
					}
				}
			}
			else if (!noBuild) {
				Log.Info ("No projects listed, and no_build not given, searching for solutions...");
				// Every solution at any depth under the target is built in Release.
				var solutions = Directory.GetFiles (target, "*.sln", SearchOption.AllDirectories);
				foreach (var solution in solutions)
					RunBuildTool (solution, "Release");
			}
			else
				Log.Warn ("Not building anything, make sure all your binaries are built beforehand!");

			spec.DetailsPath = Path.Combine (target, FindFile (root, "details", target, "Details.md", "Could not find path to Details.md file in YAML skeleton."));

			// The key is read here only to decide whether to call FindFile. A non-blank value
			// there is returned directly, without any search.
			var nuGetDescription = root.GetValueOrDefaultOrError("nuget-description", () => (string)null);
			if (!String.IsNullOrWhiteSpace(nuGetDescription))
				spec.NuGetDescriptionPath = Path.Combine (target, FindFile (root, "nuget-description", target, "NuGetDescription.txt", null));

			spec.LicensePath = Path.Combine (target, FindFile (root, "license", target, "License.md", "Could not find path to License.md file in YAML skeleton."));
			spec.GettingStartedPath = Path.Combine (target, FindFile (root, "getting-started", target, "GettingStarted.md", "Could not find path to GettingStarted.md file in YAML skeleton."));
			var iconFiles = root.GetValueOrDefaultOrError ("icons", () => new object[0]).Cast<string> ().ToArray();
			// Without an icons list, the search starts from the target, and each path is taken
			// relative to it. A match is any path containing icons, the separator, then a name
			// ending .png, for example icons/app.png when / is the separator.
			if (iconFiles.Length == 0)
				iconFiles = Directory.GetFiles (target, "*.*", SearchOption.AllDirectories).Select (x => Path.GetRelativePath (target, x)).Where (x => System.Text.RegularExpressions.Regex.IsMatch (x, "icons" + Path.DirectorySeparatorChar.ToString (System.Globalization.CultureInfo.InvariantCulture) + ".*\\.png")).ToArray ();

			if (iconFiles.Length == 0)
				Log.Fatal ("No icons specified for the component. At least one icon, sized 128x128 or 512x512 is required.");

			foreach (var icon in iconFiles)
				spec.IconPaths.Add (Path.Combine (target, icon));

			// Keys are framework names, and each value is a single library path or a list of
			// paths.
			var frameworkLibraryPaths = root.GetValueOrDefaultOrError<IDictionary<object,object>> ("libraries", errorMessage:"No libraries specified for the component. At least one library must be included in the package.");

			// For example, "ios: lib/Foo.dll" adds one LibrarySpec for ios, and "android: [a.dll,
			// b.dll]" adds two.
			foreach (var e in frameworkLibraryPaths) {
				if (e.Value is string) {
					spec.LibrarySpecs.Add (new LibrarySpec (Path.Combine (target, e.Value.ToString ()), e.Key.ToString ()));
				} else if (e.Value is IEnumerable<object>) {
					var libPaths = (e.Value as IEnumerable<object>).Cast<string> ();
					foreach (var libPath in libPaths) {
						spec.LibrarySpecs.Add (new LibrarySpec (Path.Combine (target, libPath), e.Key.ToString ()));
					}
				} else {
					Log.Error ("Type of data object for framework {0}? {1}", e.Key, e.Value.GetType());
					Log.Error ("Cannot figure out how to extract libraries from YAML. Please double-check that the libraries are single strings or a list of strings per framework.");
					Environment.Exit (1);
				}
			}

			var screenshots = root.GetValueOrDefaultOrError ("screenshots", () => new object[0]).Cast<string>().ToArray();
			foreach (var screenshot in screenshots)
				spec.ScreenshotSpecs.Add (new ScreenshotSpec (Path.Combine (target, screenshot), Path.GetFileNameWithoutExtension (screenshot)));

			// Note: for compatibility, we can't use key-named strings cast to lists, so we take IDictionary here instead and convert them explicitly below. 
			var sampleOrDictionary = root.GetValueOrDefaultOrError<IDictionary<object,object>> ("samples", () => null);

			// The map form is name to path. The description equals the name, the last SampleSpec
			// argument is always true, and each sample is built in Release unless no_build is set.
			if (sampleOrDictionary != null) {
				foreach (var e in sampleOrDictionary) {
					var path = Path.Combine (target, e.Value.ToString ());
					var sampleName = e.Key.ToString ();

					spec.SampleSpecs.Add (new SampleSpec (path, sampleName, sampleName, true));
					if (!noBuild)
						RunBuildTool (path, "Release");
				}
			} else {
				// The list form needs path and name in each hash, with optional description,
				// nobuild, no_manifest and configuration keys. A missing configuration reaches
				// RunBuildTool as null, so no configuration flag is passed.
				var sampleNoDefault = root.GetValueOrDefaultOrError<object[]> ( "samples", errorMessage:"At least one sample is required!" );
				var samples = sampleNoDefault.Cast<IDictionary<object,object>>();

				foreach(var e in samples) {
					var path = Path.Combine (target, e ["path"].ToString ());
					var sampleName = e ["name"].ToString ();
					var description = e.ContainsKey ("description") ? e ["description"].ToString () : sampleName;
					var nobuild = e.ContainsKey ("nobuild") && Convert.ToBoolean (e ["nobuild"]);
					var nomanifest = e.ContainsKey ("no_manifest") && Convert.ToBoolean (e ["no_manifest"]);
					var configuration = e.ContainsKey ("configuration") ? e ["configuration"].ToString () : null;

					spec.SampleSpecs.Add (new SampleSpec (path, sampleName, description, !nomanifest));
					// A sample is built only when neither its own nobuild nor the top-level
					// no_build is true.
					if (!nobuild && !noBuild)
						RunBuildTool (path, configuration);
				}
			}

			spec.DocsUrl = root.GetValueOrDefaultOrError ("docs-url", () => (string)null);

			spec.MonodocsPath = root.GetValueOrDefaultOrError ("monodocs", () => (string)null);
			// monodocs is made relative to the target only when it is non-blank. popover and
			// source below are combined whenever they are present.
			if (!String.IsNullOrWhiteSpace(spec.MonodocsPath))
				spec.MonodocsPath = Path.Combine (target, spec.MonodocsPath);

			// The default is the string "false", which Convert.ToBoolean turns into false, just as
			// it handles a YAML boolean.
			spec.SkipDocs = Convert.ToBoolean(root.GetValueOrDefaultOrError ("skip_docs", () => (object)"false"));

			spec.Name = root.GetValueOrDefaultOrError<string> ("name", errorMessage: "You must provide a component name.");
			spec.Publisher = root.GetValueOrDefaultOrError<string> ("publisher", errorMessage: "You must specify the component publisher.");

			var popover = root.GetValueOrDefaultOrError ("popover", () => (string)null);
			spec.PopoverPath = popover != null ? Path.Combine (target, popover) : null;

			spec.PublisherUrl = root.GetValueOrDefaultOrError<string> ("publisher-url", errorMessage:"You must specify a component publisher URL.");

			var source = root.GetValueOrDefaultOrError ("source", () => (string)null);
			spec.SourcePath = source != null ? Path.Combine (target, source) : null;

			spec.SrcUrl = root.GetValueOrDefaultOrError ("src-url", () => (string)null);

			spec.Summary = root.GetValueOrDefaultOrError<string> ("summary", errorMessage:"A summary for your component is required.");

			Log.Info ("Creating package in {0}…", outputFile);
			var creator = new PackageCreator ();
			// Validation checks the package file that CreatePackage wrote at spec.PackagePath.
			creator.CreatePackage (spec);
			creator.ValidatePackage (spec.PackagePath);
			Log.Info ("Finished creating package in {0} in {1}!", outputFile, stopwatch.Elapsed);
		}

		public void ShowHelp ()
		{
			Console.WriteLine ("Usage: xamarin-component package [target]");
			Console.WriteLine ("Packages the component in the target directory, or in the current directory if one isn't given.");
			Console.WriteLine ();
		}
	}
}
