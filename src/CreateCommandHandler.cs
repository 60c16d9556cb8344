/*
 * Scaffolds a component package: it creates `<target>/component` and runs each writer in the file
 * table against a path inside it, logging success or failure per file. Three markdown files get
 * one-line headings and two icons are copied from embedded resources. `component.yaml` is built
 * from answers to console prompts. Every writer receives the raw target argument as its second
 * parameter. After the YAML is serialized, the icon files are renamed to match the chosen id, so
 * the YAML writer depends on the icons having been written before it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Yaml;
using System.Yaml.Serialization;

namespace Xamarin.Components
{
    [CommandHandler ("create", CommandDescription = "Create a new Xamarin component package skeleton.")]
    public class CreateCommandHandler : ICommandHandler
    {
        /// <summary>
        /// Manifest resource names read by `GetEmbeddedResource`; each must match the name under
        /// which the image is embedded in this assembly.
        /// </summary>
        private const string Icon128 = "Xamarin.Components.Resources.libraries-128.png";
        private const string Icon512 = "Xamarin.Components.Resources.libraries-512.png";
        private const string YamlBase = "Xamarin.Components.Resources.base.yaml";
        /// <summary>
        /// Matches any character outside lowercase ASCII letters, digits, '-' and '_', so a match
        /// means the typed id is rejected: "my-lib" is accepted, while "My Lib" fails on 'M'.
        /// </summary>
        private const string SlugRegex = "[^a-z0-9-_]";
        /// <summary>
        /// Maps each output file name to its writer, which takes the full target path and the
        /// command's target argument. The icon entries come before `component.yaml` because
        /// `CreateYamlBase` finishes by renaming icon files it expects to already exist.
        /// </summary>
        private static readonly Dictionary<string, Action<string, string> > FilesToCreate = new Dictionary<string, Action<string, string>> {
            { "Details.md", CreateDetailsFile},
            { "GettingStarted.md", CreateGettingStartedFile },
            { "License.md", CreateLicenseFile },
            { "icon-128.png", (targetFile, componentName) => CreateIcon (GetEmbeddedResource (Icon128), targetFile) },
            { "icon-512.png",  (targetFile, componentName) => CreateIcon (GetEmbeddedResource (Icon512), targetFile) },
            { "component.yaml", CreateYamlBase},
        };

        private static Action<string, string> abs;
        private static Action<string, string> abt;

        private static void CreateDetailsFile (string targetFile, string componentName)
        {
            File.WriteAllText (targetFile, "# " + componentName + " details");
        }

        private static void CreateGettingStartedFile (string targetFile, string componentName)
        {
            File.WriteAllText (targetFile, "# Getting Started with " + componentName);
        }

        private static void CreateLicenseFile (string targetFile, string componentName)
        {
            File.WriteAllText (targetFile, "# " + componentName + " license");
        }

        private static void CreateIcon (Stream @in, string targetFile)
        {
            // The resource stream is taken over here and disposed together with the output file
            // once the copy finishes.
            using (@in)
            using (var output = File.OpenWrite (targetFile))
                @in.CopyTo (output);
        }

        /// <summary>
        /// The second argument is the target directory as typed on the command line, not a
        /// component name; its last folder name becomes the id when the user accepts the directory name.
        /// </summary>
        private static void CreateYamlBase (string targetFile, string componentName)
        {
            // These settings are made on the library's shared default config, so they also apply
            // to any YAML written later in the same process.
            YamlNode.DefaultConfig.OmitTagForRootNode = true;
            YamlNode.DefaultConfig.DontUseVerbatimTag = true;
            var yamlData = new Dictionary<object, object> ();
            Utility.PromptForSimpleProperty ("Your component needs a great name. What do you want to call it? ", name => yamlData.Add ("name", name), false);
            // For a target such as "work/MyLib/", the trailing separator is trimmed from the full
            // path so that `GetFileName` returns "MyLib" instead of an empty string.
            bool useSlug = Utility.PromptForYesNoResponse ("We need a short way to identify your component. Should we use the directory name (Y/n)? ", true);
            if (useSlug)
                yamlData.Add ("id", Path.GetFileName (Path.GetFullPath (componentName).TrimEnd (Path.DirectorySeparatorChar)));
            else {
                // This route derives the id from the name entered at the first prompt.
                if (Utility.PromptForYesNoResponse ("Should we instead turn your component name into a slug (Y/n)? ", true))
                    yamlData.Add ("id", Utility.Slugify ((string)yamlData ["name"]));
                else {
                    // Manual entry: the callback is built once and checks each answer. When the
                    // answer contains a character outside the slug set, it sets `keepLooping` and
                    // swaps the prompt text.
                    Action<string> idInput = null;
                    bool keepLooping = false;
                    string prompt = "Okay, what should we use for the short identifier (this must be composed of lowercase letters, numbers, and - or _.)?";
                    do {
                        // The prompt is copied on each pass; because the callback reassigns the
                        // captured `prompt` variable, the second and later passes show the retry
                        // message.
                        var flag = prompt;
                        if (idInput == null) 
                            idInput = slug => {
                                if (Regex.IsMatch (slug, SlugRegex)) {
                                    keepLooping = true;
                                    prompt = "Sorry, that's not a valid short identifier. Try again?";
                                } else {
                                    // Only a valid answer is stored, so the "id" key is added
                                    // exactly once and the later lookups of `yamlData["id"]` find
                                    // it.
                                    yamlData.Add ("id", slug);
                                    keepLooping = false;
                                }
                            };
                        Utility.PromptForSimpleProperty (flag, idInput, false);                        
                    } while (keepLooping);

                }
            }
            Utility.PromptForSimpleProperty ("What's the version of your component? ", version => yamlData.Add ("version", version), false);
            Utility.PromptForSimpleProperty ("Who's the publisher of your component? ", publisher => yamlData.Add ("publisher", publisher), false);
            Utility.PromptForSimpleProperty ("What's the publisher's website? ", publisherUrl => yamlData.Add ("publisher-url", publisherUrl), false);
            Utility.PromptForSimpleProperty ("Give us a one-sentence summary of your component: ", summary => yamlData.Add ("summary", summary), false);
            // The remaining keys are fixed placeholders: the generated markdown file names plus
            // sample library, solution and screenshot paths meant to be edited afterwards.
            yamlData.Add ("details", "Details.md");
            yamlData.Add ("getting-started", "GettingStarted.md");
            yamlData.Add ("license", "License.md");
            yamlData.Add ("libraries", new Dictionary<object, object> { { "ios", "../lib/ios/Awesome.dll"} });
            yamlData.Add ("samples", new Dictionary<object, object> { { "iOS Sample", "../samples/AwesomeSample/AwesomeSample.sln"} });
            yamlData.Add ("screenshots", new object [] {"screenshots/screenshot1.png"});
            // Icon names follow the id; for example, id "mylib" gives "mylib_128x128.png" and
            // "mylib_512x512.png", the same names `RenameIcons` produces.
            yamlData.Add ("icons", new object [] { yamlData ["id"] + "_128x128.png", yamlData ["id"] + "_512x512.png"});
            YamlSerializer yaml = new YamlSerializer ();
            yaml.SerializeToFile (targetFile, yamlData);

            // This runs after the YAML file is written, so an exception from the rename is
            // reported by `Invoke` as a failed `component.yaml` even though that file exists.
            RenameIcons (targetFile, yamlData ["id"].ToString ());
        }

        static Stream GetEmbeddedResource (string resourceName)
        {
            var asm = typeof (CreateCommandHandler).Assembly;
            return asm.GetManifestResourceStream (resourceName);
        }

        // PUBLIC

        public string InvokedName { get; set; }

        public void Invoke (string [] args)
        {
            // With no target argument, usage is printed and the process ends with exit code 1.
            if (args.Length < 1) {
                ShowHelp ();
                Environment.Exit (1);
            }
            string targetDirectory = args [0];
            // Create target directory if it doesn't exist.
            if (!Directory.Exists (targetDirectory))
                Directory.CreateDirectory (targetDirectory);
            // Create component directory if it doesn't exist.
            string compDirectory = Path.Combine (targetDirectory, "component");
            if (!Directory.Exists (compDirectory))
                Directory.CreateDirectory (compDirectory);

            Log.Info ("Creating component files in {0}", compDirectory);
            // Write out all the files
            foreach (var item in FilesToCreate) {
                var targetFile = Path.Combine (compDirectory, item.Key);
                // Each writer is guarded separately, so a failure is logged and the remaining
                // files are still attempted.
                try {
                    var action = item.Value;
                    // The directory argument takes the component-name slot, so the markdown
                    // headings come from the path as typed, and the default id from its last folder.
                    action (targetFile, targetDirectory);
                    Log.Info ("  * [NEW] {0}", targetFile);
                } catch (Exception ex) {
                    Log.Error (" * [FAILED] {0} ({1})", targetFile, ex.Message);
                }
            }

            var yamlfile = Path.Combine (targetDirectory, "component", "component.yaml");
            Log.Info ("Component files created. Please edit {0} to configure your component for packaging, then run `xamarin-component upload` to build, package, and upload your component to the Xamarin component store.", yamlfile);
        }

        public void ShowHelp ()
        {
            Console.WriteLine ("Usage: xamarin-component create <target>");
            Console.WriteLine ("Create a Xamarin component package skeleton in the <target> directory.");
            Console.WriteLine ();
        }

        /// <summary>
        /// Renames `icon-128.png` and `icon-512.png` in the YAML file's directory to the id-based
        /// names listed under icons. An empty or whitespace id leaves both files as they are.
        /// </summary>
        static void RenameIcons (string targetpath, string componentId)
        {
            if (string.IsNullOrWhiteSpace (componentId))
                return;

            string targetDir = Path.GetDirectoryName (targetpath);

            string icon128 = Path.Combine (targetDir, "icon-128.png");
            string icon512 = Path.Combine (targetDir, "icon-512.png");

            string icon128Renamed = Path.Combine (targetDir, string.Format ("{0}_128x128.png", componentId));
            string icon512Renamed = Path.Combine (targetDir, string.Format ("{0}_512x512.png", componentId));

            // Each icon is moved only if it exists. `File.Move` throws when the destination
            // already exists, for example on a second run into the same directory with the same
            // id.
            if (File.Exists (icon128))
                File.Move (icon128, icon128Renamed);
            if (File.Exists (icon512))
                File.Move (icon512, icon512Renamed);            
        }
    }  // Create
}  // Components
