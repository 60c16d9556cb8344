/*
 * Collects the inputs for building one component package: text fields and file paths for docs and
 * metadata, plus lists of screenshots, icons, libraries and samples. PackagePath and the file name
 * derived from it are fixed when the object is constructed. The four lists start empty and can't
 * be replaced, so callers add entries to them. SkipDocs is a plain flag; nothing here reads it.
 */
using System.Collections.Generic;

namespace Xamarin.Components.Packaging.Creation
{
	public class PackageSpec
	{

		public	ComponentPackageFileName PackageFileName { get; private set; }

		public string PackagePath { get; private set; }

		public string PublisherUrl { get; set; }

		public string Name { get; set; }
		public string Publisher { get; set; }
		public string DocsUrl { get; set; }
		public string MonodocsPath { get; set; }
		public string SrcUrl { get; set; }
		public string PopoverPath { get; set; }
		public string Summary { get; set; }
		public string DetailsPath { get; set; }
		public string NuGetDescriptionPath { get; set; }
		public string LicensePath { get; set; }
		public string GettingStartedPath { get; set; }
		public string SourcePath { get; set; }

		public bool SkipDocs { get; set; }

		public List<ScreenshotSpec> ScreenshotSpecs { get; private set; }
		public List<string> IconPaths { get; private set; }
		public List<LibrarySpec> LibrarySpecs { get; private set; }
		public List<SampleSpec> SampleSpecs { get; private set; }

		public PackageSpec (string packagePath)
		{
			PackagePath = packagePath;
			PackageFileName = new ComponentPackageFileName (PackagePath);
			ScreenshotSpecs = new List<ScreenshotSpec> ();
			IconPaths = new List<string> ();
			LibrarySpecs = new List<LibrarySpec> ();
			SampleSpecs = new List<SampleSpec> ();
		}
	}
}
