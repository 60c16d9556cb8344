/*
 * Signs a user in. It parses the options and exactly one email argument, picks the server, and
 * takes the password from --password or the console. It then POSTs the URL-encoded credentials to
 * the server's /api/login. The XAM_AUTH cookie from the answer goes to Utility.UpdateCookieJar
 * together with the server, so later commands can send it. Bad options, a wrong argument count and
 * a failed sign-in all end the process with code 1, except that a failed sign-in only returns when
 * Retry is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using Mono.Options;

namespace Xamarin.Components
{
	[CommandHandler ("login", CommandDescription = "Signs in to the component store and keeps the credentials in the cookie jar")]
	public class LoginCommandHandler : ICommandHandler
	{
		bool showHelp = false;
		bool staging = false;
		bool development = false;
		string password = null;

		public string InvokedName { get; set; }

		/// <summary>
		/// When set, a refused sign-in returns to the caller, which asks again, instead of exiting.
		/// </summary>
		public bool Retry { get; set; }

		OptionSet GetOptionSet ()
		{
			var o = new OptionSet () {
				{ "h|help", "Show this message and exit", v => { showHelp = true; } },
				{ "password=", "The password; asked for when not given", v => { password = v; } }
			};

			// The trailing true hides the three server options from the help listing; production
			// is the default, so its callback does nothing.
			o.Add ("p|production", "Use the production server (default)", v => { }, true);
			// v is null when the flag is negated, as in -s-, so the flag can be turned off again.
			o.Add ("s|staging", "Use the staging server", v => staging = v != null, true);
			o.Add ("d|development", "Use the development server", v => development = v != null, true);

			return o;
		}

		public void Invoke (string[] args)
		{
			var o = GetOptionSet ();
			List<string> arguments = null;

			try {
				// Empty arguments are dropped before parsing, so an empty string passed by a
				// script does not count as the email.
				arguments = o.Parse (args.Where (a => !string.IsNullOrEmpty (a)));
			} catch (OptionException oe) {
				Console.WriteLine ("xamarin-component login: ");
				Console.WriteLine (oe.Message);
				Console.WriteLine ("Try `xamarin-component login --help' for more information.");
				Environment.Exit (1);
			}

			if (showHelp || arguments == null || arguments.Count != 1) {
				ShowHelp (o);
				Environment.Exit (1);
			}

			var server = "https://store.example";
			// Development wins when both flags are given (-s -d gives the dev server), and
			// COMPONENTS_SERVER, when set, overrides both.
			server = development ? "https://dev.store.example" : staging ? "https://staging.store.example" : server;
			server = Environment.GetEnvironmentVariable ("COMPONENTS_SERVER") ?? server;
			Log.Info ("Using server {0}.", server);

			var email = arguments [0];
			if (password == null)
				password = Utility.GetPasswordFromConsole ();

			var request = (HttpWebRequest)WebRequest.Create (server + "/api/login");
			request.Method = "POST";
			request.ContentType = "application/x-www-form-urlencoded";
			// A CookieContainer must be set for HttpWebResponse.Cookies to be filled from the
			// Set-Cookie headers.
			request.CookieContainer = new CookieContainer ();
			// Both values are URL-encoded, so an & or = in the password cannot split the form
			// fields.
			var body = Encoding.UTF8.GetBytes (string.Format ("email={0}&password={1}", HttpUtility.UrlEncode (email), HttpUtility.UrlEncode (password)));
			using (var requestStream = request.GetRequestStream ())
				requestStream.Write (body, 0, body.Length);

			Cookie auth = null;
			try {
				using (var response = (HttpWebResponse)request.GetResponse ())
					auth = response.Cookies ["XAM_AUTH"];
			} catch (WebException e) {
				Log.Error ("Could not sign in as {0}: {1}", email, e.Message);
			}

			// A missing cookie and an empty cookie value both count as a failure.
			if (auth == null || string.IsNullOrEmpty (auth.Value)) {
				Log.Error ("Login failed for {0}.", email);
				// With Retry set, nothing is saved and control goes back to the caller, which can
				// ask again.
				if (Retry)
					return;
				Environment.Exit (1);
			}

			Utility.UpdateCookieJar (server, auth.Value);
			Log.Info ("Logged in as {0}.", email);
		}

		public void ShowHelp ()
		{
			ShowHelp (GetOptionSet ());
		}

		void ShowHelp (OptionSet o)
		{
			Console.WriteLine ("Usage: xamarin-component login [OPTIONS]+ <email address>");
			Console.WriteLine ("Signs in to the component store.");
			Console.WriteLine ();
			Console.WriteLine ("Options:");
			o.WriteOptionDescriptions (Console.Out);
		}
	}
}
