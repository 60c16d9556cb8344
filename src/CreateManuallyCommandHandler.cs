/*
 * Implements a hidden command that builds a component package from a PackageSpec assembled from
 * command-line options, an optional template package and interactive prompts. Invoke resets its
 * per-run fields, then parses options through BuildOptionSet, whose handlers write straight into
 * the spec and into the inPackage, interactive and showHelp fields. It then fills each property
 * still unset, either from the template's manifest and files pulled out of the template zip into a
 * temporary folder, or by prompting when interactive mode is on. PackageCreator then builds and
 * validates the package, and the extracted single files are deleted.
 */
using ICSharpCode.SharpZipLib.Zip;
using Mono.Options;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Serialization;
using Xamarin.Components.Packaging;
using Xamarin.Components.Packaging.Creation;

namespace Xamarin.Components
{
	[CommandHandler(
		"create-manually",
		CommandDescription = "Create a Xamarin component package manually.",
		Hidden = true)]
	public class CreateManuallyCommandHandler : ICommandHandler
	{
		/// <summary>
		/// Splits a sample description at the first period followed by whitespace; the lazy group
		/// stops there. For "Basic demo. Shows a list." group 1 is "Basic demo. " and group 2 is
		/// "Shows a list.". Text with no period followed by whitespace, such as "Demo.", does not
		/// match.
		/// </summary>
		static readonly Regex SampleDescriptionRegex = new Regex (@"(.*?\.\s)(.*)");
		/// <summary>
		/// Template package path from the in option. Invoke clears it before parsing, so a value
		/// from an earlier run never leaks into the next one.
		/// </summary>
		private string inPackage;

		public CreateManuallyCommandHandler ()
		{
		}

		public void ShowHelp ()
		{
			// The option set needs a spec to bind its handlers to. Only descriptions are written
			// here, so no handler runs and this spec is thrown away.
			var spec = new PackageSpec ("empty-1.0.xam");
			BuildOptionSet (spec).WriteOptionDescriptions (Console.Out);
		}

		// Not required by this command handler, but required by the interface.
		public string InvokedName { get; set; }	

		/// <summary>
		/// Both flags are set by option handlers during parsing and reset at the top of Invoke.
		/// </summary>
		bool showHelp = false;
		bool interactive = false;

		/// <summary>
		/// Turns one sample option into a SampleSpec. Name and summary are trimmed, so the name
		/// keeps its period but loses the trailing space. writeIntoManifest is true for the sample
		/// option and false for sample-no-manifest.
		/// </summary>
		static void ProcessSample (PackageSpec spec, string description, string path, bool writeIntoManifest)
		{
			// A failed match throws ArgumentException before anything is added to the spec.
			var match = SampleDescriptionRegex.Match (description);
			if (!match.Success) {
				throw new ArgumentException ("Bad sample description: The description must be at least two sentences. The first sentence becomes its name and the remaining sentences are used as its summary.");
			}

			var name = match.Groups [1].Value.Trim ();
			var summary = match.Groups [2].Value.Trim ();

			spec.SampleSpecs.Add (new SampleSpec (path, name, summary, writeIntoManifest));
		}

