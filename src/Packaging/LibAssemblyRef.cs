/*
 * Turns one library assembly into an MSBuild Reference element for a project file.
 */
using System.Xml;
using System.IO;
using ICSharpCode.SharpZipLib.Zip;
using Xamarin.Components.Packaging.Creation;

namespace Xamarin.Components.Packaging
{
	public class LibAssemblyRef
	{
		public string Path {get;set;}
		public LibrarySpec Spec { get; set; }
		public string RelativePath { get; set; }

		public XmlElement CreateReferenceElement(XmlDocument xdoc)
		{
			// Both elements are created in the root element's namespace so they match the
			// project's MSBuild namespace. The hint path joins RelativePath, "lib", Spec.Framework
			// and the assembly's file name. Include is that file name without its extension.
			var hintPath = xdoc.CreateElement("HintPath", xdoc.DocumentElement.NamespaceURI);
			hintPath.AppendChild(xdoc.CreateTextNode(System.IO.Path.Combine(RelativePath, "lib\\", Spec.Framework, System.IO.Path.GetFileName (Path))));

			var reference = xdoc.CreateElement("Reference", xdoc.DocumentElement.NamespaceURI);
			reference.SetAttribute("Include", System.IO.Path.GetFileNameWithoutExtension(Path));
			reference.AppendChild(hintPath);
			
			return reference;
		}

		public override string ToString ()
		{
			return Path;
		}
	}
}
