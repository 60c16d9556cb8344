/*
 * Describes one sample by its file path, name and summary. SampleId is the file name without its
 * extension, e.g. "Demo" for samples/Demo.sln, and WriteIntoManifest defaults to true.
 */
using System.IO;

namespace Xamarin.Components
{
	public class SampleSpec
	{
		public string FilePath { get; private set; }
		public string Name { get; private set; }
		public string Summary { get; private set; }

		public string SampleId
		{
			get { return Path.GetFileNameWithoutExtension(FilePath); }
		}

		public bool WriteIntoManifest { get; private set; }

		public SampleSpec(string path, string name, string summary, bool writeIntoManifest = true)
		{
			FilePath = path;
			Name = name;
			Summary = summary;
			WriteIntoManifest = writeIntoManifest;
		}
	}
}
