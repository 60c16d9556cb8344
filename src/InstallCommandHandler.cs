/*
 * Installs a local component package for testing by placing it in the Xamarin cache. The package
 * file is copied into the Components cache folder. An icon PNG and a JSON ComponentInfo file are
 * written into the ComponentInfo cache folder. The static constructor works out both folders under
 * Utility.GetXamarinCacheDir and creates them once, before the type is first used. Invoke then
 * checks the path, opens the package, builds the info record, deletes any older copies and writes
 * the new files.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using Newtonsoft.Json;
using Xamarin.Components.Packaging;

namespace Xamarin.Components
{
	[CommandHandler ("install", CommandDescription = "Installs the given .xam into Xamarin Studio or Visual Studio for testing.")]
	public class InstallCommandHandler : ICommandHandler
	{
		static string componentCacheDir;
		static string componentInfoCacheDir;

		public void ShowHelp ()
		{
			Console.WriteLine ("Usage: xamarin-component install <path>");
			Console.WriteLine ("Installs a package located at <path> into Xamarin Studio.");
			Console.WriteLine ();
		}

		string HashPackage (string file)
		{
			using (var fileStream = File.OpenRead (file)) {
				var md5 = new MD5CryptoServiceProvider ();
				var hash = md5.ComputeHash (fileStream);

				// Each hash byte becomes two hex digits, so the 16-byte MD5 turns into a
				// 32-character string.
				return string.Join (string.Empty, hash.Select (b => b.ToString ("x2").ToLower ()));
			}
		}

		public void Invoke (string[] args)
		{
			if (args.Length < 1)
				throw new ArgumentException ("Expected <path> argument.");

			var path = args [0];

			if (!File.Exists (path))
				throw new FileNotFoundException (string.Format ("File {0} does not exist.", path), path);

			var package = new FileInfo (path);
			// Zero-byte files are rejected before ComponentPackage tries to open them.
			if (package.Length <= 0L)
				throw new InvalidPackageException (string.Format ("The package in file {0} is invalid because the file is 0 bytes.", path));

			// The using declaration keeps the package open until the end of Invoke, which reads
			// its manifest, icons and text below.
			using var cp = new ComponentPackage (path);
			var info = new ComponentInfo {
				Alias = cp.Manifest.Id,
				Description = cp.Details,
				Hash = HashPackage (path),
				Id = 999, // this doesn't matter
				Name = cp.Manifest.Name,
				QuickStart = cp.GettingStarted,
				Summary = cp.Manifest.Summary,
				TargetPlatforms = cp.AvailableFrameworks.ToArray (),
				Version = cp.Manifest.Version,
			};

			// The info and icon names are keyed by manifest id and version, so id foo at version
			// 1.0 gives foo-1.0.info and foo-1.0.png. The package copy instead keeps the source
			// file's own name.
			string jsonFilename = Path.Combine (componentInfoCacheDir, string.Format ("{0}-{1}.info", cp.Manifest.Id, cp.Manifest.Version));
			string pngFilename = Path.Combine (componentInfoCacheDir, string.Format ("{0}-{1}.png", cp.Manifest.Id, cp.Manifest.Version));
			string componentFilename = Path.Combine (componentCacheDir, Path.GetFileName (path));

			TryDeleteFile (jsonFilename);
			TryDeleteFile (componentFilename);
			TryDeleteFile (pngFilename);

			File.Copy (path, componentFilename, true);
			// Icons are tried in this order: 512 with false, then 128 with false, then 512 with
			// true, then 128 with true. The first non-null result is written.
			File.WriteAllBytes (pngFilename, cp.GetIcon (512, false) ?? cp.GetIcon (128, false) ?? cp.GetIcon (512, true) ?? cp.GetIcon (128, true));
			File.WriteAllText (jsonFilename, JsonConvert.SerializeObject (info));
		}

		/// <summary>
		/// Any exception from the delete is swallowed so that cleanup failures never stop the
		/// install.
		/// </summary>
		static void TryDeleteFile (string path)
		{
			try {
				File.Delete (path);
			} catch {
				// Ignore
			}
		}

		static InstallCommandHandler ()
		{
			componentInfoCacheDir = Path.Combine (Utility.GetXamarinCacheDir (), "ComponentInfo");
			componentCacheDir = Path.Combine (Utility.GetXamarinCacheDir (), "Components");

			if (!Directory.Exists (componentInfoCacheDir))
				Directory.CreateDirectory (componentInfoCacheDir);
			if (!Directory.Exists (componentCacheDir))
				Directory.CreateDirectory (componentCacheDir);
		}

		public string InvokedName { get; set; }
	}
}
