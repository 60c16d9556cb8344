/*
 * Parses a package file name of the form "<id>-<version>.xam" or "<id>-<version>-trial.xam" into
 * its ID, version, trial flag and root directory name, and throws InvalidPackageException when the
 * name is malformed.
 */
using System;
using System.IO;

namespace Xamarin.Components.Packaging
{
	public class ComponentPackageFileName
	{
		public string Id {
			get;
			private set;
		}

		public string Version {
			get;
			private set;
		}

		public string RootDirectoryName {
			get;
			private set;
		}

		public bool Trial {
			get;
			private set;
		}

		public ComponentPackageFileName (string path)
		{
			// Lowercased before comparing, so ".XAM" is accepted.
			var extension = System.IO.Path.GetExtension (path).ToLowerInvariant ();

			if (extension != ".xam") {
				throw new InvalidPackageException ("Package file name is invalid. The package file name must have the extension .xam.");
			}

			var packageFileName = System.IO.Path.GetFileNameWithoutExtension (path);

			if (packageFileName.EndsWith ("-trial", StringComparison.OrdinalIgnoreCase)) {
				Trial = true;
				// Six is the length of "-trial".
				packageFileName = packageFileName.Remove (packageFileName.Length - 6);
			}

			// Splitting at the last hyphen lets the ID contain hyphens: "My-Comp-2.0.xam" gives Id
			// "My-Comp" and Version "2.0".
			var splitIndex = packageFileName.LastIndexOf ('-');

			if (splitIndex <= 0 || splitIndex >= packageFileName.Length - 1) {
				throw new InvalidPackageException ("Package file name is invalid. The package file name must be in the format <id>-<version>.xam.");
			}

			Id = packageFileName.Substring (0, splitIndex);
			// After one "-trial" suffix is removed, "Foo-trial-1.0-trial.xam" would yield ID
			// "Foo-trial", which this rejects.
			if (Id.EndsWith ("-trial", StringComparison.OrdinalIgnoreCase)) {
				throw new InvalidPackageException ("Package file name is invalid. The package ID must not end with '-trial'.");
			}

			Version = packageFileName.Substring (splitIndex + 1);

			// The trial suffix is left out, so "Foo-1.0-trial.xam" expects root folder "Foo-1.0".
			RootDirectoryName = String.Format ("{0}-{1}", Id, Version);
		}

		public override string ToString ()
		{
			return string.Format ("[ComponentPackageName: Id={0}, Version={1}, RootDirectoryName={2}, Trial={3}]", Id, Version, RootDirectoryName, Trial);
		}
	}
}