		/// <summary>
		/// Handlers only assign or append to the given spec and this instance's fields. Values are
		/// checked at parse time only for icon, whose bad names throw out of Parse. The plain
		/// strings become header lines in the help output. Two-value options pass the {0:...} value
		/// as their first argument and the {1:...} path as their second. Both website and
		/// publisher-url assign PublisherUrl, so whichever comes last on the command line wins.
		/// </summary>
		OptionSet BuildOptionSet (PackageSpec spec)
		{
			var ret = new OptionSet () {
				"Usage: xamarin-component create <path> [arguments]",
				"Builds a new package at <path>. The package must be named Name-Version.xam.",
				"Any properties that are not specified on the command line will be prompted for by the tool.",
				"",
				"Options:",
				{ "name=", "human readable {name}", name => spec.Name = name },
				{ "publisher=", "name of the {publisher}", publisher => spec.Publisher = publisher },
				{ "website=", "the publisher's {website}", website => spec.PublisherUrl = website },
				{ "publisher-url=", "the publisher's {website}", website => spec.PublisherUrl = website },
				{ "docs=", "a {URL} for any online documentation or support resources associated with the component", docs => spec.DocsUrl = docs },
				{ "monodoc=", "a {directory} that contains monodoc .tree, .zip, and .source files documenting the API", dir => spec.MonodocsPath = dir},
				{ "srcurl=", "a {URL} for an online source code repository (GitHub, etc.)", src => spec.SrcUrl = src },
				{ "summary=", "a {description} of the component (max 160 characters)", summary => spec.Summary = summary },
				{ "screenshot=", "an optional screenshot {1:path} and {0:title} to include (recommended size is 700x400)",
					(string title, string path) => spec.ScreenshotSpecs.Add (new ScreenshotSpec (path, title)) },
				{ "popover=", "an optional popover {image} (size is 320x200)", popover => spec.PopoverPath = popover },
				{ "details=", "{path} to Details.md file", details => spec.DetailsPath = details },
				{ "license=", "{path} to License.md file", license => spec.LicensePath = license },
				{ "getting-started=", "{path} to GettingStarted.md file", gettingStarted => spec.GettingStartedPath = gettingStarted },
				{ "icon=", "{path} to an icon file (e.g. Component_512x512.png)", icon => {
					// The backreference \1 forces both sizes to be equal. With an Id of Foo,
					// "Foo_512x512.png" matches and "Foo_512x256.png" does not. The pattern is not
					// anchored, so a directory prefix before the file name still matches.
					var regex = string.Format (@"{0}_(\d+)x\1\.png", spec.PackageFileName.Id);
					var desc = string.Format ("{0}_<size>x<size>.png", spec.PackageFileName.Id);

					if (!Regex.IsMatch (icon, regex)) 
						throw new InvalidPackageException ("Icon name does not match format. Expected format is " + desc + ", with a square size, but got " + icon);

					// Icons accumulate, so the option may be given several times.
					spec.IconPaths.Add (icon);
				}},
				{ "library=", "path to a {1:library} (DLL) and its {0:framework} ID (e.g. 'ios')",
					(string fx, string path) => spec.LibrarySpecs.Add (new LibrarySpec (path, fx)) },
				{ "sample=", "{1:path} to a sample solution and its {0:description}. The first sentence of the description is used as the sample's name and the remaining sentences are it summary.",
					(string description, string path) => {
						ProcessSample (spec, description, path, true);
					} },
				{ "sample-no-manifest=", "{1:path} to a sample solution and its {0:description}. This sample will not be written into the manifest file. The first sentence of the description is used as the sample's name and the remaining sentences are it summary.",
					(string description, string path) => {
						ProcessSample (spec, description, path, false);
					} },
				{ "source=", "{path} to the solution file of the component's source code", path => spec.SourcePath = path },
				{ "in=", "use existing {package} as a template to pre-fill information", @in => {
					// Only the path is stored here. Invoke opens it after parsing, and only if the
					// file exists.
					inPackage = @in;
				} },
				{ "interactive", "build the package interactively by answering questions", v => interactive = v != null },
				{ "help", "show this help", v => showHelp = v != null },
			};

			return ret;
		}

		/// <summary>
		/// Asks three questions in order and reports all answers through a single callback call.
		/// Only "y" or "yes" in any letter case sets keepLooping; any other answer ends the
		/// caller's loop.
		/// </summary>
		private static void PromptForScreenshotProperties(Action<string, string, bool> callback)
		{
			string title = null;
			string path = null;
			bool keepLooping = false;

			Utility.PromptForSimpleProperty("A title for this screenshot? ", (inTitle) => title = inTitle);
			Utility.PromptForSimpleProperty("The path to the screenshot?  ", (inPath) => path = inPath);

			Utility.PromptForSimpleProperty("Do you have more screenshots you wish to add? ", (inLoop) => {
				inLoop = inLoop.ToLower();
				keepLooping = inLoop.Equals("y") | inLoop.Equals("yes");
			});

			callback(title, path, keepLooping);
		}

