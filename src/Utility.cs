/*
 * Helpers for the component command-line tool: they pick a per-platform cache folder, read typed
 * values from YAML-parsed dictionaries, run the submit, check and login commands, and manage a
 * credentials file of "domain,cookie" lines. Each command runner sets MainClass.CurrentCommand to
 * the new handler before Invoke and puts the caller's handler back afterward. The login workflow
 * uses HasCookieForServerInCookieJar to decide whether to log in at all, and the console prompt
 * helpers to gather input. GetCookieJar and UpdateCookieJar share the same file location from
 * GetCookieJarPath.
 */
using System;
using System.Net;
using System.Text;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Xamarin.Components {
	internal static class Utility {
		#region Public methods
		/// <summary>
		/// Takes the greatest of the versions that CheckCommandHandler reports for the id on that
		/// server, using the element type's own ordering, and returns it as text.
		/// </summary>
		internal static string GetHighestVersionForComponent (string server, string id)
		{
			return CheckCommandHandler.GetAvailableVersions (server, id).Max().ToString ();
		}
		
		#region Cross-platform stuff

		/// <summary>
		/// On Mac this gives ~/Library/Caches/Xamarin and on Windows
		/// LocalApplicationData\Xamarin\Cache. Elsewhere it uses XDG_CACHE_HOME, or ~/.cache when
		/// that variable is unset or empty, so home /home/u gives /home/u/.cache/Xamarin.
		/// </summary>
		internal static string GetXamarinCacheDir ()
		{
			if (Platform.IsMac) {
				var homeDir = Environment.GetFolderPath (Environment.SpecialFolder.Personal);
				return Path.Combine (homeDir, "Library", "Caches", "Xamarin");
			}

			if (Platform.IsWindows) {
				var appDir = Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData);
				return Path.Combine (appDir, "Xamarin", "Cache");
			}
 
			var homedir = Environment.GetFolderPath (Environment.SpecialFolder.Personal);
			var xdgcachedir = Environment.GetEnvironmentVariable ("XDG_CACHE_HOME");
			if (string.IsNullOrEmpty (xdgcachedir))
				xdgcachedir = Path.Combine (homedir, ".cache");

			return Path.Combine (xdgcachedir, "Xamarin");
		}

		#endregion

		/// <summary>
		/// An entry counts only if the key exists and its value is a T; a value of another type is
		/// handled like a missing key. The default factory is tried next, and Log.Fatal is reached
		/// only when there is no factory.
		/// </summary>
		internal static T GetValueOrDefaultOrError<T> (this Dictionary<
		                                               object, object> data,
		                                               string value,
		                                               Func<T> @default = null,
		                                               string errorMessage = null,
		                                               object[] args = null) where T : class
		{
			if (data.ContainsKey (value) && data [value] is T) {
				return data [value] as T;
			}

			if (@default != null) {
				return @default ();
			}

			// Without a caller message, the key and the name of T are logged in a generic message.
			if (errorMessage == null) {
				Log.Fatal ("Could not find {0} matching type {1} in YAML data.",
				           1,
				           new [] { value, typeof(T).Name });
			}

			Log.Fatal (errorMessage, 1, args);
			return default(T);
		}

		#endregion

		/// <summary>
		/// Only one server flag is ever added, and development wins when both flags are set; the
		/// package file is always the last argument.
		/// </summary>
		internal static void RunSubmitWorkflowForComponent (ICommandHandler handler,
		                                                    bool staging,
		                                                    bool development,
		                                                    string packageFile)
		{
			// Submit package
			var submit = new SubmitCommandHandler { InvokedName = "submit" };
			// The submit handler is made current for the length of its Invoke, and the caller's
			// handler is restored right after.
			MainClass.CurrentCommand = submit;

			var args = new List<string> ();
			if (development || staging) {
				args.Add (development ? "--development" : staging ? "--staging" : "");
			}

			args.Add (packageFile);
			submit.Invoke (args.ToArray ());
			MainClass.CurrentCommand = handler;
		}

		/// <summary>
		/// Builds the arguments in the order optional --version=, optional server flag, then id.
		/// For example, version "1.2", staging and id "foo" give ["--version=1.2", "--staging",
		/// "foo"]. The handler's Found result is returned once the caller's handler is current
		/// again.
		/// </summary>
		internal static bool RunCheckWorkflowForComponent (ICommandHandler handler,
		                                                   bool staging,
		                                                   bool development,
		                                                   string id,
		                                                   string version = null)
		{
			// Query server to check version
			var queryCmd = new CheckCommandHandler { ExitAtEnd = false, InvokedName = "check" };
			MainClass.CurrentCommand = queryCmd;

			var args = new List<string> ();
			if (!string.IsNullOrEmpty (version)) {
				args.Add ("--version=" + version);
			}

			if (development || staging) {
				args.Add (development ? "--development" : staging ? "--staging" : "");
			}

			args.Add (id);
			queryCmd.Invoke (args.ToArray ());
			MainClass.CurrentCommand = handler;
			return queryCmd.Found;
		}

		/// <summary>
		/// Does nothing when the jar already holds a cookie for the server's domain. Without both
		/// user and password, the user is asked, with no as the default. Yes repeats the email
		/// prompt and an interactive login until a cookie appears; no ends the process with code 1.
		/// </summary>
		internal static void RunLoginWorkflowIfMissingCookie (ICommandHandler handler,
		                                                      bool staging,
		                                                      bool development,
		                                                      string server,
		                                                      string user = null,
		                                                      string password = null)
		{
			if (!HasCookieForServerInCookieJar (server)) {
				if (string.IsNullOrWhiteSpace (user) || string.IsNullOrWhiteSpace (password)) {
					Log.Warn ("You don't appear to have credentials for {0} saved in your cookie jar!", new Uri (server).Host);
					var resp = PromptForYesNoResponse ("Do you want me to run `xamarin-component login' for you now (Y/n)? ", false);
					if (resp) {
						while (!HasCookieForServerInCookieJar (server)) {
							string email = string.Empty;
							PromptForSimpleProperty ("Username/Email address: ", delegate(string obj) {
								email = obj;
							});

							var loginCmd = new LoginCommandHandler { Retry = true, InvokedName = "login" };
							MainClass.CurrentCommand = loginCmd;
							// When neither server flag is set, an empty string is still passed as
							// the second argument.
							loginCmd.Invoke (new [] { email, development ? "--development" : staging ? "--staging" : "" });
							MainClass.CurrentCommand = handler;
						}
					} else {
						Log.Error ("No credentials and didn't want to run `xamarin-component login'. Cannot proceed.");
						Environment.Exit (1);
					}
				} else {
					// With both credentials given, login runs once with the password as an option
					// and with no retry.
					var loginCmd = new LoginCommandHandler{ Retry = false, InvokedName = "login" };
					MainClass.CurrentCommand = loginCmd;
					loginCmd.Invoke (new [] { user, development ? "--development" : staging ? "--staging" : "", "--password=" + password });
					MainClass.CurrentCommand = handler;
				}
			}
		}

		#region Cookie jar handling

		/// <summary>
		/// COOKIE_JAR_PATH overrides everything. Otherwise the file is .xamarin-credentials under
		/// HOME on Unix or under USERPROFILE elsewhere.
		/// </summary>
		static string GetCookieJarPath ()
		{
			var jarPath = Environment.GetEnvironmentVariable ("COOKIE_JAR_PATH");
			if (!string.IsNullOrWhiteSpace (jarPath)) {
				return jarPath;
			}
			
			var isUnix = Environment.OSVersion.Platform == PlatformID.Unix;
			var homeDir = isUnix ? Environment.GetEnvironmentVariable ("HOME") : Environment.GetEnvironmentVariable ("USERPROFILE");
			var credentialsFilePath = Path.Combine (homeDir, ".xamarin-credentials");
			Log.Info ("Computed cookie jar path: {0}", credentialsFilePath);
			return credentialsFilePath;
		}

		static void CheckCookieJarExistence (string cookieJarPath)
		{
			if (!File.Exists (cookieJarPath)) {
				Log.Error ("No cookie jar found for Xamarin credentials. Please run `xamarin-component login <username/email address> [--server]'");
				Environment.Exit (1);
			}
		}

		/// <summary>
		/// Each line is "domain,value". Resizing to two slots gives a line with no comma a null
		/// value, and such a line is skipped; fields after the second are ignored.
		/// "example.com,abc" becomes cookie XAM_AUTH=abc for domain ".example.com", so it also
		/// matches subdomains.
		/// </summary>
		static CookieContainer BuildCookieJar (string cookieJarPath)
		{
			Log.Info ("Loading cookie jar from {0}.", cookieJarPath);
			
			var lines = File.ReadAllLines (cookieJarPath);
			var cookieJar = new CookieContainer ();
			foreach (var line in lines) {
				var split = line.Split (new [] { ',' }, StringSplitOptions.RemoveEmptyEntries);
				Array.Resize (ref split, 2);
				if (!String.IsNullOrWhiteSpace (split [1])) {
					Log.Info ("Adding cookie for {0}.", split [0]);
					cookieJar.Add (new Cookie {
						Domain = "." + split [0],
						Name = "XAM_AUTH",
						Value = split [1]
					});
				}
			}

			return cookieJar;
		}

		/// <summary>
		/// A missing file ends the process in CheckCookieJarExistence before any read is tried.
		/// </summary>
		internal static CookieContainer GetCookieJar ()
		{
			var credentialsFilePath = GetCookieJarPath ();
			CheckCookieJarExistence (credentialsFilePath);
			return BuildCookieJar (credentialsFilePath);
		}

		/// <summary>
		/// Existing lines are loaded first, and a later line for the same domain overwrites an
		/// earlier one. The server's entry is then set, and the whole file is rewritten.
		/// </summary>
		internal static void UpdateCookieJar (string server, string cookieValue)
		{
			var credFilePath = GetCookieJarPath ();
			var dict = new Dictionary<string, string> ();
			if (File.Exists (credFilePath)) {
				var lines = File.ReadAllLines (credFilePath);
				foreach (var l in lines) {
					var split = l.Split (new [] { ',' }, StringSplitOptions.RemoveEmptyEntries);
					Array.Resize (ref split, 2);
					if (!String.IsNullOrWhiteSpace (split [1])) {
						if (!dict.ContainsKey (split [0])) {
							dict.Add (split [0], split [1]);
						} else {
							dict [split [0]] = split [1];
						}
					}
				}
			}

			// The first host label is dropped, so "api.example.com" is stored as "example.com".
			// HasCookieForServerInCookieJar derives the key the same way, so the two stay in step.
			var serverDomain = String.Join (".", new Uri (server).Host.Split ('.').Skip (1));
			if (!dict.ContainsKey (serverDomain)) {
				dict.Add (serverDomain, cookieValue);
			} else {
				dict [serverDomain] = cookieValue;
			}

			File.WriteAllLines (credFilePath,
			                    from kvp in dict
			                    select String.Format ("{0},{1}", kvp.Key, kvp.Value));
		}

		internal static bool HasCookieForServerInCookieJar (string server)
		{
			var cookieJarPath = GetCookieJarPath ();

			if (!File.Exists (cookieJarPath)) {
				return false;
			}

			var serverDomain = String.Join (".", new Uri (server).Host.Split ('.').Skip (1));
			// Any line starting with the domain and its comma counts as a cookie. Its value is not
			// checked.
			return File.ReadAllLines (cookieJarPath).Any (l => l.StartsWith (serverDomain + ","));
		}

		#endregion

		/// <summary>
		/// Reads a password from the console without echoing the keys, ending at Enter.
		/// </summary>
		internal static string GetPasswordFromConsole ()
		{
			Console.Write ("Password: ");
			var password = new StringBuilder ();
			while (true) {
				// Keys are not echoed. Backspace removes the last character, and every other key
				// except Enter is appended as typed.
				var key = Console.ReadKey (true);
				if (key.Key == ConsoleKey.Enter) {
					Console.WriteLine ();
					break;
				}
				if (key.Key == ConsoleKey.Backspace) {
					// Backspace on an empty buffer is ignored.
					if (password.Length > 0)
						password.Length--;
					continue;
				}
				password.Append (key.KeyChar);
			}

			return password.ToString ();
		}

		/// <summary>
		/// When canBeNull is true, the first answer goes to the callback unchecked, even blank, or
		/// null at end of input.
		/// </summary>
		internal static void PromptForSimpleProperty (string prompt, Action<string> callback, bool canBeNull = false)
		{
			Console.Write (prompt);
			var resp = Console.ReadLine ();
			if (!canBeNull) {
				// When null is not allowed, blank or whitespace answers re-prompt.
				// The input ending leaves no answer to wait for.
				while (String.IsNullOrWhiteSpace (resp)) {
					if (resp == null)
						Log.Fatal ("No answer given before the input ended.");
					Console.Write (prompt);
					resp = Console.ReadLine ();
				}
			}

			callback (resp);
		}

		/// <summary>
		/// Lowercases the text, then replaces each character outside the pattern's class with a
		/// hyphen, one for one, so the length is kept: "My Comp" becomes "my-comp".
		/// </summary>
		internal static string Slugify (string str)
		{
			return Regex.Replace (str.ToLowerInvariant (), "[^a-z0-9-_]", "-");
		}

		/// <summary>
		/// Blank, whitespace or null input keeps the default. "y"/"yes" gives true and "n"/"no"
		/// gives false, in any letter case, so "YES" is true. Any other answer is false.
		/// </summary>
		internal static bool PromptForYesNoResponse (string prompt, bool @default = false)
		{
			var response = @default;
			PromptForSimpleProperty (prompt, delegate(string resp) {
				if (resp != null) {
					resp = resp.ToLowerInvariant ();				
				}
				if (String.IsNullOrWhiteSpace (resp)) {
					response = @default;
				}
				else if (resp == "n" || resp == "no") {
					response = false;
				}
				else if (resp == "y" || resp == "yes") {
					response = true;
				} else {
					response = false;
				}
			}, canBeNull: true);
			return response;
		}
	}
}
