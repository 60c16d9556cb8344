/*
 * Pairs a library file path with a framework string, fixed at construction.
 */
namespace Xamarin.Components.Packaging.Creation {
    public class LibrarySpec {
        public string FilePath { get; private set; }
        public string Framework { get; private set; }

		public LibrarySpec (string path, string framework)
		{
			FilePath = path;
			Framework = framework;
		}
    }
}
