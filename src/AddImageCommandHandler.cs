/*
 * Attaches one or more image files to a published component on the store server. Invoke parses the
 * command-line options, which set the flag and version fields through their callbacks, then picks
 * the server URL, runs the login workflow and checks that the component exists. After that it
 * uploads each image file that exists through UploadImage, which posts the file as multipart form
 * data and reads back a JSON object with a success flag. The fields are only meaningful after
 * o.Parse has run in Invoke.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Options;
using Newtonsoft.Json.Linq;

namespace Xamarin.Components
{
	[CommandHandler ("add-image", CommandDescription = "Adds an image to the given component", Hidden = true)]
	public class AddImageCommandHandler : ICommandHandler
	{
		/// <summary>
		/// Written only by the option callbacks built in GetOptionSet, so they hold their defaults
		/// until Parse runs.
		/// </summary>
		bool showHelp = false;
		bool production = true;
		bool staging = false;
		bool development = false;
		string version = null; // component version

		OptionSet GetOptionSet ()
		{
			var o = new OptionSet () {
				{ "h|help", "Show this message and exit", v => { showHelp = true; } },
				{ "v|version=", "Component version to attach images to", v => { version = v; } }
			};

			// The empty callback means selecting production changes nothing, since the production
			// URL is already the fallback; the true argument hides the option from help output.
			o.Add ("p|production", "Use the production server (default)", v => { }, true);

			o.Add ("s|staging", "Use the staging server", v => {
				// Mono.Options passes a non-null value when the flag is given and null for the
				// "-s-" form, so the flag can also be switched back off.
				staging = v != null;
			}, hidden: true);

			o.Add ("d|development", "Use the development server", v => {
				development = v != null;
			}, hidden: true);

			return o;
		}

		public void Invoke (string[] args)
		{
			var o = GetOptionSet ();
			List<string> arguments = null;

			try {
				arguments = o.Parse (args);
			} catch (OptionException oe) {
				Console.WriteLine ("xamarin-component upload: ");
				Console.WriteLine (oe.Message);
				Console.WriteLine ("Try `xamarin-component upload --help' for more information.");
				Environment.Exit (1);
			}

			// At least two positional arguments are required: the component alias and one or more
			// image paths.
			if (showHelp || arguments == null || arguments.Count < 2) {
				ShowHelp (o);
				Environment.Exit (1);
			}

			var server = "https://store.example";
			// Development wins over staging, which wins over the default; if COMPONENTS_SERVER is
			// set it overrides all three, even though the staging and development flags are still
			// passed on to the Utility calls.
			server = development ? "https://dev.store.example" : staging ? "https://staging.store.example" : server;
			server = Environment.GetEnvironmentVariable ("COMPONENTS_SERVER") ?? server;
			Log.Info ("Using server {0}.", server);

			Utility.RunLoginWorkflowIfMissingCookie (this, staging, development, server);

			// The first positional argument is the alias; once it is removed, the same list holds
			// only the image paths.
			var alias = arguments [0];
			arguments.RemoveAt (0);
			var images = arguments;

			var valid = Utility.RunCheckWorkflowForComponent (this, staging, development, alias, version);
			if (!valid) {
				Log.Error ("Component {0} does not exist on server {1}, can't attach image.", alias, server);
				Environment.Exit (1);
			}

			// Missing files are warned about and skipped, so the remaining images are still
			// uploaded.
			foreach (var image in images) {
				if (!File.Exists (image)) {
					Log.Warn ("Image {0} does not exist, skipping.", image);
					continue;
				}

				Log.Info ("Uploading {0}, this may take a while...", Path.GetFileName (image));

				UploadImage (server, alias, version, image);
				Log.Info ("Success!");
			}
		}

		static void UploadImage (string server, string alias, string version, string imageFilePath)
		{
			var url = string.IsNullOrWhiteSpace (version)
				? string.Format ("{0}/api/add_image?alias={1}", server, alias)
				: string.Format ("{0}/api/add_image?alias={1}&version={2}", server, alias, version);
			Log.Info ("Making request to {0}...", url);

			// The whole image is read into memory and sent as the form field "image" under its
			// bare file name.
			var response = FormUpload.MultipartFormDataPost (url, "xamarin-component", new Dictionary<string, object> () {
				{ "image", new FormUpload.FileParameter {
						File = File.ReadAllBytes (imageFilePath),
						FileName = Path.GetFileName (imageFilePath)
					}
				}
			});

			using (var responseStream = response.GetResponseStream ())
			using (var reader = new StreamReader (responseStream)) {
				var content = reader.ReadToEnd ();
				JObject jo = null;

				try {
					jo = JObject.Parse (content);
				} catch (Exception) {
					Log.Fatal ("Error parsing response from the server.");
				} finally {
					if (jo == null)
						Log.Fatal ("Error parsing response from the server.");
				}

				// The reply must carry a "success" field; a JSON true prints as "True", which
				// bool.Parse accepts. When it is false, the "error" field is printed and the
				// process exits, so later images in Invoke's loop are never sent.
				if (bool.Parse (jo ["success"].ToString ())) {
					Log.Info ("Successfully attached image {0} to component {1}.", Path.GetFileName (imageFilePath), alias);
				} else {
					Log.Error ("Failed to attach image {0} to component {1}.", Path.GetFileName (imageFilePath), alias);
					Log.Error ("Errors follow:");
					Log.Error (jo ["error"].ToString ());
					Environment.Exit (1);
				}
			}
		}

		public void ShowHelp ()
		{
			ShowHelp (GetOptionSet ());
		}

		void ShowHelp (OptionSet o)
		{
			Console.WriteLine ("Usage: xamarin-component add-image [OPTIONS]+ <component> [image paths]+");
			Console.WriteLine ("Attaches the given images to the component.");
			Console.WriteLine ();
			Console.WriteLine ("Options:");
			o.WriteOptionDescriptions (Console.Out);
		}

		public string InvokedName { get; set; }
	}
}
