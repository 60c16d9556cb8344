/*
 * Opens a .xam component package as a ZIP archive from a stream, a byte array or a file path,
 * checks its layout and metadata, and exposes the texts, icons, frameworks and flags it finds.
 * Each constructor snapshots the entry names into zipEntries, parses the package file name into
 * ComponentPackageFileName, and then calls Init. Init runs the checks in a fixed order, and any
 * failed check throws InvalidPackageException. The ZipFile stays open after construction so that
 * HasPopover, GetIcon and GetPopoverImage can read entries until Dispose closes it. The file-path
 * constructor also closes it if Init throws.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ICSharpCode.SharpZipLib.Zip;

namespace Xamarin.Components.Packaging
{
	/// <summary>
	/// A package represents an XAM file containing a component.
	/// </summary>
	[Serializable]
	public class ComponentPackage : IDisposable
	{
		#region Constants

		private const string MissingRootDirectory = "Package format is incorrect; root directory must be {0}.";

		#endregion
		#region Private variables

		/// <summary>
		/// Filled once by PopulateAvailableFrameworks with distinct folder names found directly
		/// under lib/.
		/// </summary>
		private List<string> frameworks = new List<string>();
		/// <summary>
		/// Filled by ValidateIcons with one entry per icon file, in archive order, including retina
		/// variants.
		/// </summary>
		private List<ComponentIcon> icons = new List<ComponentIcon>();
		/// <summary>
		/// Entry paths for the popover images; Init assigns them as its last step, so HasPopover
		/// relies on Init having completed.
		/// </summary>
		private string popoverImage;
		private string popoverImageRetina;

		/// <summary>
		/// Kept open for the object's lifetime because later getters read entries lazily from it.
		/// </summary>
		ZipFile zipFile;
		/// <summary>
		/// Entry names are read once in the constructor, and every prefix or existence scan in the
		/// checks runs over this array rather than over the archive.
		/// </summary>
		string[] zipEntries;

		/// <summary>
		/// Its RootDirectoryName is the prefix for every expected entry; for "Foo-1.2.xam" it is
		/// "Foo-1.2".
		/// </summary>
		ComponentPackageFileName name;

		#endregion

		#region Public Instance Properties (Manifest)

		public ComponentManifest Manifest { get; private set; }

		#endregion

		#region Public Instance Properties (file metadata)

		public string PackagePath { get; private set; }

		/// <summary>
		/// Gets the text of the complete license covering the component
		/// </summary>
		public string License { get; private set; }

		/// <summary>
		/// Gets the text of the Details content of the component
		/// </summary>
		public string Details { get; private set; }

		/// <summary>
		/// Gets an optional description for nuget users
		/// </summary>
		public string NuGetDescription { get; private set; }

		/// <summary>
		/// Gets a summary on how to get started with the extension
		/// </summary>
		public string GettingStarted { get; private set; }

		/// <summary>
		/// Returns whether the package has additional documentation included
		/// </summary>
		/// <value><c>true</c> if include docs; otherwise, <c>false</c>.</value>
		public bool IncludesDocs { get; private set; }

		/// <summary>
		/// Gets a value indicating whether this <see cref="ComponentPackage"/> has
		/// samples included.
		/// </summary>
		/// <value><c>true</c> if has samples; otherwise, <c>false</c>.</value>
		public bool HasSamples { get; private set; }

		/// <summary>
		/// Gets a value indicating whether this <see cref="ComponentPackage"/> has any
		/// source.
		/// </summary>
		/// <value><c>true</c> if has source; otherwise, <c>false</c>.</value>
		public bool HasSource { get; private set; }

		public bool HasPopover {
			get {
				// Both the standard and the @2x entry must exist, so a package with only one of
				// them reports no popover.
				return zipFile.GetEntry (popoverImage) != null && zipFile.GetEntry (popoverImageRetina) != null;
			}
		}

		#endregion

		#region Public Instance Properties (contents)

		/// <summary>
		/// Gets the available frameworks.
		/// </summary>
		/// <value>The available frameworks.</value>
		public IEnumerable<string> AvailableFrameworks { get { return frameworks.AsReadOnly (); } }

		/// <summary>
		/// Gets the ID of available samples.
		/// </summary>
		/// <value>The available samples.</value>
		public IEnumerable<string> ProvidedSamples { get { return Manifest.Samples.Select (s => s.Id); } }

		/// <summary>
		/// Gets the provided icons.
		/// </summary>
		/// <value>The provided icons.</value>
		public IEnumerable<ComponentIcon> ProvidedIcons { get { return icons.AsReadOnly (); } }

		#endregion

		#region Static Constructors

		/// <summary>
		/// Gets the directory containing a path inside a ZIP archive
		/// </summary>
		/// <returns>The zip directory name.</returns>
		/// <param name="filePath">A path.</param>
		static string GetZipDirectoryName (string filePath)
		{
			// Drops the last path segment and keeps a trailing slash: "Foo-1.2/src/Foo.sln" splits
			// into three parts and returns "Foo-1.2/src/". A path with no '/' returns "/".
			var parts = filePath.Split ('/');
			return String.Join ("/", parts.Take (parts.Length - 1)) + '/';
		}
		#endregion

		#region Initialization and extraction

		/// <summary>
		/// ValidateIcons requires at least one icon whose width equals one of these values.
		/// </summary>
		private static readonly int[] requiredIconSizes = new[] { 128, 512 };

		private void ExtractLicense ()
		{
			// The license is mandatory and is read whole from "<root>/component/License.md".
			var entry = zipFile.GetEntry (String.Join ("/", name.RootDirectoryName, "component", "License.md"));
			if (entry != null) {
				using (StreamReader reader = new StreamReader (zipFile.GetInputStream (entry))) {
					License = reader.ReadToEnd ();
				}
			} else {
				throw new InvalidPackageException ("Could not look up component license from package.");
			}
		}

		private void ExtractDetails ()
		{
			// Details.md under component/ is mandatory in the same way as the license.
			var entry = zipFile.GetEntry (String.Join ("/", name.RootDirectoryName, "component", "Details.md"));
			if (entry != null) {
				using (StreamReader reader = new StreamReader (zipFile.GetInputStream (entry))) {
					Details = reader.ReadToEnd ();
				}
			} else {
				throw new InvalidPackageException ("Could not look up component details information from package.");
			}
		}

		private void ExtractNuGetDescription ()
		{
			// The NuGet description is optional; when the entry is absent the property stays null
			// and no exception is raised.
			var entry = zipFile.GetEntry (String.Join ("/", name.RootDirectoryName, "component", "NuGetDescription.txt"));
			if (entry != null) {
				using (StreamReader reader = new StreamReader (zipFile.GetInputStream (entry))) {
					NuGetDescription = reader.ReadToEnd ();
				}
			}
		}

		private void ExtractGettingStarted ()
		{
			// GettingStarted.md is mandatory.
			var entry = zipFile.GetEntry (String.Join ("/", name.RootDirectoryName, "component", "GettingStarted.md"));
			if (entry != null) {
				using (StreamReader reader = new StreamReader (zipFile.GetInputStream (entry))) {
					GettingStarted = reader.ReadToEnd ();
				}
			} else {
				throw new InvalidPackageException ("Could not look up getting started information from package.");
			}
		}

		private void LoadAndCheckManifest (string expectedId, string expectedVersion, string expectedDirectoryName)
		{
			// Built from the directory argument rather than from name, so the caller decides which
			// root the manifest must sit in.
			var manifestPath = String.Join ("/", expectedDirectoryName, "component", "Manifest.xml");
			var entry = zipFile.GetEntry (manifestPath);
			if (entry == null) {
				throw new InvalidPackageException ("Could not find manifest, component package is not valid. " +
				"Expected '" + manifestPath + "'");
			}
			Manifest = ComponentManifest.FromStream (zipFile.GetInputStream (entry));

			// The check uses exact string equality, so for "Foo-1.2.xam" a manifest saying version
			// "1.2.0" or ID "foo" is rejected.
			if (Manifest.Id != expectedId || Manifest.Version != expectedVersion) {
				var messageString = string.Format (
					                    "Manifest does not match package name! Expected ID {0}, version {1}, got ID {2}, version {3}.",
					                    expectedId,
					                    expectedVersion,
					                    Manifest.Id,
					                    Manifest.Version);

				throw new InvalidPackageException (messageString);
			}
		}

		/// <summary>
		/// Every entry in the archive must start with the root directory followed by '/'; a single
		/// stray file fails the whole package.
		/// </summary>
		private void CheckAllEntriesAreRooted ()
		{
			// The prefix test ends with '/', so an entry under "Foo-1.2x/" does not pass for root
			// "Foo-1.2".
			var allRooted = zipEntries.All (x => x.StartsWith (name.RootDirectoryName + "/"));

			if (!allRooted) {
				throw new InvalidPackageException ("Not all entries in file are rooted in " + name.RootDirectoryName + ". " +
				"Check for cruft in your package.");
			}
		}

		private IEnumerable<string> GetLibrariesFromFramework (string framework)
		{
			var libPath = String.Join ("/", name.RootDirectoryName, "lib", framework + "/");
			// Picks .dll and .exe entries anywhere below lib/<framework>/, including nested
			// folders, using an ordinal prefix test and a case-sensitive extension match.
			var assemblies = zipEntries.Where (x => x.StartsWith (libPath, StringComparison.Ordinal) && new[] { ".dll", ".exe" }.Contains (Path.GetExtension (x))).ToArray ();

			if (!assemblies.Any ()) {
			} else {
				// This is an iterator, so nothing is extracted until the caller enumerates it.
				// Each assembly is written to the temp folder under its bare file name, so two
				// entries with the same name overwrite the same file.
				foreach (var assemblyPath in assemblies) {
					var fileName = Path.Combine (Path.GetTempPath (), Path.GetFileName (assemblyPath));

					using (var stream = zipFile.GetInputStream (zipFile.GetEntry (assemblyPath))) {
						using (var file = System.IO.File.Create (fileName))
							stream.CopyTo (file);
					}

					yield return fileName;
				}
			}
		}

		private static void CheckVersionIsValidVersionNumber (string expectedVersion)
		{
			Version outVersion;
			// Version.TryParse needs two to four numeric components, so "1.2" passes while "1" or
			// "1.2-beta" throw.
			if (!Version.TryParse (expectedVersion, out outVersion)) {
				throw new InvalidPackageException ("Package version is not a valid version number.");
			}
		}


		private void ValidateIcons ()
		{
			var iconFolderPath = String.Join ("/", name.RootDirectoryName, "component", "icons/");
			var hasProperIconSize = false;
			foreach (var accessor in zipEntries.Where (x => x.StartsWith (iconFolderPath))) {
				// Skips the folder entry itself.
				if (accessor == iconFolderPath)
					continue;

				var lastSep = accessor.LastIndexOf ('/');

				// Entries under icons/ always contain '/', so this mainly rejects entries ending
				// in '/', such as a subfolder inside icons/.
				if (lastSep <= 0 || lastSep >= accessor.Length - 1) {
					throw new InvalidPackageException ("ZIP file is bad, broken entries detected.");
				}

				var fileName = Path.GetFileNameWithoutExtension (accessor.Substring (lastSep + 1));

				// Uses the last underscore, so an ID that itself contains underscores still
				// parses.
				var sizeSeparatorOffset = fileName.LastIndexOf ("_");

				if (sizeSeparatorOffset < 0) {
					throw new InvalidPackageException ("Icon names must contain an underscore '_' followed by the dimensions of the icon. E.g., Component_512x512.png");
				}

				var actualName = fileName.Substring (0, sizeSeparatorOffset);

				// The '@' is searched only after the size separator, so an '@' inside the ID is
				// ignored.
				var retinaIndex = fileName.IndexOf ("@", sizeSeparatorOffset);

				string sizeString;
				if (retinaIndex == -1) {
					sizeString = fileName.Substring (sizeSeparatorOffset + 1);
				} else {
					sizeString = fileName.Substring (sizeSeparatorOffset + 1, retinaIndex - sizeSeparatorOffset - 1);
				}

				// Only the width before 'x' is kept; a non-numeric width makes the package invalid.
				int spaceIndex;
				if (!int.TryParse (sizeString.Split ('x').First (), out spaceIndex))
					throw new InvalidPackageException ("Icon names must contain an underscore '_' followed by the dimensions of the icon. E.g., Component_512x512.png");

				// Only the exact suffix "2x" marks a retina icon; any other text after '@' yields
				// a non-retina icon.
				var retina = retinaIndex == -1 ? false : fileName.Substring (retinaIndex + 1).Equals ("2x");

				// Compares against Manifest.Id, which is why Init loads the manifest before
				// validating icons.
				if (actualName != Manifest.Id) {
					throw new InvalidPackageException (string.Format ("Icon with mismatched ID found. Expected {0}, got {1}", Manifest.Id, actualName));
				}

				if (requiredIconSizes.Contains (spaceIndex)) {
					hasProperIconSize = true;
				}

				icons.Add (new ComponentIcon {
					Retina = retina,
					Size = spaceIndex,
					ZipFilePath = accessor
				});
			}

			if (!hasProperIconSize) {
				throw new InvalidPackageException ("The package does not provide any of the required icon sizes.");
			}
		}

		/// <summary>
		/// Source is optional. Once any entry starts with "&lt;root&gt;/src/", a .sln file must sit
		/// directly in src/; a solution inside a subfolder does not count.
		/// </summary>
		private void CheckIfHasSource ()
		{
			var sourcePath = String.Join ("/", name.RootDirectoryName, "src/");
			var sources = zipEntries.Where (x => x.StartsWith (sourcePath));

			if (sources.Any ()) {
				HasSource = true;

				if (!sources.Any (x => GetZipDirectoryName (x) == sourcePath && x.EndsWith (".sln"))) {
					throw new InvalidPackageException ("Package appears to include source, but does not include a solution file. Please add one, or remove the src folder if this is an accident.");
				}
			}
		}

		/// <summary>
		/// Each sample in the manifest must have "&lt;root&gt;/samples/&lt;id&gt;/&lt;id&gt;.sln"
		/// in the archive. A null manifest, a null sample list or an empty list leaves HasSamples
		/// false, which then throws below.
		/// </summary>
		void CheckIfHasSamples ()
		{
			var samplesPath = String.Join ("/", name.RootDirectoryName, "samples");

			if (Manifest == null || Manifest.Samples == null) {
				HasSamples = false;
			} else {
				foreach (var sample in Manifest.Samples) {
					var hasSample = zipEntries.Any (x => x.Equals (String.Join ("/", samplesPath, sample.Id, string.Format ("{0}.sln", sample.Id))));

					if (!hasSample) {
						throw new InvalidPackageException (string.Format ("Package claims to include sample with ID {0}, but no such sample was found.", sample.Id));
					}
				}

				HasSamples = Manifest.Samples.Any ();
			}

			if (!HasSamples) {
				throw new InvalidPackageException ("Package is required to have at least one sample.");
			}
		}

		/// <summary>
		/// When any entry starts with "&lt;root&gt;/docs", all three of &lt;id&gt;.source,
		/// &lt;id&gt;.tree and &lt;id&gt;.zip must exist there, named after the package ID from the
		/// file name.
		/// </summary>
		void CheckIfHasDocs ()
		{
			var docsPath = String.Join ("/", name.RootDirectoryName, "docs");
			var docs = zipEntries.Where (x => x.StartsWith (docsPath));
			if (docs.Any ()) {
				var source = zipFile.GetEntry (String.Join ("/", docsPath, string.Format ("{0}.source", name.Id)));
				var tree = zipFile.GetEntry (String.Join ("/", docsPath, string.Format ("{0}.tree", name.Id)));
				var zip = zipFile.GetEntry (String.Join ("/", docsPath, string.Format ("{0}.zip", name.Id)));

				if (source == null) {
					throw new InvalidPackageException ("Docs directory is present, but missing .source file.");
				} else if (tree == null) {
					throw new InvalidPackageException ("Docs directory is present, but missing .tree file.");
				} else if (zip == null) {
					throw new InvalidPackageException ("Docs directory is present, but missing .zip file.");
				}

				IncludesDocs = true;
			}
		}

		/// <summary>
		/// lib/ must hold at least one entry, and each entry below it must sit inside a framework
		/// folder.
		/// </summary>
		private void PopulateAvailableFrameworks ()
		{
			var libPath = String.Join ("/", this.name.RootDirectoryName, "lib/");
			var lib = zipEntries.Where (x => x.StartsWith (libPath));

			if (!lib.Any ()) {
				throw new InvalidPackageException ("Could not find lib directory, no binaries included in component package.");
			}

			// Each lib entry is cut down to its first segment after lib/, so
			// "Foo-1.2/lib/ios/a.dll" adds "ios"; Distinct removes repeats. An entry with no
			// further '/' makes the package invalid.
			this.frameworks.AddRange (lib.Where (x => x != libPath).Select (x => { var ret = x.Replace (libPath, String.Empty); if (ret.IndexOf ('/') == -1) throw new InvalidPackageException ("Library " + x + " must lie in a framework folder under lib."); return ret.Substring(0,ret.IndexOf('/')); }).Distinct ());
		}

		/// <summary>
		/// The order matters: the manifest must be loaded before the icon and sample checks that
		/// read Manifest.Id and Manifest.Samples. Each step throws on failure, so later state is
		/// never set for an invalid package.
		/// </summary>
		private void Init ()
		{
			CheckVersionIsValidVersionNumber (name.Version);
			CheckAllEntriesAreRooted ();
			LoadAndCheckManifest (name.Id, name.Version, name.RootDirectoryName);
			PopulateAvailableFrameworks ();
			ValidateIcons ();
			ExtractLicense ();
			ExtractDetails ();
			ExtractNuGetDescription ();
			ExtractGettingStarted ();
			CheckIfHasSource ();
			CheckIfHasSamples ();
			CheckIfHasDocs ();
			popoverImage = String.Join ("/", this.name.RootDirectoryName, "component", "popover.png");
			popoverImageRetina = String.Join ("/", this.name.RootDirectoryName, "component", "popover@2x.png");
		}

		#endregion

		/// <param name="size">Geometry</param>
		/// <param name="retina">If set to <c>true</c> retina.</param>
		public byte[] GetIcon (int size, bool retina = false)
		{
			// Matches the exact width and retina flag and returns the first such icon in archive
			// order, or null when none matches.
			var icon = ProvidedIcons.FirstOrDefault (ico => ico.Size == size && ico.Retina == retina);
			if (icon == null) {
				return null;
			}

			var selectedIcon = icon.ZipFilePath;
			var entry = zipFile.GetEntry (selectedIcon);
			// Reads the whole entry into memory and returns a copy of the bytes.
			using (var s = zipFile.GetInputStream (entry)) {
				var ms = new MemoryStream ();
				s.CopyTo (ms);
				return ms.ToArray ();
			}
		}

		public byte[] GetPopoverImage (bool retina = false)
		{
			// Returns null unless both the standard and the retina popover exist, even when only
			// the other variant is missing.
			if (!HasPopover)
				return null;
			var popover = retina ? popoverImageRetina : popoverImage;
			var entry = zipFile.GetEntry (popover);
			using (var s = zipFile.GetInputStream (entry)) {
				var ms = new MemoryStream ();
				s.CopyTo (ms);
				return ms.ToArray ();
			}
		}



		/// <summary>
		/// The name is used only to parse the ID, version and root directory, so it must still end
		/// in .xam; PackagePath stays null for this constructor.
		/// </summary>
		public ComponentPackage (string name, Stream data)
		{
			if (data == null)
				throw new ArgumentNullException ("data");
			if (name == null)
				throw new ArgumentNullException ("name");

			zipFile = new ZipFile (data);
			zipEntries = zipFile.Cast<ZipEntry> ().Select (x => x.Name).ToArray ();

			this.name = new ComponentPackageFileName (name);

			Init ();
		}

		/// <summary>
		/// Wraps the bytes in a MemoryStream and defers to the stream constructor.
		/// </summary>
		public ComponentPackage (string name, byte [] data)
			: this (name, new MemoryStream (data))
		{
		}

		/// <summary>
		/// Initialize a new instance of <see cref="Xamarin.Components.Packaging.ComponentPackage"/> from the
		/// specified file.
		/// </summary>
		/// <param name="file">The path to the package file to initialize from.</param>
		public ComponentPackage (string file)
		{
			if (file == null) {
				throw new ArgumentNullException ("file");
			}

			// Set before the existence check, so it holds the given path even when that check
			// throws.
			PackagePath = file;

			if (!File.Exists (file)) {
				throw new FileNotFoundException ("Component package file could not be found.", file);
			}

			// Opened outside the try block; once it is open, any failure in the entry scan, name
			// parsing or Init closes it before rethrowing.
			zipFile = new ZipFile (file);
			try {
				zipEntries = zipFile.Cast<ZipEntry> ().Select (x => x.Name).ToArray ();

				name = new ComponentPackageFileName (file);

				Init ();
			} catch {
				zipFile.Close ();
				throw;
			}
		}

		/// <summary>
		/// Closes the package file.
		/// </summary>
		public void Dispose ()
		{
			// Closes the archive, after which GetIcon, GetPopoverImage and HasPopover can no
			// longer read entries.
			zipFile.Close ();
		}
	}
}
