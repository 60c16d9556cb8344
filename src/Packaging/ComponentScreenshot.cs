/*
 * Holds one screenshot entry read from a manifest element and builds its file path, optionally the
 * @2x variant. The constructor assigns through the property setters, so the ComponentManifest path
 * and length checks run however the values are set.
 */
using System;
using System.Xml.Linq;
using System.IO;

namespace Xamarin.Components.Packaging {
    public class ComponentScreenshot {
        string src, title;

        public static ComponentScreenshot FromElement (XElement el)
        {
            return new ComponentScreenshot (
                (string) ComponentManifest.GetRequiredAttribute (el, "src"),
                (string) ComponentManifest.GetRequiredAttribute (el, "title"));
        }

        public ComponentScreenshot (string source, string title)
        {
            Src = source;
            Title = title;
        }

        public string Src {
            get { return src; }
            set {
                // Only .png and .jpg sources pass this check.
                src = ComponentManifest.CheckPath (value, "screenshot", "src",
                    new string [] { ".png", ".jpg" });
            }
        }
        public string Title {
            get { return title; }
            set { title = ComponentManifest.CheckValueLength (value, "title", "screenshot", ComponentManifest.NameLength); }
        }

        public string GetFilePath (bool retina)
        {
            // Works on a copy, so src keeps its slash form.
            var path = src;
            // Since zip entries always use slashes for separators...
            if (Path.DirectorySeparatorChar == '\\')
                path = path.Replace ('/', '\\');

            if (retina) {
                var ext = Path.GetExtension (path);
                // Insert the @2x.
                path = path.Substring (0, path.Length - ext.Length) + "@2x" + ext;
            }

            return path;
        }
    }
}
