/*
 * Checks whether a component alias exists on a component server and, optionally, whether that
 * server offers a given version of it. Invoke parses the options into the fields, picks the server
 * URL and runs the login workflow. It then asks GetAvailableVersions for the alias's published
 * versions. With ExitAtEnd true, each outcome ends the process with exit code 0 or 1; with it
 * false, the result is left in Found for the caller to read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json;
using System.Net;
using Mono.Options;

namespace Xamarin.Components
{
	[CommandHandler ("check", CommandDescription = "Checks if the given component ID exists on the server.", Hidden = true)]
	public class CheckCommandHandler : ICommandHandler
	{
		bool production = true;
		string componentVersion;
		bool showHelp;
		bool staging;
		bool development;

		public string InvokedName {
			get;
			set;
		}

		OptionSet GetOptionSet ()
		{
			var optionSet = new OptionSet () {
				// Help.
				{ "v|version=", "The version of the component to check. If none specified, check for any version.", v => componentVersion = v },
				{ "h|help", "Show this message and exit", v => showHelp = v != null },
			};
			
			// environment options.
			optionSet.Add("p|production", "Use the production server (default)", v => {}, true);
			// Only the staging and development flags change state; when both are given,
			// development wins in Invoke.
			optionSet.Add("s|staging", "Use the staging server", v => staging = v != null, true);
			optionSet.Add("d|development", "Use the development server", v => development = v != null, true);
			
			return optionSet;
		}
		
		/// <summary>
		/// Sends a GET to &lt;server&gt;/api/available_versions?alias=&lt;alias&gt; with the shared
		/// cookie jar and expects a JSON array of version strings, each parsed with Version.Parse;
		/// for example ["1.0","1.2.3"] yields two Version values. An empty array yields an empty
		/// result, which Invoke treats as a missing component.
		/// </summary>
		internal static Version[] GetAvailableVersions(string server, string alias)
		{
			var query = String.Format("{0}/api/available_versions?alias={1}", server, alias);
			var req = (HttpWebRequest)WebRequest.Create(query);
			req.CookieContainer = Utility.GetCookieJar();

			req.Method = "GET";
			var response = req.GetResponse();
			var stream = response.GetResponseStream();
			using (var responseReader = new StreamReader(stream))
			{
				var versionReply = JsonConvert.DeserializeObject<string[]>(responseReader.ReadToEnd());
				return versionReply.Select(Version.Parse).ToArray();
			}
		}

		/// <summary>
		/// When true, Invoke calls Environment.Exit instead of returning, so Found is only set when
		/// this is false.
		/// </summary>
		public bool ExitAtEnd {
			get;
			set;
		} = true;
		
		public bool Found {
			get;
			set;
		}
		
		public void Invoke (string[] args)
		{
			var p = GetOptionSet ();
			
			List<string> files = null;
			try {
				files = p.Parse (args);
			} catch (OptionException x) {
				Console.WriteLine ("xamarin-component check: ");
				Console.WriteLine (x.Message);
				Console.WriteLine ("Try `xamarin-component check --help' for more information.");
				Environment.Exit (1);
			}

			// Exactly one positional argument, the component name, is accepted; none or several
			// print usage and exit with code 1.
			if (showHelp || files == null || files.Count != 1) {
				ShowHelp (p);
				Environment.Exit (1);
			}
				
			var compName = files [0];
			
			// Get our server, url and login.
			var server = "https://components.example";
			if (development)
				server = "https://components-dev.example";
			else if (staging)
				server = "https://components-staging.example";
			// COMPONENTS_SERVER, when set, overrides the URL chosen from the flags, so -d with the
			// variable set still talks to the variable's server.
			server = Environment.GetEnvironmentVariable ("COMPONENTS_SERVER") ?? server;
			

			Utility.RunLoginWorkflowIfMissingCookie(this, staging, development, server, null, null);
			
			Log.Info ("Checking for component `{0}' on {1}...", compName, new Uri(server).Host);
			
			// Check the versions of the option
			var availableVersions = GetAvailableVersions(server, compName).OrderByDescending(v => v);
			
			// If we didn't find anything, that means the component doesn't exist - so exit gracefully.
			if (!availableVersions.Any())
			{
				Log.Error ("Could not find component `{0}' on {1}!", compName, new Uri(server).Host);
				
				if (ExitAtEnd)
				{
					Environment.Exit(1);
					return;
				}
				
				Found = false;
				return;
			}
			
			// Without --version any published version counts as found. Otherwise the argument is
			// parsed with Version.Parse and compared by value, so "1.2" matches a published 1.2
			// but not 1.2.0, because Version treats an unspecified part as distinct from zero.
			var foundVersion = string.IsNullOrEmpty(componentVersion) ? true : availableVersions.Contains(Version.Parse(componentVersion));
			
			if (foundVersion)
			{
				Log.Info ("Verified that component exists.");
				
				if (ExitAtEnd)
				{
					Environment.Exit(0);
					return;
				}
				
				Found = true;
				return;
			}

			var msgFmt = string.IsNullOrEmpty (componentVersion) ? "Could not find component `{0}', on {1}!" : "Could not find component `{0}', version {2} on {1}!";
			Log.Error (msgFmt, compName, new Uri (server).Host, componentVersion);

			if (ExitAtEnd)
			{
				Environment.Exit (1);
				return;
			}

			Found = false;
		}

		void ShowHelp(OptionSet p)
		{
			Console.WriteLine ("Usage: xamarin-component check [OPTIONS]+ component-name");
			Console.WriteLine ("Check if a component exists on the given server.");
			Console.WriteLine();
			Console.WriteLine ("Options:");
			p.WriteOptionDescriptions (Console.Out);
		}

		public void ShowHelp()
		{
			ShowHelp(GetOptionSet());
		}
	}
}