		/// <summary>
		/// Same prompt-then-callback pattern as the screenshot prompts, for a framework ID and a
		/// library path.
		/// </summary>
		private static void PromptForLibraryProperties(Action<string, string, bool> callback)
		{
			string framework = null;
			string path = null;
			bool keepLooping = false;

			Utility.PromptForSimpleProperty("Which framework does this library belong to (ios, android, etc.)? ", (inFramework) => framework = inFramework);
			Utility.PromptForSimpleProperty("The path to the library? ", (inPath) => path = inPath);
			Utility.PromptForSimpleProperty("Do you have more libraries you wish to add? ", (inLoop) => {
				inLoop = inLoop.ToLower();
				keepLooping = inLoop.Equals("y") || inLoop.Equals("yes");
			});

			callback (framework, path, keepLooping);
		}

		/// <summary>
		/// Unlike ProcessSample, name and summary are asked separately here, so no sentence
		/// splitting applies.
		/// </summary>
		private static void PromptForSampleProperties(Action<string, string, string, bool> callback)
		{
			string path = null;
			string name = null;
			string summary = null;
			bool keepLooping = false;

			Utility.PromptForSimpleProperty("What is the path to the sample? ", x => path = x);
			Utility.PromptForSimpleProperty("The name of the sample? ", x => name = x);
			Utility.PromptForSimpleProperty("A summary for the sample? ", x => summary = x);

			Utility.PromptForSimpleProperty("Do you have more samples you wish to add? ", (inLoop) => {
				inLoop = inLoop.ToLower();
				keepLooping = inLoop.Equals("y") || inLoop.Equals("yes");
			});

			callback (path, name, summary, keepLooping);
		}

		/// <summary>
		/// Entry paths are built as "Id-Version/component/&lt;screenshotPath&gt;". For Id "foo",
		/// Version "1.0" and screenshot "shots/a.png", that gives "foo-1.0/component/shots/a.png".
		/// Invoke also uses this to fetch popover.png.
		/// </summary>
		private void ExtractScreenshotFromTemplatePackage (string inPackage, ComponentManifest inPackageManifest, string screenshotPath, string destinationPath)
		{
			// The convention for zip files is that the root directory is name-version, and all the component files are underneath.
			var root = String.Format ("{0}-{1}", inPackageManifest.Id, inPackageManifest.Version);
			var zipPath = String.Join ("/", root, "component", screenshotPath);

			ExtractFileFromTemplatePackage (inPackage, zipPath, destinationPath);
		}

		/// <summary>
		/// Fetches component/Details.md under the template's Id-Version root. A template lacking it
		/// makes ExtractFileFromTemplatePackage throw.
		/// </summary>
		private void ExtractDetailsFileFromPackage (string inPackage, ComponentManifest manifest, string temporaryDetailsPath)
		{
			var root = String.Format ("{0}-{1}", manifest.Id, manifest.Version);
			var zipPath = String.Join ("/", root, "component", "Details.md");
			ExtractFileFromTemplatePackage (inPackage, zipPath, temporaryDetailsPath);
		}

		/// <summary>
		/// Same as the Details helper, for component/GettingStarted.md.
		/// </summary>
		private void ExtractGettingStartedFileFromPackage (string inPackage, ComponentManifest manifest, string temporaryDetailsPath)
		{
			var root = String.Format ("{0}-{1}", manifest.Id, manifest.Version);
			var zipPath = String.Join ("/", root, "component", "GettingStarted.md");
			ExtractFileFromTemplatePackage (inPackage, zipPath, temporaryDetailsPath);
		}

