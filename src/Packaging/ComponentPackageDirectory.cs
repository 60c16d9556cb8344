/*
 * Represents an unpacked component folder named "<id>-<version>", optionally followed by "-trial".
 * The constructor parses the folder name, loads component/Manifest.xml and requires the manifest's
 * ID and version to match the name. The other members build paths under the folder and inspect
 * lib/ for .dll files per target.
 */
using System;
using System.Xml.Linq;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Xamarin.Components.Packaging
{
	public class ComponentPackageDirectory
	{
		string id;
		string version;
		bool trial;

		public ComponentPackageDirectory (string path)
		{
			Path = path;

			// Parse directory name
			var name = System.IO.Path.GetFileName (path);
			// Only the last path segment is parsed, so a path ending in a separator yields an
			// empty name and fails.
			if (!TryParseUid (name, out id, out version, out trial)) {
				throw new ArgumentException ("Invalid directory name", "path");
			}

			// Load manifest
			var manifestPath = GetPath ("component", "Manifest.xml");
			if (!File.Exists (manifestPath)) {
				throw new Exception ("Manifest file is missing");
			}
			Manifest = ComponentManifest.FromFile (manifestPath);

			// Validate manifest
			if (Manifest.Id != Id || Manifest.Version != Version) {
				throw new Exception ("Manifest identity does not match directory name");
			}
		}

		/// <summary>
		/// Strips a case-insensitive "-trial" suffix and then splits at the last hyphen:
		/// "Foo-Bar-1.2-trial" gives id "Foo-Bar", version "1.2" and trial true. It returns false
		/// when no hyphen remains or the hyphen is first or last. The version text is not checked
		/// any further.
		/// </summary>
		public static bool TryParseUid (string name, out string id, out string version, out bool trial)
		{
			trial = false;
			if (name.EndsWith ("-trial", StringComparison.OrdinalIgnoreCase)) {
				trial = true;
				name = name.Remove (name.Length - "-trial".Length);
			}

			var i = name.LastIndexOf ('-');
			if (i <= 0 || i >= name.Length - 1) {
				id = null;
				version = null;
				return false;
			}
			id = name.Substring (0, i);
			version = name.Substring (i + 1);
			return true;
		}

		string GetPath (params string[] path)
		{
			// Combines the segments in the given order under Path, using the platform separator.
			return System.IO.Path.Combine (Path, System.IO.Path.Combine (path));
		}

		public bool HasDocs {
			get {
				var docs = GetPath ("docs");
				var source = GetPath ("docs", string.Format ("{0}.source", Id));
				var tree = GetPath ("docs", string.Format ("{0}.tree", Id));
				var zip = GetPath ("docs", string.Format ("{0}.zip", Id));
				// Docs count only if the docs folder and all three ID-named files exist.
				return Directory.Exists (docs) && File.Exists (source) && File.Exists (tree) && File.Exists (zip);
			}
		}

		public bool Trial {
			get { return trial; }
		}

		public string Path { get; private set; }
		public string Id {
			get { return id; }
		}
		public string Version {
			get { return version; }
		}
		public ComponentManifest Manifest { get; private set; }

		public string LicenseFilePath {
			get { return GetPath ("component", "License.md"); }
		}
		public string GettingStartedFilePath {
			get { return GetPath ("component", "GettingStarted.md"); }
		}
		public string DetailsFilePath {
			get { return GetPath ("component", "Details.md"); }
		}

		// Returns null if not found
		public IList<string> GetAssembliesForTarget (ComponentTarget target)
		{
			// Returns null either when the target has no directory name or when lib/<name> is
			// missing or holds no .dll file.
			var tfname = ComponentTargetUtility.ToDirectoryName (target);
			if (tfname != null) {
				var asms = GetAssemblies (GetPath ("lib", tfname));
				if (asms != null) {
					return asms;
				}
			}
			return null;
		}

		string[] GetAssemblies (string dir)
		{
			if (dir != null && Directory.Exists (dir)) {
				// Searches only the top level of the folder, so assemblies in subfolders are not
				// returned.
				var files = Directory.GetFiles (dir, "*.dll");
				if (files.Length > 0) {
					return files;
				}
			}
			return null;
		}

		static bool HasAssemblies (string dir)
		{
			return Directory.EnumerateFiles (dir, "*.dll").Any ();
		}

		public IEnumerable<ComponentTarget> GetSupportedTargets ()
		{
			// Lazily yields a target for each lib/ subfolder whose name maps to a target and that
			// holds at least one top-level .dll. Enumerating throws DirectoryNotFoundException
			// when lib/ is missing.
			foreach (var dir in Directory.EnumerateDirectories (GetPath ("lib"))) {
				var dirname = System.IO.Path.GetFileName (dir);
				var target = ComponentTargetUtility.FromDirectoryName (dirname);
				if (target == null || !HasAssemblies (dir)) {
					continue;
				}
				yield return target.Value;
			}
		}
	}
}
