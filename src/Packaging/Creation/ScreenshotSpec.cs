/*
 * Pairs a screenshot's file path with its title; FileName is taken from the path on each read.
 */
using System.IO;

namespace Xamarin.Components.Packaging.Creation
{
	public class ScreenshotSpec
	{
		public string FilePath { get; private set; }
		public string Title { get; private set; }

		public string FileName
		{
			get { return Path.GetFileName(FilePath); }
		}

		public ScreenshotSpec(string path, string title)
		{
			FilePath = path;
			Title = title;
		}
	}
}