		/// <summary>
		/// Same as the Details helper, for component/License.md.
		/// </summary>
		private void ExtractLicenseFileFromPackage (string inPackage, ComponentManifest manifest, string temporaryLicensePath)
		{
			var root = String.Format ("{0}-{1}", manifest.Id, manifest.Version);
			var zipPath = String.Join ("/", root, "component", "License.md");
			ExtractFileFromTemplatePackage (inPackage, zipPath,  temporaryLicensePath);
		}

		/// <summary>
		/// Copies every file entry whose name begins with zipPath into destinationPath and keeps
		/// each entry's relative sub-path. Directory entries are skipped; folders are made on
		/// demand instead.
		/// </summary>
		private void ExtractFilesFromTemplatePackage (string inPackage, string zipPath, string destinationPath)
		{
			using var package = new ZipFile (inPackage);
			var fullDestinationPath = Path.GetFullPath (destinationPath);
			// Appending the separator means a sibling such as "/tmp/x2" does not pass the prefix
			// test for "/tmp/x".
			var destinationPrefix = fullDestinationPath.EndsWith (Path.DirectorySeparatorChar.ToString (), StringComparison.Ordinal)
				? fullDestinationPath
				: fullDestinationPath + Path.DirectorySeparatorChar;
			foreach (ZipEntry entry in package.Cast<ZipEntry>().Where (x => x.Name.StartsWith (zipPath, StringComparison.Ordinal))) {
				// Exclude the zipPath directory itself
				if (entry.Name == zipPath + "/")
					continue;

				if (entry.IsDirectory)
					continue; // Ignore directories when using |ExtractFilesFromTemplatePackage|.

				// Strips the prefix. For zipPath "foo-1.0/lib/ios" and entry
				// "foo-1.0/lib/ios/a/b.dll" this gives "/a/b.dll". Trimming the slashes then
				// yields "a/b.dll" under the destination.
				var entryName = entry.Name.Replace (zipPath, "");
				var toExtractPath = Path.GetFullPath (Path.Combine (destinationPath, entryName.Trim ('/')));
				// The fully resolved path must stay under the destination folder; an entry
				// containing ".." segments that climbs out throws instead of being written.
				if (!toExtractPath.StartsWith (destinationPrefix, StringComparison.Ordinal)) {
					var message = "Invalid component package {0}, entry {1} points outside of {2}.";
					throw new InvalidPackageException (String.Format (message, inPackage, entry.Name, zipPath));
				}
				// Nested entries need their parent folders to exist before File.Create.
				var directory = Path.GetDirectoryName (toExtractPath);
				Directory.CreateDirectory (directory);
				// The zip is closed when this call ends; a later extraction reopens the archive
				// from disk, so each call reads it afresh.
				using (var stream = package.GetInputStream (entry)) {
					// Create truncates a file already at this path, so no old trailing bytes remain.
					using (var writeStream = File.Create (toExtractPath)) {
						int size = 2048;
						byte[] data = new byte [8192];
						// Read returns 0 only at the end of the entry, and each pass writes just
						// the bytes actually read.
						while ((size = stream.Read (data, 0, data.Length)) > 0) {
							writeStream.Write (data, 0, size);
						}
					}
				}
			}
		}

		/// <summary>
		/// Extracts one entry by its exact name inside the zip, creating the destination's parent
		/// folder and overwriting any existing file there.
		/// </summary>
		private void ExtractFileFromTemplatePackage (string inPackage, string pathInsideZip, string destinationPath)
		{
			using var package = new ZipFile (inPackage);
			var zipEntry = package.GetEntry (pathInsideZip);

			// A missing entry is reported as an invalid package rather than skipped, so a template
			// without a required file stops the whole run.
			if (zipEntry == null) {
				var message = "Invalid component package {0}, missing file {1}.";
				throw new InvalidPackageException (String.Format (message, inPackage, pathInsideZip));
			}

			var directory = Path.GetDirectoryName (destinationPath);
			Directory.CreateDirectory (directory);

			using (var stream = package.GetInputStream (zipEntry))
			using (var writeStream = File.Create (destinationPath)) {
				int size = 2048;
				byte[] data = new byte [8192];
				while ((size = stream.Read (data, 0, data.Length)) > 0) {
					writeStream.Write (data, 0, size);
				}
			}
		}

