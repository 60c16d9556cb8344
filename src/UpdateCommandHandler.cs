/*
 * Self-updates the tool. It reads its own AssemblyFileVersion and sends it to the server's
 * check_tool_updates endpoint, then deserializes the reply into a ToolUpdate. It downloads the zip
 * at DownloadUrl next to the running assembly and extracts each file entry as "<name>.new".
 * Finally it renames the running assembly to .old and moves its .new counterpart into its place.
 * CleanUpZipFile and CleanUpExtractedFiles remove the downloaded zip and the extracted .new files
 * when extraction fails; the zip is removed after extraction in either case.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Web;
using ICSharpCode.SharpZipLib.Zip;
using Newtonsoft.Json;

namespace Xamarin.Components
{
	[CommandHandler("update", CommandDescription = "Updates xamarin-component to the latest version.")]
	public class UpdateCommandHandler : ICommandHandler
	{
		public void Invoke (string[] args)
		{
			// First throws if the assembly carries no AssemblyFileVersionAttribute.
			var currentVersion = Assembly
				.GetExecutingAssembly ()
				.GetCustomAttributes (typeof(AssemblyFileVersionAttribute), true)
				.Cast<AssemblyFileVersionAttribute> ()
				.First ()
				.Version;

			Log.Info ("You are currently using xamarin-component v{0}. Checking for updates...", currentVersion);

			var client = new WebClient ();
			var uriBuilder = new UriBuilder ((Environment.GetEnvironmentVariable ("COMPONENTS_SERVER") ?? "https://store.example") + "/api/check_tool_updates");
			var query = HttpUtility.ParseQueryString ("");
			query.Add ("xamarin-component", currentVersion);
			uriBuilder.Query = query.ToString ();

			string updateInformation = null;
			try {
				updateInformation = client.DownloadString (uriBuilder.Uri);
			} catch (Exception e) {
				Log.Fatal ("Failed to download update information: {0}", 1, e.Message);
			}

			// A reply body of null deserializes to null and is treated as "no updates".
			var update = JsonConvert.DeserializeObject<ToolUpdate> (updateInformation);
			if (update == null) {
				Log.Info ("No updates found.");
				return;
			}

			Log.Info ("xamarin-component v{0} is available. Here's what's new:", update.Version);
			Log.Info (update.ReleaseNotes);

			Console.WriteLine ();
			Log.Info ("Downloading v{0}...", update.Version);
			if (string.IsNullOrWhiteSpace (update.DownloadUrl)) {
				Log.Fatal ("No download location specified for update, can't self-update.");
			}

			var currentLocation = Path.GetDirectoryName (Assembly.GetExecutingAssembly ().Location);
			if (currentLocation == null) {
				Log.Warn ("Could not figure out where to extract update, directory for executing program is null. Extracting into current directory.");
				currentLocation = Environment.CurrentDirectory;
			}

			// The zip is saved under the last part of the download URL, inside the program's
			// directory.
			var downloadLocation = Path.Combine (currentLocation, Path.GetFileName (update.DownloadUrl));
			try {
				client.DownloadFile (update.DownloadUrl, downloadLocation);
			} catch (Exception e) {
				Log.Fatal ("Failed to download update: {0}", 1, e.Message);
			}

			Log.Info ("Installing v{0}...", update.Version);
			Stream zipStream = null;
			ZipFile zf = null;

			try {
				using (zipStream = File.OpenRead (downloadLocation)) {
					zf = new ZipFile (zipStream);

					// Directory entries are skipped, and Path.GetFileName flattens the folder
					// structure, so entries with the same file name in different folders write to
					// the same .new file.
					foreach (ZipEntry ze in zf.Cast<ZipEntry> ().Where (ze => ze.IsFile)) {
						var outputPath = Path.Combine (currentLocation, Path.GetFileName (ze.Name) + ".new");
						using (var inputStream = zf.GetInputStream (ze))
						using (var outputFile = File.Create (outputPath)) {
							inputStream.CopyTo (outputFile);
						}
					}
				}

				// Done extracting, time to do the dance-a-roo

				zipStream = null;
			} catch (Exception e) {
				CleanUpZipFile (zf, zipStream, downloadLocation);
				CleanUpExtractedFiles (currentLocation);
				Log.Fatal ("Could not extract update: {0}", 1, e.Message);
			} finally {
				CleanUpZipFile (zf, zipStream, downloadLocation);
			}

			var oldLocation = Assembly.GetExecutingAssembly ().Location;
			try {
				// Path.ChangeExtension turns tool.exe into tool.old; the overwrite flag replaces
				// any .old file left by an earlier update.
				File.Move (oldLocation, Path.ChangeExtension (oldLocation, ".old"), true);
			} catch (Exception e) {
				Log.Fatal ("Could not move old version to self-update: {0}", 1, e.Message);
			}

			try {
				// This relies on the zip holding an entry with the same file name as the running
				// assembly, so that for example tool.exe.new exists.
				File.Move (oldLocation + ".new", oldLocation);
			} catch (Exception e) {
				Log.Fatal ("Could not move new version into place to self-update: {0}", 1, e.Message);
			}

			Log.Info ("Done!");
			Environment.Exit (0);
		}

		static void CleanUpExtractedFiles (string directory)
		{
			try {
				// Every *.new file in the directory is deleted, including any that this run did
				// not create. Errors are logged instead of thrown.
				foreach (var file in Directory.GetFiles (directory, "*.new")) {
					File.Delete (file);
				}
			} catch (Exception e) {
				Log.Error ("Couldn't clean up our junk: {0}", e.Message);
			}
		}

		static void CleanUpZipFile (ZipFile zf, Stream zipStream, string path)
		{
			// we need to explicitly close the ZipFile _and_ the stream
			if (zf != null)
				zf.Close ();
			if (zipStream != null)
				zipStream.Close ();

			// A failed delete is only logged, so cleanup never throws to the caller.
			try {
				File.Delete (path);
			} catch (Exception e) {
				Log.Error ("Couldn't clean up after ourselves: {0}", e.Message);
			}
		}

		public void ShowHelp ()
		{
			Console.WriteLine ("Usage: xamarin-component update");
			Console.WriteLine ("Updates xamarin-component to the latest version.");
			Console.WriteLine ();
		}

		public string InvokedName { get; set; }

		/// <summary>
		/// Target of the server's JSON reply; Invoke reads Version, ReleaseNotes and DownloadUrl.
		/// </summary>
		class ToolUpdate
		{
			public string ToolFriendlyName { get; set; }

			public string ToolName { get; set; }

			public Version Version { get; set; }

			public string ReleaseNotes { get; set; }

			public string DownloadUrl { get; set; }
		}
	}
}
