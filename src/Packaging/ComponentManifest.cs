/*
 * Loads a component manifest from XML and validates it. The root must be a `component` element
 * with a numeric format and an id, plus required name, publisher, version and summary children;
 * publisher-url, docs-url, src-url, screenshots and samples are optional. Parsing assigns through
 * validating property setters, so each value is checked as it is set and the first violation
 * throws `InvalidManifestException`. The static check helpers return the value they accept, so a
 * caller can validate and assign in one expression.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Xamarin.Components.Packaging
{
    public class ComponentManifest
    {
        /// <summary>
        /// Ids may contain only ASCII letters, digits, '-' and '.'. The anchored `*` pattern also
        /// accepts an empty string. `BadCharacters` is the complement and is used to locate the
        /// first offending character.
        /// </summary>
        const string SlugPattern = "^[a-zA-Z0-9-\\.]*$";
        static readonly Regex IdFormatRegex = new Regex (SlugPattern, RegexOptions.Compiled);
        static readonly Regex BadCharacters = new Regex ("[^a-zA-Z0-9-\\.]", RegexOptions.Compiled);

        /// <summary>
        /// Sample ids allow the same characters plus spaces.
        /// </summary>
        const string SampleSlugPattern = "^[a-zA-Z0-9-\\. ]*$";
        static readonly Regex SampleIdFormatRegex = new Regex (SampleSlugPattern, RegexOptions.Compiled);
        static readonly Regex SampleBadCharacters = new Regex ("[^a-zA-Z0-9-\\. ]", RegexOptions.Compiled);

        /// <summary>
        /// Maximum lengths in characters enforced through `CheckValueLength`: summary uses
        /// `SummaryLength`, while name and publisher use `NameLength`.
        /// </summary>
        internal const int SummaryLength = 160;
        internal const int NameLength = 80;
        /// <summary>
        /// Format versions that the `Format` setter accepts; only 1 is listed.
        /// </summary>
        internal static readonly int[] KnownFormats = new int[] { 1 };
        //&, ~, ;, %, #, @,!, *, ^, = and +

        static char[] allowedPathPunctuation = new char[] { '\'', '.', ',', ' ', '(', ')', '/', '-', '_' };

        int format = 1; // default to 1 if not specified.

        string id;
        string name;
        string publisher;
        string publisherUrl;
        string version;
        string summary;
        string docsUrl;
        string srcUrl;

        public int Format {
            get { return format; }
            // A value not in `KnownFormats` throws before it is stored, so `Format` only ever
            // holds a listed version.
            set { 
                if (Array.IndexOf (KnownFormats, value) < 0)
                    throw new InvalidManifestException (string.Format ("Unknown format version '{0}'.", value));
                format = value; 
            }
        }

        public string Id {
            get { return id; }
            set {
                // `CheckId` throws on null or on a disallowed character, leaving the previous id
                // unchanged.
                CheckId("component", value);
                id = value;
            }
        }

        public string Name {
            get { return name; }
            // Blank, whitespace-only or names longer than 80 characters throw; an accepted value
            // is stored without trimming.
            set { name = CheckValueLength (value, "name", "component", ComponentManifest.NameLength); }
        }

        public string Publisher {
            get { return publisher; }
            set { publisher = CheckValueLength (value, "publisher", "component", ComponentManifest.NameLength); }
        }

        public string PublisherUrl {
            get { return publisherUrl; }
            // Once assigned, a publisher URL must be a non-blank absolute URI. `FromXDocument`
            // only assigns it when the element is present, so an absent element leaves the field
            // null.
            set {
                if (string.IsNullOrWhiteSpace (value))
                    throw new InvalidManifestException ("publisher-url must be specified.");
                else if (!Uri.IsWellFormedUriString (value, UriKind.Absolute))
                    throw new InvalidManifestException ("If publisher-url is specified, it must be well formed.");

                publisherUrl = value;
            }
        }

        public string Version {
            get { return version; }
            set {
                Version tmp;

                // `System.Version` needs two to four numeric parts, so "1.2" passes while "1" or
                // "1.0-beta" throw. The original string is stored, not the parsed `Version`.
                if (!System.Version.TryParse (value, out tmp))
                    throw new InvalidManifestException ("Version must be parseable by System.Version.");
                
                version = value;
            }
        }

        public string Summary {
            get { return summary; }
            set { summary = CheckValueLength (value, "summary", "component", ComponentManifest.SummaryLength); }
        }

        public string DocsUrl {
            get { return docsUrl; }
            set {
                // Unlike `PublisherUrl`, null is accepted and clears the value; any other string
                // must be an absolute URI.
                if (value == null || Uri.IsWellFormedUriString (value, UriKind.Absolute))
                    docsUrl = value;
                else
                    throw new InvalidManifestException ("If docs-url is specified, it must be well formed.");
            }
        }

        public string SrcUrl {
            get { return srcUrl; }
            set {
                if (value == null || Uri.IsWellFormedUriString (value, UriKind.Absolute))
                    srcUrl = value;
                else
                    throw new InvalidManifestException ("If src-url is specified, it must be well formed.");
            }
        }

        /// <summary>
        /// Stays null when the manifest has no screenshots element. Otherwise `FromXDocument`
        /// assigns an array, which is fixed-size through this `IList`.
        /// </summary>
        public IList<ComponentScreenshot> Screenshots { get; set; }

        public IList<ComponentSample> Samples { get; set; }

        /// <summary>
        /// `FromFile` and `FromStream` both load the XML and pass the document to `FromXDocument`;
        /// malformed XML surfaces as the XML loader's exception, not as `InvalidManifestException`.
        /// </summary>
        public static ComponentManifest FromFile (string file)
        {
            XDocument doc = XDocument.Load (file);
            return FromXDocument (doc);
        }

        public static ComponentManifest FromStream (Stream s)
        {
            XDocument doc = XDocument.Load (s);
            return FromXDocument (doc);
        }

        /// <summary>
        /// Returns the first direct child with the given name, or throws naming both elements, e.g.
        /// "Child 'name' element missing from 'component' element."
        /// </summary>
        internal static XElement GetRequiredElement (XElement parent, string name)
        {
            if (parent.Element (name) is XElement element)
                return element;

            throw new InvalidManifestException (
                string.Format ("Child '{0}' element missing from '{1}' element.",
                    name, parent.Name));
        }

        internal static XAttribute GetRequiredAttribute (XElement parent, string name)
        {
            XAttribute attrib = parent.Attribute (name);
            if (attrib != null)
                return attrib;

            throw new InvalidManifestException (string.Format ("Attribute '{0}' missing from '{1}' element.",
                                                               name,
                                                               parent.Name));
        }

        /// <summary>
        /// Null is checked first because `Regex.IsMatch` throws on a null input. The reported
        /// position is one-based: "my_lib" gives invalid character `_' at position 3.
        /// </summary>
        internal static string CheckId (string elementName, string attributeValue)
        {
            if (attributeValue == null)
                throw new InvalidManifestException (string.Format ("The 'id' attribute on element '{0}' cannot be null.", elementName));
            else if (IdFormatRegex.IsMatch (attributeValue))
                return attributeValue;

            var badChar = BadCharacters.Match (attributeValue);
            throw new InvalidManifestException (string.Format ("The 'id' attribute on element '{0}' has invalid character `{1}' at position {2}.", elementName, badChar.Value, badChar.Index + 1));
        }

        /// <summary>
        /// Same validation for sample ids, with spaces also allowed and the same one-based position
        /// in the message.
        /// </summary>
        internal static string CheckSampleId (string attributeValue)
        {
            if (SampleIdFormatRegex.IsMatch (attributeValue))
                return attributeValue;

            var badChar = SampleBadCharacters.Match (attributeValue);
            throw new InvalidManifestException (
                string.Format ("The 'id' of a sample has an invalid character `{0}' at position {1}.", 
                    badChar.Value, badChar.Index + 1));
        }

        /// <summary>
        /// The value is accepted if any one extension passes. Otherwise the error from the first
        /// extension tried is thrown: with {".png", ".jpg"} and "a.gif", the message names ".png".
        /// </summary>
        internal static string CheckPath (string value, string elementName, string valueName, string [] extensions)
        {
            Exception lastError = null;

            foreach (var extension in extensions) {
                Exception thisError = null;
                if (TryCheckPath (value, elementName, valueName, extension, ref thisError))
                    return value;
                if (lastError == null)
                    lastError = thisError;
            }

            throw lastError;
        }

        internal static string CheckPath (string value, string elementName, string valueName, string extension)
        {
            Exception error = null;
            if (!TryCheckPath (value, elementName, valueName, extension, ref error))
                throw error;

            return value;
        }

        /// <summary>
        /// Characters are checked before the extension, so a path that fails both reports only the
        /// bad character. A null extension skips the extension check entirely.
        /// </summary>
        internal static bool TryCheckPath (string value, string elementName, string valueName, string extension, ref Exception error)
        {
            char badChar = '\0';
            int badCharPos = 0;
            bool badPath = DoesPathContainInvalidCharacters (value, ref badChar, ref badCharPos);
            if (badPath) {
                error = new InvalidManifestException (string.Format ("Path for value '{0}' in element '{1}' has invalid character '{2}' at position {3}.", valueName, elementName, badChar, badCharPos));
                return false;
            }

            bool badExtension = IsExtensionInvalid (value, extension);
            if (badExtension) {
                error = new InvalidManifestException (string.Format ("Path '{3}' for value '{0}' in element '{1}' does not have expected extension '{2}'.", valueName, elementName, extension, value));
                return false;
            }

            return true;
        }

        static bool IsExtensionInvalid (string value, string extension)
        {
            // The comparison ignores case, so "Icon.PNG" satisfies ".png".
            return extension != null && !value.EndsWith (extension, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// `char.IsLetterOrDigit` covers Unicode, so letters such as 'é' pass. The reported
        /// position is the zero-based index: in "shots/a&amp;b.png" the '&amp;' is at 7.
        /// </summary>
        static bool DoesPathContainInvalidCharacters (string value, ref char invalidChar, ref int invalidCharPosition)
        {
            for (int i = 0; i < value.Length; i++) {
                char c = value [i];
                if (!char.IsLetterOrDigit (c) && Array.IndexOf (allowedPathPunctuation, c) < 0) {
                    invalidChar = c;
                    invalidCharPosition = i;
                    return true;
                }
            }

            return false;
        }

        internal static string CheckValueLength (string value, string name, string parentName, int maxLength)
        {
            // Whitespace-only input counts as empty, and the length limit is checked against the
            // untrimmed value.
            if (string.IsNullOrWhiteSpace (value))
                throw new InvalidManifestException (string.Format ("The '{0}' value in '{1}' is empty.", name, parentName));
            else if (value.Length > maxLength)
                throw new InvalidManifestException (string.Format ("The '{0}' value in '{1}' is longer than the limit {2}.", name, parentName, maxLength));

            return value;
        }

        /// <summary>
        /// Setters run in a fixed order (format, id, then the required children), so the first
        /// missing or invalid value decides which exception is thrown.
        /// </summary>
        static ComponentManifest FromXDocument (XDocument doc)
        {
            XElement root = doc.Root;
            var manifest = new ComponentManifest ();

            string rootName = root.Name.ToString ();
            if (rootName != "component")
                throw new InvalidManifestException (string.Format ("Root element name is '{0}', should be 'component'", rootName));
                    
            // A missing attribute casts to null, which `TryParse` rejects, so an absent format and
            // a non-numeric one produce the same error.
            string formatString = (string)root.Attribute ("format");
            int format;
            if (!int.TryParse (formatString, out format))
                throw new InvalidManifestException ("Invalid or missing format attribute value on root element.");

            manifest.Format = format;

            // An absent id attribute casts to null, which `CheckId` rejects.
            manifest.Id = (string)root.Attribute ("id");
            // Casting an element yields its concatenated text content; `GetRequiredElement` throws
            // first if the element is absent.
            manifest.Name = (string)GetRequiredElement (root, "name");
            manifest.Publisher = (string)GetRequiredElement (root, "publisher");
            manifest.Version = (string)GetRequiredElement (root, "version");
            manifest.Summary = (string)GetRequiredElement (root, "summary");

            // Optional values
            XElement element;
            if ((element = root.Element ("publisher-url")) != null)
                manifest.PublisherUrl = (string)element;

            if ((element = root.Element ("docs-url")) != null)
                manifest.DocsUrl = (string)element;

            if ((element = root.Element ("src-url")) != null)
                manifest.SrcUrl = (string)element;

            // Only direct `img` and `sample` children are read; each is converted through its
            // type's `FromElement`.
            if ((element = root.Element ("screenshots")) != null)
                manifest.Screenshots = element.Elements ("img").Select (ComponentScreenshot.FromElement).ToArray ();

            if ((element = root.Element ("samples")) != null)
                manifest.Samples = element.Elements ("sample").Select (ComponentSample.FromElement).ToArray ();

            return manifest;
        }
    }
}