		/// <summary>
		/// Control follows a fixed order: reset, parse, possibly show help, load template, fill
		/// scalar properties, then extract or prompt for files and lists, and finally create,
		/// validate and clean up. Later steps rely on spec.PackageFileName.Id for temporary paths,
		/// so args[0] must be a valid package path.
		/// </summary>
		public void Invoke (string [] args)
		{
			ComponentPackage templatePackage = null;
			// The same handler instance may run more than once, and parsing only ever sets these
			// values, never clears them.
			inPackage = null;
			showHelp = false;
			interactive = false;

			if (args.Length < 1)
				throw new ArgumentException ("Expected <path> argument.");

			// The first argument is the package path; every remaining argument is parsed as an
			// option.
			var spec = new PackageSpec (args [0]);

			var opts = BuildOptionSet (spec);
			try {
				opts.Parse (args.Skip (1));
			} catch (OptionException e) {
				Console.Write ("xpkg: ");
				Console.WriteLine (e.Message);
				Console.WriteLine ("Try `xamarin-component create-manually --help' for more information.");
				throw new ArgumentException ("Bad argument", e.OptionName);
			}

			// Help returns before any template is opened or files are written.
			if (showHelp) {
				opts.WriteOptionDescriptions (Console.Out);
				return;
			}

			// Try to load the input template package from disk, if it was specified.
			if (inPackage != null && File.Exists (inPackage))
				templatePackage = new ComponentPackage (inPackage);

			// Every property below follows the same precedence. A command-line value wins, then
			// the template's value, then a prompt, but only in interactive mode. Otherwise the
			// property stays unset. A non-existent in path leaves templatePackage null and so
			// behaves like no template at all.
			if (spec.Name == null) {
				if (templatePackage == null) {
					if (interactive) {
						Utility.PromptForSimpleProperty ("What is the name of the component? ", (name) => spec.Name = name);
					}
				} else {
					spec.Name = templatePackage.Manifest.Name;
				}
			}

			if (spec.Publisher == null) {
				if (templatePackage == null) {
					if (interactive) {
						Utility.PromptForSimpleProperty ("Who is the publisher of this component? ", (publisher) => spec.Publisher = publisher);
					}
				} else {
					spec.Publisher = templatePackage.Manifest.Publisher;
				}
			}

			if (spec.PublisherUrl == null) {
				if (templatePackage == null) {
					if (interactive) {
						Utility.PromptForSimpleProperty ("What is this component's website? ", (website) => spec.PublisherUrl = website);
					}
				} else {
					spec.PublisherUrl = templatePackage.Manifest.PublisherUrl;
				}
			}

			if (spec.DocsUrl == null) {
				if (templatePackage == null) {
					if (interactive) {
						Utility.PromptForSimpleProperty ("Enter an (optional) URL for online documentation or additional support resources: ", 
							(docsUrl) => spec.DocsUrl = docsUrl, true);
					}
				} else {
					spec.DocsUrl = templatePackage.Manifest.DocsUrl;
				}
			}

			if (spec.Summary == null) {
				if (templatePackage == null) {
					if (interactive) {
						Utility.PromptForSimpleProperty ("Give a short (160 character maximum) summary for your component: ", (summary) => spec.Summary = summary);
					}
				} else {
					spec.Summary = templatePackage.Manifest.Summary;
				}
			}

			// Collects only single extracted files for deletion at the end; folders extracted for
			// libraries, samples and source are not recorded.
			var temporaryFiles = new List<string> ();
			if (!spec.ScreenshotSpecs.Any ()) {
				if (templatePackage == null) {
					if (interactive) {
						Utility.PromptForSimpleProperty ("Do you want to include any screenshots? ", (includeScreenshots) => {
							includeScreenshots = includeScreenshots.ToLower ();
							if (includeScreenshots.Equals ("yes") || includeScreenshots.Equals ("y")) {
								// The callback is built once and reused on each pass. It appends
								// the screenshot and copies the user's answer into loop, which
								// ends the while loop.
								Action<string, string, bool> callback = null;
								bool loop = true;
								while (loop) {
									if (callback == null)
										callback = (title, path, keepLooping) => {
											spec.ScreenshotSpecs.Add (new ScreenshotSpec (path, title));
											loop = keepLooping;
										};

									PromptForScreenshotProperties (callback);
								}
							}
						});
					}
				} else {
					// If there aren't any screenshots in the template project, Screenshots will be null, so set it to an emtpy
					// list to make it easier to handle.
					var templateScreenshots = templatePackage.Manifest.Screenshots ?? new List<ComponentScreenshot> ();
					spec.ScreenshotSpecs.AddRange (templateScreenshots.Select ((ss) => {
						var tempPath = Path.Combine (Path.GetTempPath (), spec.PackageFileName.Id, Path.GetFileName (ss.Src));
						ExtractScreenshotFromTemplatePackage (inPackage, templatePackage.Manifest, ss.Src, tempPath);
						temporaryFiles.Add (tempPath);

						return new ScreenshotSpec (tempPath, ss.Title);
					}));
				}
			} 

			if (spec.PopoverPath == null) {
				if (templatePackage == null) {
					if (interactive) {
						Utility.PromptForSimpleProperty ("Enter the path to an optional popover image (sized 320x200): ", (popover) => spec.PopoverPath = popover, true);
					}
				} else if (templatePackage.HasPopover) {
					var tempPath = Path.Combine (Path.GetTempPath (), spec.PackageFileName.Id, "popover.png");
					ExtractScreenshotFromTemplatePackage (inPackage, templatePackage.Manifest, "popover.png", tempPath);
					temporaryFiles.Add (tempPath);
					spec.PopoverPath = tempPath;
				}
			}

			if (spec.DetailsPath == null) {
				if (templatePackage == null) {
					if (interactive) {
						Utility.PromptForSimpleProperty ("Enter the path to a Details.md file: ", (details) => spec.DetailsPath = details);
					}
				} else  {
					// Unlike the popover, Details.md is always extracted from a template, so a
					// template missing it throws.
					var tempPath = Path.Combine (Path.GetTempPath (), spec.PackageFileName.Id, "Details.md");
					ExtractDetailsFileFromPackage (inPackage, templatePackage.Manifest, tempPath);
					temporaryFiles.Add (tempPath);
					spec.DetailsPath = tempPath;
				}
			}

			if (spec.GettingStartedPath == null) {
				if (templatePackage == null) {
					if (interactive) {
						Utility.PromptForSimpleProperty ("Enter the path to a GettingStarted.md file: ", (gettingStarted) => spec.GettingStartedPath = gettingStarted);
					}
				} else {
					var tempPath = Path.Combine (Path.GetTempPath (), spec.PackageFileName.Id, "GettingStarted.md");
					ExtractGettingStartedFileFromPackage (inPackage, templatePackage.Manifest, tempPath);
					temporaryFiles.Add (tempPath);
					spec.GettingStartedPath = tempPath;
				}
			}

			if (spec.LicensePath == null) {
				if (templatePackage == null) {
					if (interactive) {
						Utility.PromptForSimpleProperty ("Enter the path to a License.md file: ", (lic) => spec.LicensePath = lic);
					}
				} else {
					var tempPath = Path.Combine (Path.GetTempPath (), spec.PackageFileName.Id, "License.md");
					ExtractLicenseFileFromPackage (inPackage, templatePackage.Manifest, tempPath);
					temporaryFiles.Add (tempPath);
					spec.LicensePath = tempPath;
				}
			}

			// The interactive loop keeps asking until a blank or whitespace-only entry is given.
			// Every non-blank entry is added as an icon path.
			if (!spec.IconPaths.Any ()) {
				if (templatePackage == null) {
					if (interactive) {
						Console.WriteLine ("You must include at least one of the following icon sizes: 128x128, 512x512.");
						Action<string> callback = null;
						bool loop = true;
						while (loop) {
							if (callback == null)
								callback = (icon) => {
									if (string.IsNullOrWhiteSpace (icon)) {
										loop = false;
										return;
									}

									spec.IconPaths.Add (icon);
								};

							Utility.PromptForSimpleProperty ("Enter a path to an icon (or press enter to end the list): ", callback, true);
						}
					}
				} else {
					// Look for icons using the full template path because I don't trust dealing with relative paths.
					spec.IconPaths.AddRange (templatePackage.ProvidedIcons.Select ((icon) => {
						var iconFileName = Path.GetFileName (icon.ZipFilePath);
						if (spec.IconPaths.Any (i => Path.GetFileName (i).Equals (iconFileName))) {
							// Icon was already supplied on the command line.
							return null;
						}

						var tempPath = Path.Combine (Path.GetTempPath (), spec.PackageFileName.Id, iconFileName);
						var root = String.Format ("{0}-{1}", templatePackage.Manifest.Id, templatePackage.Manifest.Version);
						var zipPath = String.Join ("/", root, "component", "icons", iconFileName);
						ExtractFileFromTemplatePackage (inPackage, zipPath, tempPath);
						temporaryFiles.Add (tempPath);
						return tempPath;
					}).Where (i => !String.IsNullOrWhiteSpace (i)));
				}
			}

			// The libraries may have to be infered from the template path if none are specified.
			var libraryExtensions = new [] { ".dll", ".so", ".dylib" };
			if (!spec.LibrarySpecs.Any ()) {
				if (templatePackage == null) {
					if (interactive) {
						Console.WriteLine ("You must include at least one library in the component package.");
						Action<string, string, bool> callback = null;
						bool loop = true;
						while (loop) {
							if (callback == null)
								callback = (framework, path, keepLooping) => {
									spec.LibrarySpecs.Add (new LibrarySpec (path, framework));
									loop = keepLooping;
								};

							PromptForLibraryProperties (callback);
						}
					}
				} else {
					// Each framework folder "Id-Version/lib/<framework>" is unpacked to
					// <temp>/<Id>/lib/<framework>. Only top-level files are considered, because
					// GetFiles does not recurse.
					foreach (var framework in templatePackage.AvailableFrameworks) {
						var root = String.Format ("{0}-{1}", templatePackage.Manifest.Id, templatePackage.Manifest.Version);
						var toExtractPath = Path.Combine (Path.GetTempPath (), spec.PackageFileName.Id, "lib", framework);
						var zipPath = String.Join ("/", root, "lib", framework);
						ExtractFilesFromTemplatePackage (inPackage, zipPath, toExtractPath);
						foreach (var file in Directory.GetFiles (toExtractPath)) {
							// Skips a file whose name is already registered for the same
							// framework.
							if (spec.LibrarySpecs.Any (ls => Path.GetFileName (ls.FilePath) == Path.GetFileName (file)
							    && ls.Framework == framework))
								continue;
							if (!libraryExtensions.Contains (Path.GetExtension (file)))
								continue;

							spec.LibrarySpecs.Add (new LibrarySpec (file, framework));
						}
					}
				}
			}

			// The samples can be in the manifest of the component, but no sample may be
			// specified on the command line. Handle that by generating new sample specs
			// from the manifest.
			if (!spec.SampleSpecs.Any ()) {
				if (templatePackage == null) {
					if (interactive) {
						Console.WriteLine ("You must include at least one sample in the component package.");
						Action<string, string, string, bool> callback = null;
						bool loop = true;
						while (loop) {
							// As with screenshots and libraries, one callback both records the
							// sample and decides whether the prompt repeats.
							if (callback == null)
								callback = (path, name, summary, keepLooping) => {
									// true means that we will include this sample in the generated manifest file.
									spec.SampleSpecs.Add (new SampleSpec (path, name, summary, true));
									loop = keepLooping;
								};

							PromptForSampleProperties (callback);
						}
					}
				} else {
					// Each manifest sample is unpacked from "Id-Version/samples/<sample Id>" into
					// <temp>/<Id>/samples/<sample Id>. The solution is then assumed to be named
					// after the sample: Id "Demo" gives ".../samples/Demo/Demo.sln". Template
					// samples are always written into the manifest.
					foreach (var sample in templatePackage.Manifest.Samples) {
						var root = String.Format ("{0}-{1}", templatePackage.Manifest.Id, templatePackage.Manifest.Version);
						// The trailing separator makes the prefix test below reject siblings such
						// as "samples2".
						var samplesPath = Path.GetFullPath (Path.Combine (Path.GetTempPath (), spec.PackageFileName.Id, "samples")) + Path.DirectorySeparatorChar;
						var toExtractPath = Path.GetFullPath (Path.Combine (samplesPath, sample.Id));
						// A sample id such as ".." must not lead the extraction out of the samples folder.
						if (!toExtractPath.StartsWith (samplesPath, StringComparison.Ordinal))
							throw new InvalidPackageException (String.Format ("Invalid component package {0}, sample {1} points outside of the samples folder.", inPackage, sample.Id));
						var zipPath = String.Join ("/", root, "samples", sample.Id);
						ExtractFilesFromTemplatePackage (inPackage, zipPath, toExtractPath);
						spec.SampleSpecs.Add (new SampleSpec (Path.Combine (toExtractPath, sample.Id + ".sln"), sample.Name, sample.Summary, true));
					}
				}
			}

			// When the input package does not have a source directory specified, let the user know that, and give them the
			// option of filling it in manually. If the input package does specify a source directory, it's easier to just
			// reuse it and not ask the user again.
			if (spec.SourcePath == null) {
				if (templatePackage == null) {
					if (interactive) {
						Utility.PromptForSimpleProperty ("Do you want to include source with your component? ", (includeSource) => {
							// A null answer is treated as empty and so counts as "no".
							includeSource = (includeSource ?? string.Empty).ToLower ();

							if (includeSource.Equals ("y") || includeSource.Equals ("yes")) {
								Utility.PromptForSimpleProperty ("Enter the path to the solution file of your source: ", (sln) => spec.SourcePath = sln);
							}
						}, true);
					}
				} else if (templatePackage.HasSource) {
					// Source is unpacked from "Id-Version/src" into <temp>/<Id>/src, and the first
					// top-level file with exactly ".sln" as its extension becomes the source path.
					// First throws if there is none.
					var root = String.Format ("{0}-{1}", templatePackage.Manifest.Id, templatePackage.Manifest.Version);
					var toExtractPath = Path.Combine (Path.GetTempPath (), spec.PackageFileName.Id, "src");
					var zipPath = String.Join ("/", root, "src");
					ExtractFilesFromTemplatePackage (inPackage, zipPath, toExtractPath);
					spec.SourcePath = Directory.GetFiles (toExtractPath).First (x => Path.GetExtension (x).Equals (".sln"));
				}
			}

			var pkgCreator = new PackageCreator ();
			// Creation and validation run only after every property has been filled or left unset
			// above; the spec is passed as it stands.
			pkgCreator.CreatePackage (spec);

			// A validation failure prints a note and rethrows, so the package stays on disk and
			// the cleanup loop below does not run.
			try {
				pkgCreator.ValidatePackage (spec.PackagePath);
			} catch (Exception) {
				Console.WriteLine ("Package was created but had this error:");
				throw;
			}

			// Each deletion failure is printed and skipped, so one locked file does not stop the
			// rest or fail the command.
			foreach (var path in temporaryFiles) {
				try {
					File.Delete (path);
				} catch (Exception e) {
					Console.WriteLine ("Can't delete temporary screenshot from {0}.", path);
					Console.WriteLine (e);
				}
			}
		}
	}
}
