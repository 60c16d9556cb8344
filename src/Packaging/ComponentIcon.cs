/*
 * Property bag describing one icon; it holds no logic or validation.
 */
namespace Xamarin.Components.Packaging
{
    public class ComponentIcon
    {
        public string ZipFilePath { get; set; }

        public int Size { get; set; }

        public bool Retina { get; set; }
    }
}
