/*
 * Uploads a component package. It parses the options and the single package path, then picks the
 * server the same way the login command does. It has Utility check for a sign-in cookie, then
 * posts the file to /api/submit as the "package" part of a multipart form. The JSON answer decides
 * the outcome: a true "success" field is reported, and otherwise the "error" field is logged and
 * the process exits with code 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Mono.Options;
using Newtonsoft.Json.Linq;

namespace Xamarin.Components
{
	[CommandHandler ("submit", CommandDescription = "Submits a component package to the component store")]
	public class SubmitCommandHandler : ICommandHandler
	{
		bool showHelp = false;
		bool staging = false;
		bool development = false;

		public string InvokedName { get; set; }

		OptionSet GetOptionSet ()
		{
			var o = new OptionSet () {
				{ "h|help", "Show this message and exit", v => { showHelp = true; } }
			};

			o.Add ("p|production", "Use the production server (default)", v => { }, true);
			o.Add ("s|staging", "Use the staging server", v => staging = v != null, true);
			o.Add ("d|development", "Use the development server", v => development = v != null, true);

			return o;
		}

		public void Invoke (string[] args)
		{
			var o = GetOptionSet ();
			List<string> arguments = null;

			try {
				// Unlike login, empty arguments are not filtered here, so an empty string counts
				// toward the one required argument.
				arguments = o.Parse (args);
			} catch (OptionException oe) {
				Console.WriteLine ("xamarin-component submit: ");
				Console.WriteLine (oe.Message);
				Console.WriteLine ("Try `xamarin-component submit --help' for more information.");
				Environment.Exit (1);
			}

			if (showHelp || arguments == null || arguments.Count != 1) {
				ShowHelp (o);
				Environment.Exit (1);
			}

			var packageFile = arguments [0];
			if (!File.Exists (packageFile))
				Log.Fatal ("Package {0} does not exist.", 1, packageFile);

			var server = "https://store.example";
			server = development ? "https://dev.store.example" : staging ? "https://staging.store.example" : server;
			server = Environment.GetEnvironmentVariable ("COMPONENTS_SERVER") ?? server;
			Log.Info ("Using server {0}.", server);

			// Called before the upload because FormUpload sends whatever the cookie jar holds; it
			// receives the flags as well as the resolved server.
			Utility.RunLoginWorkflowIfMissingCookie (this, staging, development, server);

			Log.Info ("Uploading {0}, this may take a while...", Path.GetFileName (packageFile));
			// The whole package is read into memory here and then copied again into the form body.
			var response = FormUpload.MultipartFormDataPost (server + "/api/submit", "xamarin-component", new Dictionary<string, object> () {
				{ "package", new FormUpload.FileParameter {
						File = File.ReadAllBytes (packageFile),
						FileName = Path.GetFileName (packageFile)
					}
				}
			});

			// The response may carry an error status, since FormUpload returns the response held
			// by a WebException; its body is parsed the same way.
			using (var responseStream = response.GetResponseStream ())
			using (var reader = new StreamReader (responseStream)) {
				JObject jo = null;
				try {
					jo = JObject.Parse (reader.ReadToEnd ());
				} catch (Exception) {
					Log.Fatal ("Error parsing response from the server.");
				}

				// bool.Parse accepts "True" and "true" alike, so the field may be a JSON boolean
				// or the string "true".
				if (bool.Parse (jo ["success"].ToString ())) {
					Log.Info ("Successfully submitted {0}.", Path.GetFileName (packageFile));
				} else {
					Log.Error ("Failed to submit {0}.", Path.GetFileName (packageFile));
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
			Console.WriteLine ("Usage: xamarin-component submit [OPTIONS]+ <package.xam>");
			Console.WriteLine ("Uploads the component package to the component store.");
			Console.WriteLine ();
			Console.WriteLine ("Options:");
			o.WriteOptionDescriptions (Console.Out);
		}
	}
}
