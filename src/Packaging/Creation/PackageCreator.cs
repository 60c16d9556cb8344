/*
 * Builds a component package as a zip archive from a PackageSpec. CreatePackage deletes any old
 * file, then streams a generated Manifest.xml, the markdown and image assets, library binaries
 * with their companion files, sample solutions and the source tree into entries under the
 * package's root directory name, ending with documentation. Every file reaches the archive through
 * WriteFile or WriteEntry, which rewinds a stream and copies it as one entry. Sample projects are
 * rewritten so that project and HintPath references to packaged libraries become references into
 * the package, and the projects those references replaced are then dropped from the rewritten
 * .sln. Documentation comes either from a prepared monodoc folder or from the external mdoc tool
 * run on the first library that has an XML doc file beside it.
 */
using System;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using System.Xml;
using System.Text;
using System.Linq;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Globalization;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

namespace Xamarin.Components.Packaging.Creation
{
	public class PackageCreator
	{
		/// <summary>
		/// Extensions tried beside each library's base name; for Foo.dll, WriteLibrary adds
		/// Foo.dll, Foo.mdb, Foo.pdb, Foo.xml and Foo.config when each exists.
		/// </summary>
		static readonly string[] LibraryExtensionsToInclude = { ".dll", ".mdb", ".pdb", ".xml", ".config" };
		/// <summary>
		/// Matched against the bare name of each entry WriteDirectory visits, and a match skips a
		/// file or a whole subtree. Anchored patterns such as ^bin$ only hit that exact name,
		/// unanchored ones such as Thumbs\.db hit anywhere in the name, and ^\. drops every name
		/// starting with a dot.
		/// </summary>
		static readonly Regex[] IgnorePatterns = {
			new Regex (@"Thumbs\.db", RegexOptions.IgnoreCase | RegexOptions.Compiled),
			new Regex (@"^bin$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
			new Regex (@"^obj$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
			new Regex (@"^Debug$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
			new Regex (@"^Release$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
			new Regex (@"test\-results", RegexOptions.IgnoreCase | RegexOptions.Compiled),
			new Regex (@"TestResults", RegexOptions.IgnoreCase | RegexOptions.Compiled),
			new Regex (@"\.userprefs$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
			new Regex (@"\.suo$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
			new Regex (@"\.user$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
			new Regex (@"\.build$", RegexOptions.IgnoreCase | RegexOptions.Compiled),
			new Regex (@"^\.", RegexOptions.IgnoreCase | RegexOptions.Compiled),
			new Regex (@"\.DS_Store", RegexOptions.IgnoreCase | RegexOptions.Compiled),
			new Regex (@"\.DotSettings", RegexOptions.IgnoreCase | RegexOptions.Compiled),
			new Regex (@"\.pidb", RegexOptions.IgnoreCase | RegexOptions.Compiled),
			new Regex(@"^packages$", RegexOptions.IgnoreCase | RegexOptions.Compiled)
		};

		/// <summary>
		/// Captures the quoted .csproj path after a comma on a solution Project line, e.g.
		/// Project("{..}") = "App", "App\App.csproj", "{..}" yields App\App.csproj; lines that
		/// don't match are always copied.
		/// </summary>
		static readonly Regex SolutionProjectRegex = new Regex(@",\s*""(.*?\.csproj)""");

		/// <summary>
		/// Keys are upper-case type GUIDs as they appear in a project's ProjectTypeGuids, and
		/// values are library framework names that a sample project with that GUID may take
		/// references from. A project lists several GUIDs, so its allowed frameworks are the union
		/// over all keys it matches.
		/// </summary>
		static readonly Dictionary<string, string[]> GuidToLibraryShortnameMap = new Dictionary<string, string[]> {
			{"{EFBA0AD7-5A72-4C68-AF49-83D382785DCF}", new[] {"android", "mobile"}},
			{"{6BC8ED88-2882-458C-8E55-DFD12B67127B}", new[] {"ios", "mobile"}},
			{"{C089C8C0-30E0-4E22-80C0-CE093F111A43}", new[] {"wp7", "wp8", "mobile"}},
			{"{BC8A1FFA-BEE3-4634-8014-F334798102B3}", new[] {"winrt", "mobile"}},
			{"{786C830F-07A1-408B-BD7F-6EE04809D6DB}", new[] {"winrt", "mobile", "wp7", "wp8", "android", "ios"}},
		};

		/// <summary>
		/// Dropped from a project's GUID list before the map lookup in WriteSampleCsproj.
		/// </summary>
		static readonly string[] ExcludedTypeGuids = new[] {
			"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}"
		};

		public PackageCreator()
		{
			// MonoMac needs to be OrdinalIgnoreCase so it works with the Windows-converted .sln paths
			// do the same on Windows (although .NET may handle it for us)
			if (Platform.IsMac || Platform.IsWindows) {
				comparison = StringComparison.OrdinalIgnoreCase;
			} else {
				comparison = StringComparison.Ordinal;
			}
		}

		/// <summary>
		/// Used for the path prefix and file name comparisons in WriteSample and AssembliesMatch;
		/// set once in the constructor.
		/// </summary>
		readonly StringComparison comparison;

		/// <summary>
		/// Returns normally only if a ComponentPackage can be constructed from the path; any
		/// exception its constructor throws reaches the caller, and the instance is disposed
		/// straight away.
		/// </summary>
		public void ValidatePackage (string packagePath)
		{
			new ComponentPackage (packagePath).Dispose ();
		}

		public void CreatePackage (PackageSpec spec)
		{
			// An IOException while deleting the old package is ignored and the open below goes
			// ahead.
			try {
				if (File.Exists (spec.PackagePath))
					File.Delete (spec.PackagePath);
			} catch (IOException) {}
			
			// The zip stream is disposed before the file stream, so the archive is finished while
			// the file is still open.
			using (var fs = File.OpenWrite (spec.PackagePath)) {
				using (var zip = new ZipOutputStream (fs)) {
					// Entries follow a fixed order: manifest, markdown files, popover, icons,
					// screenshots, libraries, samples, source, then docs. Details, License and
					// GettingStarted have no emptiness check here, so an empty path fails in
					// WriteFile with "<name> must be specified."
					WriteManifest (zip, spec);
					
					WriteFile (zip, spec.PackageFileName.RootDirectoryName + "/component/Details.md", spec.DetailsPath);
					
					if (!string.IsNullOrEmpty (spec.NuGetDescriptionPath)) {
						WriteFile (zip, spec.PackageFileName.RootDirectoryName + "/component/NuGetDescription.txt", spec.NuGetDescriptionPath);
					}
					
					WriteFile (zip, spec.PackageFileName.RootDirectoryName + "/component/License.md", spec.LicensePath);
					WriteFile (zip, spec.PackageFileName.RootDirectoryName + "/component/GettingStarted.md", spec.GettingStartedPath);
					if (!string.IsNullOrEmpty (spec.PopoverPath))
						WriteFile (zip, spec.PackageFileName.RootDirectoryName + "/component/popover.png", spec.PopoverPath);
					
					string name;
					// Icon names are re-based on the package id from their first underscore, e.g.
					// with id mylib an icon logo_128x128.png becomes mylib_128x128.png; names
					// without an underscore are kept as they are.
					foreach (var icon in spec.IconPaths) {
						name = Path.GetFileName (icon);
						int loc = name.IndexOf ("_", StringComparison.Ordinal);
						if (loc >= 0) {
							name = spec.PackageFileName.Id + name.Substring (loc);
						}
						WriteFile (zip, spec.PackageFileName.RootDirectoryName + "/component/icons/" + name, icon);
					}
					
					foreach (var screenshot in spec.ScreenshotSpecs) {
						WriteScreenshot (zip, spec, screenshot);
					}
					
					foreach (var library in spec.LibrarySpecs) {
						WriteLibrary (zip, spec, library);
					}
					
					foreach (var sample in spec.SampleSpecs) {
						WriteSample (zip, spec, sample);
					}
					
					WriteSource (zip, spec);
					
					// A set MonodocsPath takes precedence; otherwise docs are generated from
					// library XML docs. Both paths return early when SkipDocs is set.
					if (!string.IsNullOrEmpty (spec.MonodocsPath))
						WriteMonodocs (zip, spec);
					else
						WriteMonodocsUsingXmldocs (zip, spec);
				}
			}
		}
		
		/// <summary>
		/// Builds Manifest.xml in memory and writes it as one entry. The format attribute is the
		/// highest known format number, a blank name falls back to the id, null publisher,
		/// publisher-url and summary become empty elements, and blank docs-url and src-url are left
		/// out.
		/// </summary>
		void WriteManifest (ZipOutputStream zipStream, PackageSpec spec)
		{
			var ms = new MemoryStream ();
			var srs = new XmlWriterSettings () { Indent = true, Encoding = Encoding.UTF8 };
			using (var xr = XmlWriter.Create (ms, srs)) {
				xr.WriteStartElement ("component");
				xr.WriteAttributeString ("format", ComponentManifest.KnownFormats.Max ().ToString (CultureInfo.InvariantCulture));
				xr.WriteAttributeString ("id", spec.PackageFileName.Id);
				
				var name = spec.Name;
				if (string.IsNullOrWhiteSpace (name))
					name = spec.PackageFileName.Id;
				
				xr.WriteElementString ("name", name);
				xr.WriteElementString ("publisher", spec.Publisher ?? "");
				xr.WriteElementString ("publisher-url", spec.PublisherUrl ?? "");
				
				if (!string.IsNullOrWhiteSpace (spec.DocsUrl))
					xr.WriteElementString ("docs-url", spec.DocsUrl);
				
				if (!string.IsNullOrWhiteSpace (spec.SrcUrl))
					xr.WriteElementString ("src-url", spec.SrcUrl);
				
				xr.WriteElementString ("version", spec.PackageFileName.Version);
				xr.WriteElementString ("summary", spec.Summary ?? "");
				
				if (spec.ScreenshotSpecs.Any ()) {
					xr.WriteStartElement ("screenshots");
					
					foreach (var screenshot in spec.ScreenshotSpecs) {
						xr.WriteStartElement ("img");
						xr.WriteAttributeString ("src", "screenshots/" + screenshot.FileName);
						xr.WriteAttributeString ("title", screenshot.Title);
						xr.WriteEndElement ();
					}
					
					xr.WriteEndElement ();
				}
				
				// The samples element is written whenever any samples exist, so it is empty if
				// none has WriteIntoManifest set. Each written sample id must pass
				// ComponentManifest.CheckSampleId, whose InvalidManifestException is replaced by a
				// message about solution names.
				if (spec.SampleSpecs.Any ()) {
					xr.WriteStartElement ("samples");
					
					foreach (var sample in spec.SampleSpecs.Where (ss => ss.WriteIntoManifest)) {
						try {
							ComponentManifest.CheckSampleId (sample.SampleId);
						} catch (InvalidManifestException) {
							throw new ApplicationException ("Sample solution names may contain only letters, digits, dashes, spaces, and full stops.");
						}

						xr.WriteStartElement ("sample");
						xr.WriteAttributeString ("id", sample.SampleId);
						xr.WriteElementString ("name", sample.Name);
						xr.WriteElementString ("summary", sample.Summary);
						xr.WriteEndElement ();
					}
					
					xr.WriteEndElement ();
				}
				
				xr.WriteEndElement ();
				// Flush pushes buffered XML into the memory stream before the writer is disposed;
				// WriteEntry then rewinds it to position zero.
				xr.Flush ();
			}
			
			WriteEntry (zipStream, spec.PackageFileName.RootDirectoryName + "/component/Manifest.xml", ms);
		}
		
		/// <summary>
		/// Checks the library spec, then copies the library and each companion file with the same
		/// base name found beside it into lib/&lt;framework&gt;/. A bare file name has an empty
		/// directory, so the current directory is searched instead.
		/// </summary>
		void WriteLibrary (ZipOutputStream zipStream, PackageSpec spec, LibrarySpec library)
		{
			if (string.IsNullOrEmpty (library.Framework))
				throw new ApplicationException ("Library framework must be specified.");
			
			if(string.IsNullOrEmpty (library.FilePath))
				throw new ApplicationException ("Library path must be specified.");
			
			if(!File.Exists (library.FilePath))
				throw new ApplicationException ("Library file does not exist: " + library.FilePath);
			
			var path = Path.GetDirectoryName (library.FilePath);
			
			if(string.IsNullOrWhiteSpace (path))
				path = Environment.CurrentDirectory;
			
			var nameWithoutExt = Path.GetFileNameWithoutExtension (library.FilePath);
			
			foreach (var ext in LibraryExtensionsToInclude) {
				var fileName = nameWithoutExt + ext;
				var filePath = Path.GetFullPath (Path.Combine (path, fileName));
				
				if (File.Exists (filePath))
					WriteFile (zipStream, spec.PackageFileName.RootDirectoryName + "/lib/" + library.Framework + "/" + fileName, filePath);
			}
		}
		
		void WriteScreenshot (ZipOutputStream zipStream, PackageSpec spec, ScreenshotSpec screenshot)
		{
			WriteFile (zipStream, spec.PackageFileName.RootDirectoryName + "/component/screenshots/" + screenshot.FileName, screenshot.FilePath);
		}
		
		/// <summary>
		/// Copies a sample solution's folder tree into samples/&lt;solution name&gt;/, keeping only
		/// files under directories that a Project line of the .sln points into and rewriting each
		/// .csproj on the way. The .sln itself is written last, without the projects that were
		/// replaced by packaged library references.
		/// </summary>
		void WriteSample (ZipOutputStream zipStream, PackageSpec spec, SampleSpec sampleSpec)
		{
			string solutionPath = sampleSpec.FilePath;

			if (string.IsNullOrEmpty (solutionPath))
				throw new ApplicationException ("Sample solution path must be specified.");
			
			if (Path.GetExtension (solutionPath).ToLowerInvariant () != ".sln")
				throw new ApplicationException ("Sample paths must point to solution files.");
			
			if (!File.Exists (solutionPath))
				throw new ApplicationException ("Sample solution does not exist: " + solutionPath);

			var outputPrefix = spec.PackageFileName.RootDirectoryName + "/samples/" + Path.GetFileNameWithoutExtension (solutionPath);

			// get all directories that the solution mentions
			string solutionRootDirectory = Path.GetDirectoryName (solutionPath);
			// For each line starting with "Project", the second comma-separated field is the
			// project path, and its directory becomes an include root, e.g. "Lib\Lib.csproj"
			// beside /s/App.sln gives /s/Lib. A Project line that does not split into exactly
			// three fields stops the package with an exception.
			var directoriesToInclude = File.ReadAllLines (solutionPath).AsParallel ()
				.Where (l => l.StartsWith ("Project", StringComparison.Ordinal))
				.Select ((line, lineNumber) => {
					var p = line.Split (new[] { ',' });
					if (p.Length != 3)
						throw new ApplicationException ("Sample solution has invalid project reference on line " + lineNumber + ".");
					var pn = p[1].Trim ().Trim ('"');
					if (!Platform.IsWindows)
						pn = pn.Replace ("\\", Path.DirectorySeparatorChar.ToString ());
					var pp = Path.Combine (solutionRootDirectory, pn);
					return Path.GetDirectoryName (pp);
				}).ToList ();

			// iterate over all the projects to exclude
			var projectsToExclude = new List<string> ();
			// The callback replaces WriteFile for every file WriteDirectory finds; ignored names
			// are filtered before it runs. projectsToExclude is filled as a side effect while
			// .csproj files are rewritten, so it is complete only after WriteDirectory returns,
			// which is why the .sln is written afterwards.
			WriteDirectory (zipStream, outputPrefix, Path.GetDirectoryName (solutionPath),
			                (zs, en, p) => {
				// special filtering: don't hit files in the .sln>Project entries (the sln is rewritten seperately), or the .xam output
				if (!directoriesToInclude.Any (dir => p.StartsWith (dir, comparison)))
					return;

				var fn = Path.GetFileName (p);
				var xamOutput = spec.PackageFileName.RootDirectoryName + ".xam";
				var solBaseName = Path.GetFileName (solutionPath);
				// Skips the solution file itself and a file named <root>.xam. The solution name is
				// compared with the instance comparison, while the .xam name is matched
				// case-sensitively.
				if (fn.Equals (solBaseName, comparison) || fn.Equals (xamOutput))
					return;

				// rewrite .csproj files, since they have path-specific data that isn't going to work in the new structure
				if (Path.GetExtension (p) == ".csproj") {
					var paths = WriteSampleCsproj (spec, zs, en, p);
					projectsToExclude.AddRange (paths);
				} else
					WriteFile (zs, en, p);
			});

			// rewrite the .sln file to exclude any projects that we decided to remove during the .csproj processing
			WriteSampleSolution (zipStream, outputPrefix + "/" + Path.GetFileName (solutionPath), solutionPath, projectsToExclude);
		}

		/// <summary>
		/// Copies the solution line by line into memory, dropping each Project block whose resolved
		/// full .csproj path is in projectsToExclude. Once such a Project line is seen, every line
		/// up to and including the next one that trims to EndProject is skipped.
		/// </summary>
		void WriteSampleSolution (ZipOutputStream zipStream, string entryName, string filePath, IEnumerable<string> projectsToExclude)
		{
			var ms = new MemoryStream ();
			var sw = new StreamWriter (ms, Encoding.UTF8);

			var dir = Path.GetDirectoryName (filePath);
			bool skipping = false;
			using (var sd = new StreamReader (filePath)) {
				string line = sd.ReadLine ();
				while (line != null) {
					// handle skipping a project
					if (skipping) {
						if (line.Trim ().Equals ("EndProject", StringComparison.Ordinal))
							skipping = false;
						line = sd.ReadLine ();
						continue;
					}

					// check for a project
					var pm = SolutionProjectRegex.Match (line);
					if (pm.Success) {
						var projFile = pm.Groups [1].Value;
						var projFileNative = ConvertWindowsPathToNative (projFile);
						// Made absolute the same way WriteSampleCsproj builds its excluded paths,
						// so the two can be equal; Contains on the list is an exact,
						// case-sensitive match.
						var projPath = Path.GetFullPath (Path.Combine (dir, projFileNative));

						var projDir = projPath;
						if (projectsToExclude.Contains (projDir)) {
							skipping = true;
							line = sd.ReadLine ();
							continue;
						}
					}

					// if we didn't skip it, then write it
					sw.WriteLine (line);
					line = sd.ReadLine ();
				}
			}
			sw.Flush ();

			WriteEntry (zipStream, entryName, ms);
		}

		/// <summary>
		/// Rewrites one sample project into the given entry. Its ProjectTypeGuids decide which
		/// library frameworks it may reference, and HintPath and project references whose output is
		/// byte-identical to a packaged assembly become references into the package. Returns the
		/// absolute .csproj paths of replaced project references and of the projects those
		/// reference, so the caller can drop them from the solution.
		/// </summary>
		IEnumerable<string> WriteSampleCsproj (PackageSpec spec, ZipOutputStream zipStream, string entryName, string filePath)
		{
			var xws = new XmlWriterSettings () { Indent = true, Encoding = Encoding.UTF8 };
			var dir = Path.GetDirectoryName (Path.GetFullPath (filePath));
			var excludedProjectDirs = new List<string>();
			
			// parse the .csproj file
			var doc = new XmlDocument ();
			doc.Load (filePath);
			
			// figure out what kind of project this is by looking at the <ProjectTypeGuids>
			// get them, uppercase them, split them, and include only the ones we care about
			var gv = doc.DocumentElement.GetElementsByTagName ("ProjectTypeGuids").OfType<XmlElement>().FirstOrDefault ();
			// A project without a ProjectTypeGuids element stops the whole package build with an
			// exception.
			if (gv == null) {
				throw new ApplicationException (string.Format ("Could not look up project type GUIDs from {0}, it might be a broken project file.", filePath));
			}
			// Upper-casing lets the GUIDs equal the map keys; a list with {6bc8ed88-...} yields
			// the prefixes ios and mobile, and GUIDs without a key add nothing.
			var guids = gv.InnerText.ToUpperInvariant();
			var sgs = guids.Split (new [] { ';' });
			var validGuids = sgs.Except (ExcludedTypeGuids);
			var validLibraryPrefixes = validGuids.Where (tg => GuidToLibraryShortnameMap.ContainsKey (tg))
			                                     .SelectMany (tg => GuidToLibraryShortnameMap [tg])
			                                     .ToArray ();

			// first, check if there are any existing ref groups; if so that'll be the first we use when constructing our own
			XmlElement existingRefs = null;
			// The first ItemGroup that holds any Reference becomes the target for new references.
			foreach (var ig in doc.DocumentElement.GetElementsByTagName("ItemGroup").OfType<XmlElement> ()) {
				var innerrefs = ig.GetElementsByTagName ("Reference").OfType<XmlElement> ();
				if (innerrefs.Any ()) {
					existingRefs = ig;
					break;
				}
			}
			// Without such a group, a new ItemGroup is appended in the root element's XML
			// namespace, so it matches its sibling elements.
			if (existingRefs == null) {
				existingRefs = doc.CreateElement ("ItemGroup", doc.DocumentElement.NamespaceURI);
				doc.DocumentElement.AppendChild (existingRefs);
			}

			// grab all the library assemblies that are in the same directory as library.dll for comparison against this project's refs
			var libAsms = GetAllLibAssemblies (spec, entryName).ToList ();

			// handle references before project references
			RewriteBinaryReferences (existingRefs, dir, libAsms, existingRefs, doc, validLibraryPrefixes);

			// transform the .csproj dependencies
			foreach (var ig in doc.DocumentElement.GetElementsByTagName("ItemGroup").OfType<XmlElement> ()) {
				// fix ProjectReferences
				var prs = ig.GetElementsByTagName ("ProjectReference").OfType<XmlElement> ().ToList ();
				// prs is snapshotted with ToList so RemoveChild does not disturb the iteration.
				// The reference group had its HintPath references rewritten before this loop, so
				// only the other groups get RewriteBinaryReferences at the end of each pass.
				foreach (var pr in prs) {
					var relPath = pr.Attributes["Include"].Value;
					var relNativePath = ConvertWindowsPathToNative (relPath);
					var referencedProjectAbsolutePath = Path.GetFullPath (Path.Combine (dir, relNativePath));

					// now go over every output path for the referenced project and see if they match our package contents
					// if we find one, then this is a project reference we need to exclude
					var referencedProjectOutputPaths = GetCsprojOutputPaths(referencedProjectAbsolutePath).ToList();
					LibAssemblyRef referencedLibAsm = null;
					foreach (var o in referencedProjectOutputPaths) {
						referencedLibAsm = libAsms.FirstOrDefault (x => AssembliesMatch (o, x.Path) && validLibraryPrefixes.Contains (x.Spec.Framework));
						if (referencedLibAsm != null)
							break;
					}
					// The referenced project and its own project references are recorded for
					// removal from the .sln, and the project reference becomes a binary reference
					// in the shared reference group.
					if (referencedLibAsm != null) {
						excludedProjectDirs.Add (referencedProjectAbsolutePath);
						excludedProjectDirs.AddRange (GetCsprojIncludedProjects (referencedProjectAbsolutePath));
						ig.RemoveChild (pr);
						existingRefs.AppendChild (referencedLibAsm.CreateReferenceElement (doc));
					}
				}

				// rewrite binary references to point to the right place for the target framework if it already exists in the .xam package
				// it might even not be x-plat, so we need to leave that alone
				if (ig != existingRefs)
					RewriteBinaryReferences (ig, dir, libAsms, existingRefs, doc, validLibraryPrefixes);
			}
			
			// write the result
			var ms = new MemoryStream ();
			// doc.WriteTo and Flush fill the memory stream before WriteEntry rewinds and copies
			// it, while the writer is still open.
			using (var xw = XmlWriter.Create (ms, xws)) {
				doc.WriteTo (xw);
				xw.Flush ();
				WriteEntry (zipStream, entryName, ms);
			}

			// return the excluded project directories
			return excludedProjectDirs;
		}

		/// <summary>
		/// For each [HintPath] binary reference, try and point the reference to the corresponding file in the new .xam structure
		/// </summary>
		/// <param name="itemGroup">The ItemGroup to transform</param>
		/// <param name="projDir">The project directory</param>
		/// <param name="libAsms">All library assemblies in the .xam package</param>
		/// <param name="refsGroup">The ItemGroup that will hold the references</param>
		/// <param name="xdoc">The XmlDocument that is being rewritten</param>
		/// <param name="validLibraryPrefixes">Suffixes to be used to qualify the path hints, such as "ios", "android", "mobile", etc</param>
		void RewriteBinaryReferences (XmlElement itemGroup, string projDir, List<LibAssemblyRef> libAsms, XmlElement refsGroup, XmlDocument xdoc, string[] validLibraryPrefixes)
		{
			// Only references with a HintPath are considered, snapshotted so they can be removed
			// while iterating; the first HintPath of each is resolved against the project
			// directory before matching.
			var refsWithHints = itemGroup.GetElementsByTagName ("Reference").OfType<XmlElement> ().Where (r => r.GetElementsByTagName ("HintPath").Count > 0).ToList ();
			foreach (var r in refsWithHints) {
				var relPath = r.GetElementsByTagName ("HintPath").OfType<XmlElement> ().First ().InnerText.Trim ();
				var relNativePath = ConvertWindowsPathToNative (relPath);
				var binaryPath = Path.GetFullPath (Path.Combine (projDir, relNativePath));
				var libAsm = libAsms.FirstOrDefault (x => AssembliesMatch (x.Path, binaryPath) && validLibraryPrefixes.Contains (x.Spec.Framework));
				// A match is moved: removed from this group and replaced by a new reference
				// element in refsGroup. When both are the same group, the new element lands in
				// that same group.
				if (libAsm != null) {
					itemGroup.RemoveChild (r);
					refsGroup.AppendChild (libAsm.CreateReferenceElement(xdoc));
				}
			}
		}

		/// <summary>
		/// Determines whether or not two paths point to the same assembly by binary comparison
		/// Will never call it a match if the assembly names don't match (e.g. what directory they appear in is irrelevant)
		/// </summary>
		/// <param name="asmPath1">Assembly path 1</param>
		/// <param name="asmPath2">Assembly path 2</param>
		/// <returns><c>true</c> if this instance [is same assembly] the specified asmPath1 asmPath2; otherwise, <c>false</c>.</returns>
		bool AssembliesMatch (string asmPath1, string asmPath2)
		{
			// proceed only if the assembly names are the same
			var nameMatch = Path.GetFileName (asmPath1).Equals(Path.GetFileName (asmPath2), comparison);
			// Names compare under the instance comparison, so on Mac and Windows Lib.dll and
			// lib.dll pass this check.
			if (!nameMatch)
				return false;

			// make sure both files exist
			if (!File.Exists (asmPath1) || !File.Exists (asmPath2))
				return false;

			// md5 checksum both files
			var binary1hash = default(byte[]);
			var binary2hash = default(byte[]);

			// Both files are hashed with one MD5 instance, disposed when the method returns. Equal
			// hashes count as the same binary, so identical builds in different folders match.
			using var md5 = MD5.Create ();
			using (var fs = File.OpenRead (asmPath1)) {
				binary1hash = md5.ComputeHash (fs);
			}
			using (var fs = File.OpenRead (asmPath2)) {
				binary2hash = md5.ComputeHash (fs);
			}

			// return 'yes' if the checksums match
			return binary1hash.SequenceEqual (binary2hash);
		}

		/// <summary>
		/// Gets a list plausible library assemblies.
		/// </summary>
		/// <param name="spec">Specification.</param>
		/// <param name="entryName">Entry name.</param>
		IEnumerable<LibAssemblyRef> GetAllLibAssemblies(PackageSpec spec, string entryName)
		{
			// Entry names use '/', so on Windows they are turned into native separators before
			// splitting on Path.DirectorySeparatorChar below.
			if (Platform.IsWindows)
				entryName = entryName.Replace ('/', Path.DirectorySeparatorChar);

			// construct a relative path from where we are to the root of the "Component Designer.xam" folder inside the .xam
			var numLevels = entryName.Substring (entryName.IndexOf (Path.DirectorySeparatorChar) + 1).Split (new [] { Path.DirectorySeparatorChar }).Length - 1; // hassle: how many levels do we go down to the root of Component Designer.xam
			// numLevels counts the segments after the first separator minus one; for
			// Root/samples/App/App/App.csproj that is 4 - 1 = 3, giving ../../.. from the project
			// folder back to Root.
			var relativePathBackToRoot = Path.Combine (Enumerable.Repeat("..", numLevels).ToArray ());

			// iterate over all library specs (and within those libraries, all DLLs based on the path hint provided in the library spec)
			foreach (var l in spec.LibrarySpecs) {
				// Every .dll in each library's folder is yielded, not just the library itself,
				// each tagged with its library spec for the framework check. As an iterator, this
				// reads the folders only when enumerated.
				var libPath = Path.GetFullPath (l.FilePath);
				var relativeLibFolderPath = Path.GetDirectoryName (libPath);
				foreach (var dl in Directory.GetFiles(relativeLibFolderPath, "*.dll")) {
					yield return new LibAssemblyRef { Path = Path.GetFullPath (dl), Spec = l, RelativePath = relativePathBackToRoot };
				}
			}
		}

		
		/// <summary>
		/// Only backslashes change; where the separator is already a backslash, the path is
		/// returned as it is.
		/// </summary>
		static string ConvertWindowsPathToNative (string windowsPath)
		{
			return windowsPath.Replace ('\\', Path.DirectorySeparatorChar);
		}

		/// <summary>
		/// Returns the absolute paths of every ProjectReference in the given project, resolved
		/// against its folder; only one level of references is followed.
		/// </summary>
		static IEnumerable<string> GetCsprojIncludedProjects (string csprojPath)
		{
			var dir = Path.GetDirectoryName(Path.GetFullPath(csprojPath));
			var excludedDirs = new List<string> ();

			var doc = new XmlDocument ();
			doc.Load (csprojPath);
			foreach (var ig in doc.DocumentElement.GetElementsByTagName("ItemGroup").OfType<XmlElement> ()) {
				var prs = ig.GetElementsByTagName ("ProjectReference").OfType<XmlElement> ().ToList ();
				foreach (var pr in prs) {
					var relPath = pr.Attributes["Include"].Value;

					var relNativePath = ConvertWindowsPathToNative (relPath);
					var referencedProjectAbsolutePath = Path.GetFullPath (Path.Combine (dir, relNativePath));
					
					excludedDirs.Add (referencedProjectAbsolutePath);
				}
			}

			return excludedDirs;
		}

		/// <summary>
		/// Returns one candidate &lt;OutputPath&gt;/&lt;AssemblyName&gt;.dll for each distinct
		/// OutputPath across all PropertyGroups. The last AssemblyName found wins, and the
		/// dictionary merges repeated OutputPath values, so two groups with bin\Debug\ give a
		/// single path. A missing AssemblyName or OutputPath throws.
		/// </summary>
		static IEnumerable<string> GetCsprojOutputPaths (string csprojPath)
		{
			var doc = new XmlDocument ();
			doc.Load (csprojPath);
			string dir = Path.GetDirectoryName (csprojPath);

			string assemblyName = "";
			var outputPaths = new Dictionary<string,string> ();
			foreach (var pg in doc.DocumentElement.GetElementsByTagName("PropertyGroup").OfType<XmlElement> ()) {
				var an = pg.GetElementsByTagName ("AssemblyName").OfType<XmlElement> ().FirstOrDefault ();
				if (an != null)
					assemblyName = an.InnerText.Trim ();
				var op = pg.GetElementsByTagName ("OutputPath").OfType<XmlElement> ().FirstOrDefault ();
				if (op != null) {
					var opt = op.InnerText.Trim ();
					outputPaths[opt] = opt;
				}
			}

			if (string.IsNullOrEmpty (assemblyName)) {
				throw new ApplicationException ("Could not locate AssemblyName of " + csprojPath);
			}
			else if (outputPaths.Count == 0) {
				throw new ApplicationException ("Could not locate OutputPath of " + csprojPath);
			}
			else {
				// Backslashes in each output path are converted before joining with the project
				// folder, e.g. bin\Release\ becomes <dir>/bin/Release/Lib.dll on Mac.
				return outputPaths.Values.Select (rel => {
					var relWin = ConvertWindowsPathToNative (rel);
					var outputDir = Path.Combine (dir, relWin);
					var outputFile = Path.Combine (outputDir, assemblyName + ".dll");
					return outputFile;
				}).ToList ();
			}
		}

		/// <summary>
		/// Source is optional: an empty SourcePath writes nothing, otherwise the whole folder of
		/// the .sln is copied into src/, subject to the ignore patterns.
		/// </summary>
		void WriteSource (ZipOutputStream zipStream, PackageSpec spec)
		{
			string solutionPath = spec.SourcePath;
			
			if (string.IsNullOrEmpty (solutionPath))
				return;
			
			if (Path.GetExtension (solutionPath).ToLowerInvariant () != ".sln")
				throw new ApplicationException ("Source paths must point to solution files.");
			
			if (!File.Exists (solutionPath))
				throw new ApplicationException ("Source solution does not exist: " + solutionPath);
			
			var prefix = spec.PackageFileName.RootDirectoryName + "/src";

			WriteDirectory (zipStream, prefix, Path.GetDirectoryName (solutionPath));
		}
		
		/// <summary>
		/// Runs mdoc assemble over docPath with output named after the package id inside docPath
		/// itself, which is where WriteMonodocs looks for the .tree file again.
		/// </summary>
		void AssembleDocs (string docPath, PackageSpec spec)
		{
			Utility.Exe ("mdoc", "assemble", "--debug", "-o", Path.Combine (docPath, spec.PackageFileName.Id), docPath);
		}
		
		/// <summary>
		/// Uses a prepared monodoc folder: finds or assembles a .tree file, makes sure a .source
		/// file sits beside it, and packs the .source, .tree and .zip under the package id. It then
		/// exports an MSXDOC file from the first folder that contains index.xml and writes it as
		/// &lt;library name&gt;.xml under each library's framework folder.
		/// </summary>
		void WriteMonodocs (ZipOutputStream zipStream, PackageSpec spec)
		{
			if (spec.SkipDocs)
				return;
			
			string docPath = spec.MonodocsPath;
			
			string treeFile = Directory.GetFiles (docPath, "*.tree").FirstOrDefault ();
			
			if (treeFile == null) {
				Console.WriteLine ("No .tree file detected, will attempt to assemble docs from Monodoc-format XML docs.");
				AssembleDocs (docPath, spec);
				treeFile = Directory.GetFiles (docPath, "*.tree").FirstOrDefault ();
				if (treeFile == null) {
					string message = string.Format ("Failed to assemble docs--are you sure there are docs in {0}?", docPath);
					throw new ApplicationException (message);
				}
			}
			
			treeFile = Path.GetFullPath (treeFile);
			var sourceFile = Path.ChangeExtension (treeFile, ".source");
			
			// An existing .source file is kept; only a missing one is generated.
			if(!File.Exists (sourceFile))
				WriteSourceFile (sourceFile, spec);
			
			WriteFile (zipStream, spec.PackageFileName.RootDirectoryName + "/docs/" + spec.PackageFileName.Id + ".source", sourceFile);
			WriteFile (zipStream, spec.PackageFileName.RootDirectoryName + "/docs/" + spec.PackageFileName.Id + ".tree", treeFile);
			WriteFile (zipStream, spec.PackageFileName.RootDirectoryName + "/docs/" + spec.PackageFileName.Id + ".zip", Path.ChangeExtension (treeFile, ".zip"));
			
			// Export to MSXDOC as the mdoc ecma.xml isn't always compatible with the --allmembers slashdoc
			var searchDirectories = Directory.GetDirectories (docPath).Concat(new string[] { docPath });
			// Subfolders are searched before docPath itself, in the order Directory.GetDirectories
			// returns them.
			string firstDirectoryWithIndex = searchDirectories.FirstOrDefault (d => File.Exists (Path.Combine (d, "index.xml")));

			if (firstDirectoryWithIndex == null)
				throw new ApplicationException ("Could not find index.xml");

			// The temp file is deleted in the finally block whether the export and the copies
			// succeed or throw.
			var outputFile = Path.GetTempFileName ();
			try {
				Utility.Exe ("mdoc", "export-msxdoc", "--debug", firstDirectoryWithIndex, "-o", outputFile);

				foreach (var library in spec.LibrarySpecs)
					WriteFile (zipStream, spec.PackageFileName.RootDirectoryName + "/lib/" + library.Framework + "/" + Path.GetFileNameWithoutExtension (library.FilePath) + ".xml", outputFile);
			} finally {
				File.Delete (outputFile);
			}
		}
		
		/// <summary>
		/// Writes the monodoc .source descriptor: a components node under libraries, a node for
		/// this package under it, and an ecma source whose base file and path are the package id.
		/// </summary>
		void WriteSourceFile (string path, PackageSpec spec)
		{
			var xws = new XmlWriterSettings () { Indent = true, Encoding = Encoding.UTF8 };
			
			using (var fs = File.OpenWrite (path))
			using (var xr = XmlWriter.Create (fs, xws)) {
				xr.WriteStartElement ("monodoc");
				
				xr.WriteStartElement ("node");
				xr.WriteAttributeString ("label", "Xamarin Components");
				xr.WriteAttributeString ("name", "components");
				xr.WriteAttributeString ("parent", "libraries");
				xr.WriteEndElement ();
				
				xr.WriteStartElement ("node");
				xr.WriteAttributeString ("label", spec.Name);
				xr.WriteAttributeString ("name", spec.PackageFileName.Id);
				xr.WriteAttributeString ("parent", "components");
				xr.WriteEndElement ();
				
				xr.WriteStartElement ("source");
				xr.WriteAttributeString ("provider", "ecma");
				xr.WriteAttributeString ("basefile", spec.PackageFileName.Id);
				xr.WriteAttributeString ("path", spec.PackageFileName.Id);
				xr.WriteEndElement ();
				
				xr.WriteEndElement ();
			}
		}
		
		/// <summary>
		/// Generates docs when no monodoc folder is given: takes the first library whose assembly
		/// and same-named .xml both exist, runs mdoc update into a temp folder, then mdoc assemble,
		/// and packs the resulting .source, .tree and .zip. If no library qualifies, nothing is
		/// written.
		/// </summary>
		void WriteMonodocsUsingXmldocs (ZipOutputStream zipStream, PackageSpec spec)
		{
			if (spec.SkipDocs)
				return;
			
			var libAssembliesAndSlashdocs = from l in spec.LibrarySpecs
				let p = Path.GetFullPath (l.FilePath)
					let d = Path.ChangeExtension (p, ".xml")
					where File.Exists (p) && File.Exists (d)
					select new { l.Framework, AssemblyPath = p, SlashdocPath = d };
			
			var codeLib = libAssembliesAndSlashdocs.FirstOrDefault ();
			
			if (codeLib == null) {
				return;
			}
			
			// A random suffix separates this temp folder from others with the same root name; the
			// finally block removes it with all its contents.
			var tempDir = Path.Combine (Path.GetTempPath (), spec.PackageFileName.RootDirectoryName + "-" + new Random ().Next ());
			
			try {
				Directory.CreateDirectory (tempDir);
				
				var androidDocPath = ".";
				var iosDocPath = ".";
				
				// Reference folders for mdoc's -L option; an empty string means none was found,
				// and an empty argument is passed in its place. On Mac the android folder is the
				// first platform folder in descending name order.
				if (Platform.IsMac) {
					androidDocPath = Directory.Exists ("/Developer/MonoAndroid/usr/lib/mandroid/platforms/") ? Directory.GetDirectories ("/Developer/MonoAndroid/usr/lib/mandroid/platforms/").OrderByDescending (d => d).First () : string.Empty;
					iosDocPath = Directory.Exists ("/Developer/MonoTouch/usr/lib/mono/2.1/") ? "/Developer/MonoTouch/usr/lib/mono/2.1/" : string.Empty;
				} else if (Platform.IsWindows) {
					var pf86 = Environment.GetFolderPath (Environment.SpecialFolder.ProgramFilesX86);
					var androidRef = Path.Combine (pf86, "Reference Assemblies", "Microsoft", "Framework", "MonoAndroid");
					var iosRef = Path.Combine (pf86, "Reference Assemblies", "Microsoft", "Framework", "MonoTouch");
					string dirSep = Path.DirectorySeparatorChar.ToString (CultureInfo.InvariantCulture);

					// Each folder name is parsed as a version after skipping the separator and one
					// more character, e.g. a folder v2.2 parses as 2.2, and the highest version is
					// taken.
					androidDocPath = Directory.GetDirectories (androidRef)
						.OrderByDescending (d => Version.Parse (d.Substring (d.LastIndexOf (dirSep, StringComparison.Ordinal) + 2)))
							.First ();
					iosDocPath = Directory.GetDirectories (iosRef)
						.OrderByDescending (d => Version.Parse (d.Substring (d.LastIndexOf (dirSep, StringComparison.Ordinal) + 2)))
							.First ();
				}
				var docDir = Path.Combine (tempDir, "en");
				
				Utility.Exe ("mdoc", "update", "--debug",
				             androidDocPath.Length > 0 ? "-L" + androidDocPath : string.Empty,
				             iosDocPath.Length > 0 ? "-L" + iosDocPath : string.Empty,
				             "--import=" + Path.GetFullPath (codeLib.SlashdocPath), 
				             "-o", docDir, Path.GetFullPath (codeLib.AssemblyPath));
				
				// The -o base here is tempDir/<id>, the same base the .tree and .zip are read from
				// below by changing the .source file's extension.
				Utility.Exe ("mdoc", "assemble", "--debug", "-f=ecma", "-o", Path.Combine (tempDir, spec.PackageFileName.Id), docDir);
				
				var sourceFile = Path.Combine (tempDir, spec.PackageFileName.Id + ".source");
				
				WriteSourceFile (sourceFile, spec);
				
				WriteFile (zipStream, spec.PackageFileName.RootDirectoryName + "/docs/" + spec.PackageFileName.Id + ".source", sourceFile);
				WriteFile (zipStream, spec.PackageFileName.RootDirectoryName + "/docs/" + spec.PackageFileName.Id + ".tree", Path.ChangeExtension (sourceFile, ".tree"));
				WriteFile (zipStream, spec.PackageFileName.RootDirectoryName + "/docs/" + spec.PackageFileName.Id + ".zip", Path.ChangeExtension (sourceFile, ".zip"));
				
			} finally {
				if (Directory.Exists (tempDir))
					Directory.Delete (tempDir, true);
			}
		}
		
		/// <summary>
		/// Per-file callback that WriteDirectory invokes; it matches WriteFile so WriteFile can be
		/// the default.
		/// </summary>
		delegate void WriteFileFunc (ZipOutputStream zipStream, string entryName, string filePath);
		
		/// <summary>
		/// Walks realDir recursively, mapping each path to an entry under entryDir joined with '/'.
		/// Names matching IgnorePatterns are skipped along with their whole subtree, every other
		/// file goes to writeFile, and empty folders produce no entries.
		/// </summary>
		void WriteDirectory (ZipOutputStream zipStream, string entryDir, string realDir, WriteFileFunc writeFile = null)
		{
			if (writeFile == null)
				writeFile = WriteFile;
			
			var entries = Directory.GetFileSystemEntries (realDir);
			
			foreach (var e in entries) {
				var name = Path.GetFileName (e);
				
				if (IgnorePatterns.Any (x => x.IsMatch (name)))
					continue;
				
				if (Directory.Exists (e))
					WriteDirectory (zipStream, entryDir + "/" + name, e, writeFile);
				else
					writeFile (zipStream, entryDir + "/" + name, e);
			}
		}
		
		/// <summary>
		/// Checks the path and copies the file as one entry; an empty path is reported by the
		/// entry's file name, e.g. "License.md must be specified."
		/// </summary>
		void WriteFile (ZipOutputStream zipStream, string entryName, string filePath)
		{
			if (string.IsNullOrEmpty (filePath))
				throw new ApplicationException (Path.GetFileName (entryName) + " must be specified.");
			
			if (!File.Exists (filePath))
				throw new ApplicationException ("File does not exist '" + filePath + "' when adding '" + entryName + "'.");
			
			using (var fs = File.OpenRead (filePath))
				WriteEntry (zipStream, entryName, fs);
		}
		
		[SuppressMessage ("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "1", Justification = "Done for the project.")]
		void WriteEntry (ZipOutputStream zipStream, string entryName, Stream entryStream)
		{
			// Flushed and rewound because callers pass memory streams they have just written,
			// whose position is at the end. Size is taken from the full length, and each entry is
			// stamped with the current UTC time.
			entryStream.Flush ();
			entryStream.Position = 0;
			
			var newEntry = new ZipEntry (entryName) {
				DateTime = DateTime.UtcNow,
				Size = entryStream.Length
			};
			
			zipStream.PutNextEntry (newEntry);
			
			entryStream.CopyTo (zipStream);
			zipStream.CloseEntry ();
		}
	}
}
