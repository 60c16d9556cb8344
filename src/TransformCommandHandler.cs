/*
 * Converts Xamarin component packages into NuGet packages, each written beside its input as
 * <Id>.<Version>.nupkg. Invoke handles each path on its own: it opens the file both as a
 * ComponentPackage and as a zip, then fills a NuGet PackageBuilder with metadata, with library
 * files per target framework, with samples and with extra component files, and saves it. Entries
 * are first extracted into a scratch directory under the current directory, which is deleted at
 * the end. The three loaders share a didBreakEarly flag; a loader that fails deletes the scratch
 * directory and sets the flag, and Invoke then moves on to the next package without saving.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Mono.Options;
using Xamarin.Components.Packaging;
using ICSharpCode.SharpZipLib.Zip;
using NuGet;

namespace Xamarin.Components
{
	[CommandHandler ("transform", CommandDescription = "Transforms a Xamarin component package into a NuGet package.")]
	public class TransformCommandHandler : ICommandHandler
	{
		bool verbose;
		bool showHelp;
		string descFile;

		public string InvokedName {
			get;
			set;
		}

		OptionSet GetOptionSet ()
		{
			var optionSet = new OptionSet () {
				// Help.
				{ "h|help", "Show this message and exit", v => showHelp = v != null },
				{ "v|verbose", "Show additional information.", v => verbose = v != null },
				{ "d|description=", "Explicitly use specified description file for NuGet package description",
					d => descFile = d },
			};

			return optionSet;
		}

		public void Invoke (string[] args)
		{
			var p = GetOptionSet ();

			List<string> files = p.Parse(args);

			if (showHelp) {
				ShowHelp (p);
				return;
			}

			// With no positional paths, nothing is done beyond the error; each listed path that is
			// missing or unreadable is logged and skipped rather than stopping the run.
			if (files.Count < 1) {
				Log.Error ("Must provide at least one package to transform.");
				return;
			}

			foreach (var file in files) {
				if (!File.Exists (file)) {
					Log.Error ("{0} does not exist, skipping.", file);
					continue;
				}

				ComponentPackage package;

				try {
					package = new ComponentPackage (file);
				} catch (Exception exc) {
					Log.Error ("{0} is not a valid Xamarin component package: {1}. Skipping it.", 
						file, exc.Message);
					continue;
				}

				// Id "Foo" and Version "1.2" from /pkgs/foo.xam give /pkgs/Foo.1.2.nupkg; an
				// existing file there is overwritten by File.Create.
				string outputFilename = string.Format ("{0}.{1}.nupkg", package.Manifest.Id,
					package.Manifest.Version);
				string outputFile = Path.Combine (Path.GetDirectoryName (file), 
					outputFilename);

				Stream pakStream;

				try {
					pakStream = File.Create (outputFile);
				} catch (Exception exc) {
					Log.Error ("Could not write output to target path {0}: {1}", 
						outputFile, exc.Message);
					continue;
				}

				ZipFile source;

				try {
					source = new ZipFile (file);
				} catch (Exception exc) {
					Log.Error ("Could not open source file {0} for extraction: {1}", file, exc.Message);
					// The output stream is already open at this point and is not yet under a
					// using, so it is closed here by hand.
					pakStream.Dispose ();
					continue;
				}

				// The usings dispose the package, the output stream and the source zip on every
				// exit from this block, including the continue statements below.
				using (package)
				using (source)
				using (pakStream) {
					var pb = new PackageBuilder ();

					Verbose ("Creating package metadata.");
					PopulateNuGetPackageMetadata (package, pb, descFile);
					Verbose ("Populated metadata, going to populate files.");

					// Create a temporary directory for transformation
					string tempDir = Path.GetTempFileName ();

					// Since we now have a file, delete it and create a directory instead
					File.Delete (tempDir);

					// Create the directory under the current directory. NuGet's file resolver mangles
					// relative paths that it is handed, so the full path is passed on.
					tempDir = Path.GetFullPath (Path.GetFileName (tempDir));

					Directory.CreateDirectory (tempDir);

					// LoadLibrariesIntoNuGetPackage initialises the flag through out, while the
					// later loaders take it by ref and only ever set it to true, so the order of
					// these calls matters.
					bool didBreakEarly;
					LoadLibrariesIntoNuGetPackage (package, source, tempDir, pb, 
						out didBreakEarly);

					if (didBreakEarly)
						continue;

					LoadSamplesIntoNuGetPackage (package, source, tempDir, pb, 
						ref didBreakEarly);

					if (didBreakEarly)
						continue;

					LoadExtraComponentFilesIntoNuGetPackage (package, source, tempDir, pb,
						ref didBreakEarly);

					if (didBreakEarly)
						continue;

					Verbose ("Saving package.");

					try {
						// A save failure is only logged; the scratch directory is still removed
						// below.
						pb.Save (pakStream);
					} catch (Exception exc) {
						Log.Error ("Failed to save package to {0}: {1}", outputFile, exc.Message);
					}

					Verbose ("Done.");

					try {
						Directory.Delete (tempDir, true);
					} catch {
						Log.Warn ("Could not clean up temporary directory {0}", 
							tempDir);
					}
				}
			}
		}

		/// <summary>
		/// Copies every entry under &lt;Id&gt;-&lt;Version&gt;/component into
		/// &lt;tempDir&gt;/extra, leaving out Manifest.xml and directory entries, and adds the tree
		/// to the package under extras. Each .md file is also rendered with Sundown into a sibling
		/// .html file, so both get packaged; for example component/Details.md yields
		/// extra/Details.md and extra/Details.html.
		/// </summary>
		void LoadExtraComponentFilesIntoNuGetPackage (ComponentPackage pack, ZipFile zf, string tempDir, PackageBuilder pb,
			ref bool didBreakEarly)
		{
			Sundown.Markdown.Init ();
			string extrasPackPath = string.Format ("{0}-{1}/component", pack.Manifest.Id, pack.Manifest.Version);

			var extrasEntries = zf.Cast<ZipEntry> ().Where (ze => ze.Name.StartsWith (extrasPackPath));
			string extrasDir = Path.Combine (tempDir, "extra");
			Verbose ("Extracting extra Xamarin files.");

			foreach (ZipEntry item in extrasEntries) {
				// Strips the prefix and the leading slash, so foo-1.0/component/icons/a.png
				// becomes icons/a.png.
				var name = item.Name.Replace (extrasPackPath, string.Empty).TrimStart (new [] { '/' });
				var entryPath = Path.Combine (extrasDir, name);

				// Entries whose full path resolves outside the extras directory, for example
				// through .. segments, are logged and skipped instead of written.
				if (!IsInsideDirectory (extrasDir, entryPath)) {
					Log.Error ("Entry {0} lies outside the extraction directory, skipping.", item.Name);
					continue;
				}

				// The component manifest is left out of the extras, and folders come with their files.
				if (Path.GetFileName (name) == "Manifest.xml" || item.IsDirectory)
					continue;

				try {
					Directory.CreateDirectory (Path.GetDirectoryName (entryPath));
				} catch (Exception exc) {
					Log.Error ("Could not create extraction directory: {0}", exc.Message);

					try {
						Directory.Delete (tempDir, true);
					} catch {
						Log.Warn ("Could not clean up temporary directory {0}", 
							tempDir);
					}

					// A failure removes the whole scratch directory, so the flag makes both this
					// loader and Invoke stop instead of packaging a partial tree.
					didBreakEarly = true;
					break;
				}

				try {
					using (var source = zf.GetInputStream (item))
					using (var target = File.Create (entryPath))
						source.CopyTo (target);

					if (Path.GetExtension(name) == ".md") {
						// Convert to HTML
						using (var htmlFile = new StreamWriter(Path.ChangeExtension(entryPath, ".html")))
						{
							var source = File.ReadAllText(entryPath);
							var mdTransformer = new Sundown.Markdown(new Sundown.HtmlRenderer(new Sundown.HtmlRenderMode()), new Sundown.MarkdownExtensions
							{
								Autolink = true,
								FencedCode = true,
								LaxSpacing = true,
								NoIntraEmphasis = true,
								RelaxLineEndings = true,
								SpaceHeaders = false,
								Strikethrough = true,
								SuperScript = true,
								Tables = true
							});
							htmlFile.Write(mdTransformer.Transform(source));
						}
					}
				} catch (Exception exc) {
					Log.Error ("Could not extract sample files: {0}", exc.Message);
					try {
						Directory.Delete (tempDir, true);
					} catch {
						Log.Warn ("Could not clean up temporary directory {0}", 
							tempDir);
					}

					didBreakEarly = true;
					break;
				}
			}

			if (didBreakEarly)
				return;

			Verbose ("Populating extra files into package.");
			// The ** wildcard picks up everything under the extras directory recursively and keeps
			// the relative paths beneath the extras folder in the package.
			pb.PopulateFiles (string.Empty, new[] { 
				new ManifestFile {
					Source = Path.Combine (extrasDir, "**"),
					Target = "extras",
				}
			});
		}

		/// <summary>
		/// Works like the extras loader for entries under &lt;Id&gt;-&lt;Version&gt;/samples and
		/// places them under samples in the package, without the manifest filter or the Markdown
		/// conversion.
		/// </summary>
		void LoadSamplesIntoNuGetPackage (ComponentPackage pack, ZipFile zf, string tempDir, PackageBuilder pb,
			ref bool didBreakEarly)
		{
			string samplesPackPath = string.Format ("{0}-{1}/samples", pack.Manifest.Id, pack.Manifest.Version);

			var samplesEntries = zf.Cast<ZipEntry> ().Where (ze => ze.Name.StartsWith (samplesPackPath));
			string samplesDir = Path.Combine (tempDir, "samples");
			Verbose ("Extracting sample files.");

			foreach (ZipEntry item in samplesEntries) {
				var name = item.Name.Replace (samplesPackPath, string.Empty).TrimStart (new [] { '/' });
				var entryPath = Path.Combine (samplesDir, name);

				if (!IsInsideDirectory (samplesDir, entryPath)) {
					Log.Error ("Entry {0} lies outside the extraction directory, skipping.", item.Name);
					continue;
				}

				// Folders come with their files.
				if (item.IsDirectory)
					continue;

				try {
					Directory.CreateDirectory (Path.GetDirectoryName (entryPath));
				} catch (Exception exc) {
					Log.Error ("Could not create extraction directory: {0}", exc.Message);
					try {
						Directory.Delete (tempDir, true);
					} catch {
						Log.Warn ("Could not clean up temporary directory {0}", 
							tempDir);
					}

					didBreakEarly = true;
					break;
				}

				try {
					using (var source = zf.GetInputStream (item))
					using (var target = File.Create (entryPath))
						source.CopyTo (target);
				} catch (Exception exc) {
					Log.Error ("Could not extract sample files: {0}", exc.Message);
					try {
						Directory.Delete (tempDir, true);
					} catch {
						Log.Warn ("Could not clean up temporary directory {0}", 
							tempDir);
					}

					didBreakEarly = true;
					break;
				}
			}

			if (didBreakEarly)
				return;

			Verbose ("Populating sample files into package.");
			pb.PopulateFiles (string.Empty, new[] { 
				new ManifestFile {
					Source = Path.Combine (samplesDir, "**"),
					Target = "samples",
				}
			});
		}

		static void PopulateNuGetPackageMetadata (ComponentPackage pack, PackageBuilder pb, string descFile = null)
		{
			string description = string.Empty;

			if (!string.IsNullOrEmpty (descFile) && File.Exists (descFile))
				description = File.ReadAllText (descFile);
			else
				description = pack.NuGetDescription;

			if (string.IsNullOrEmpty(description))
				description = pack.Details;

			var metadata = new ManifestMetadata {
				Authors = pack.Manifest.Publisher,
				Copyright = pack.Manifest.Publisher,
				Description = description,
				Id = pack.Manifest.Id,
				Summary = pack.Manifest.Summary,
				Owners = pack.Manifest.Publisher,
				ProjectUrl = pack.Manifest.PublisherUrl,
				Title = pack.Manifest.Name,
				Version = pack.Manifest.Version
			};

			pb.Populate (metadata);
		}

		void LoadLibrariesIntoNuGetPackage (ComponentPackage pack, ZipFile zf, string tempDir, PackageBuilder pb,
			out bool didBreakEarly)
		{
			// Assume we exited normally.
			didBreakEarly = false;

			// Get all of the frameworks that we have available.
			foreach (var lib in pack.AvailableFrameworks) {
				Verbose ("Processing target framework {0}", lib);

				// Find all files that are in this framework.
				string pathInsideZip = pack.Manifest.Id + "-" + pack.Manifest.Version + "/lib/" + lib;
				var libEntries = zf.Cast<ZipEntry> ().Where (ze => ze.IsFile && ze.Name.StartsWith (pathInsideZip));

				// Where to put these inside the package.
				string packagePath;
				try {
					// An unknown framework name throws in GetTargetFramework and stops the whole
					// package, not just this framework.
					packagePath = "lib/" + GetTargetFramework (lib);
				} catch (ArgumentException exc) {
					Log.Error ("Could not repackage library: {0}", exc.Message);
					try {
						Directory.Delete (tempDir, true);
					} catch {
						Log.Warn ("Could not clean up temporary directory {0}", 
							tempDir);
					}

					didBreakEarly = true;
					break;
				}

				var manifestFiles = new List<ManifestFile> ();

				// For each file, copy it into the temporary directory.
				foreach (ZipEntry item in libEntries) {
					var fileName = Path.GetFileName (item.Name);
					Verbose ("Processing library {0} in target framework {1}", 
						fileName, lib);

					var tempFile = Path.Combine (tempDir, lib, fileName);

					try {
						Directory.CreateDirectory (Path.GetDirectoryName (tempFile));
					} catch (Exception exc) {
						Log.Error ("Could not extract library for repackaging: {0}", exc.Message);
						try {
							Directory.Delete (tempDir, true);
						} catch {
							Log.Warn ("Could not clean up temporary directory {0}", 
								tempDir);
						}

						didBreakEarly = true;
						break;
					}

					var packageFile = packagePath + "/" + fileName;

					try {
						using (var source = zf.GetInputStream (item))
						using (var target = File.Create (tempFile))
							source.CopyTo (target);
					} catch (Exception exc) {
						Log.Error ("Could not extract library for repackaging: {0}", exc.Message);
						try {
							Directory.Delete (tempDir, true);
						} catch {
							Log.Warn ("Could not clean up temporary directory {0}", 
								tempDir);
						}

						didBreakEarly = true;
						break;
					}

					manifestFiles.Add (new ManifestFile {
						Source = tempFile,
						Target = packageFile
					});

					Verbose ("Created manifest entry for library {0}, package path {1}",
						fileName, packageFile);
				}

				// The inner break only leaves the file loop, so the flag is checked again to leave
				// the framework loop too and to skip adding the partial file list.
				if (didBreakEarly)
					break;

				Verbose ("Populating {0} files into package.", manifestFiles.Count);

				pb.PopulateFiles (string.Empty, manifestFiles);
			}
		}

		static bool IsInsideDirectory (string baseDir, string path)
		{
			// Appending a separator keeps a sibling such as /tmp/x/extra2 from passing as inside
			// /tmp/x/extra. Both paths are made absolute first, so .. segments are resolved before
			// the ordinal prefix check.
			string fullBase = Path.GetFullPath (baseDir).TrimEnd (Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
				+ Path.DirectorySeparatorChar;
			return Path.GetFullPath (path).StartsWith (fullBase, StringComparison.Ordinal);
		}

		string GetTargetFramework (string lib)
		{
			// Matching is case-insensitive, so "iOS" and "ios" both map to MonoTouch10. "mobile"
			// maps to a portable profile covering several platforms, and any other name throws
			// ArgumentException.
			switch (lib.ToLowerInvariant ()) {
			case "ios":
				return "MonoTouch10";
			case "android":
				return "MonoAndroid10";
			case "winphone-7.0":
				return "WindowsPhone7";
			case "winphone-7.1":
				return "WindowsPhone71";
			case "winphone-8.0":
				return "WindowsPhone8";
			case "winphone-8.1":
				return "WindowsPhone81";
			case "win8":
				return "Windows8";
			case "mobile":
				return "portable-win+net45+wp80+MonoAndroid10+MonoTouch10";
			default:
				throw new ArgumentException (string.Format ("Unknown target framework {0}", lib));
			}
		}

		void Verbose (string message, params object[] fmt)
		{
			// Messages are dropped unless -v was given, and are then written through Log.Info.
			if (!verbose)
				return;
			Log.Info (message, fmt);
		}

		public void ShowHelp ()
		{
			ShowHelp (GetOptionSet ());
		}

		void ShowHelp (OptionSet optionSet)
		{
			Console.WriteLine ("Usage: xamarin-component transform [OPTIONS]+ [package-paths]+");
			Console.WriteLine ("Transform the given Xamarin component packages into NuGet packages.");
			Console.WriteLine ();
			Console.WriteLine ("Options:");
			optionSet.WriteOptionDescriptions (Console.Out);
		}
	}
}
