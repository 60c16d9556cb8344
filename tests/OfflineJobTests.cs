/*
 * Runs the command-line tool offline through the Tool helper and checks exit codes, console output
 * and the files written. Each test creates and disposes its own Tool. Most tests start from the
 * awesome-1.0 package that MakePackage returns, then change its files, YAML or zip entries to
 * reach one path of create, package, validate, create-manually, install, transform or help. The
 * two static helpers open a zip read-only, either to list its entry names or to read one entry as
 * text.
 */
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Xamarin.Components.Tests
{
	public class OfflineJobTests
	{
		static string[] Entries (string zip)
		{
			using (var archive = ZipFile.OpenRead (zip))
				return archive.Entries.Select (e => e.FullName).ToArray ();
		}

		/// <summary>
		/// ZipArchive.GetEntry returns null for a missing name, so a wrong name fails the test with
		/// a NullReferenceException rather than an assertion.
		/// </summary>
		static string EntryText (string zip, string name)
		{
			using (var archive = ZipFile.OpenRead (zip))
			using (var reader = new StreamReader (archive.GetEntry (name).Open ()))
				return reader.ReadToEnd ();
		}

		[Fact]
		public void HelpListsCommandsAndShowsOneCommandsHelp ()
		{
			using (var tool = new Tool ()) {
				// With no arguments the tool must list the commands and still exit with 0; an
				// unknown command, tested below, gives 1.
				var list = tool.Run (null);
				Assert.Equal (0, list.Code);
				Assert.Contains ("validate", list.Output);
				Assert.Contains ("transform", list.Output);
				// "help install" must print install's own usage line, not the general one.
				Assert.Contains ("xamarin-component install <path>", tool.Run (null, "help", "install").Output);
			}
		}

		[Fact]
		public void UnknownCommandFails ()
		{
			using (var tool = new Tool ())
				Assert.Equal (1, tool.Run (null, "no-such-word").Code);
		}

		[Fact]
		public void CreateWritesTheSkeleton ()
		{
			using (var tool = new Tool ()) {
				// The input lines answer create's prompts in turn; the name and version must come
				// back in component.yaml.
				tool.Run ("Awesome Lib\ny\n1.0\nMe\nhttp://me.example\nAn awesome lib.\n", "create", "awesome");
				var yaml = File.ReadAllText (tool.InDir ("awesome", "component", "component.yaml"));
				Assert.Contains ("name: Awesome Lib", yaml);
				// The version is expected quoted, so "1.0" stays a string in the YAML.
				Assert.Contains ("version: \"1.0\"", yaml);
				foreach (var file in new[] { "Details.md", "GettingStarted.md", "License.md", "awesome_128x128.png", "awesome_512x512.png" })
					Assert.True (File.Exists (tool.InDir ("awesome", "component", file)), file);
				// For nested folders given with a trailing separator, the id is taken from the
				// last folder, lib, and the icon names use it too.
				tool.Run ("Nested Lib\ny\n1.0\nMe\nhttp://me.example\nA nested lib.\n", "create", Path.Combine ("nested", "lib") + "/");
				Assert.Contains ("id: lib", File.ReadAllText (tool.InDir ("nested", "lib", "component", "component.yaml")));
				Assert.True (File.Exists (tool.InDir ("nested", "lib", "component", "lib_512x512.png")));
			}
		}

		[Fact]
		public void PackageWritesAPackageThatValidates ()
		{
			using (var tool = new Tool ()) {
				var xam = tool.MakePackage ();
				var entries = Entries (xam);
				// Entries sit under a root folder named id-version, here awesome-1.0.
				Assert.Contains ("awesome-1.0/component/Manifest.xml", entries);
				Assert.Contains ("awesome-1.0/lib/ios/Awesome.dll", entries);
				// MakePackage with its default arguments builds no docs, so no /docs/ entry may
				// appear; PackageWithDocsRunsMdoc covers the opposite case.
				Assert.DoesNotContain (entries, e => e.Contains ("/docs/"));
				Assert.Equal (0, tool.Run (null, "validate", xam).Code);
			}
		}

		[Fact]
		public void PackageFindsUnlistedIconsAndFilesUnderARelativeTarget ()
		{
			using (var tool = new Tool ()) {
				var xam = tool.MakePackage ();
				var c = tool.InDir ("awesome", "component");
				var yaml = Path.Combine (c, "component.yaml");
				// The pattern matches CRLF line ends and removes the icons list and the license
				// line, so package must find both without the YAML naming them.
				File.WriteAllText (yaml, Regex.Replace (File.ReadAllText (yaml), "icons: \r\n(  - .*\r\n)+|license: License.md\r\n", ""));
				Directory.CreateDirectory (Path.Combine (c, "icons"));
				Directory.CreateDirectory (Path.Combine (c, "docs"));
				// The icons and the license move into subfolders that the YAML does not mention.
				foreach (var icon in Directory.GetFiles (c, "awesome_*.png"))
					File.Move (icon, Path.Combine (c, "icons", Path.GetFileName (icon)));
				File.Move (Path.Combine (c, "License.md"), Path.Combine (c, "docs", "License.md"));
				// xam is read again afterwards, so this run must overwrite the package that
				// MakePackage wrote.
				var result = tool.Run (null, "package", Path.Combine ("awesome", "component"));
				Assert.True (result.Code == 0, result.Output);
				// The icon keeps its icons/ subfolder in the package, while the license is
				// expected directly under component/.
				Assert.Contains ("awesome-1.0/component/icons/awesome_128x128.png", Entries (xam));
				Assert.Contains ("awesome-1.0/component/License.md", Entries (xam));
			}
		}

		[Fact]
		public void PackageWithDocsRunsMdoc ()
		{
			using (var tool = new Tool ()) {
				// With skipDocs false, mdoc output must add the tree, zip and source files under
				// docs.
				var entries = Entries (tool.MakePackage (skipDocs: false));
				Assert.Contains ("awesome-1.0/docs/awesome.tree", entries);
				Assert.Contains ("awesome-1.0/docs/awesome.zip", entries);
				Assert.Contains ("awesome-1.0/docs/awesome.source", entries);
			}
		}

		[Fact]
		public void ValidateNamesTheBrokenRule ()
		{
			using (var tool = new Tool ()) {
				var xam = tool.MakePackage ();
				// Deleting every samples entry leaves a manifest that still claims a sample the
				// package no longer holds.
				using (var archive = ZipFile.Open (xam, ZipArchiveMode.Update))
					foreach (var entry in archive.Entries.Where (e => e.FullName.Contains ("/samples/")).ToList ())
						entry.Delete ();
				var result = tool.Run (null, "validate", xam);
				// Any non-zero code passes, but the message must name the sample id.
				Assert.NotEqual (0, result.Code);
				Assert.True (result.Output.Contains ("Package claims to include sample with ID AwesomeSample, but no such sample was found."), result.Output);
			}
		}

		[Fact]
		public void CreateManuallyWritesAPackageFromOptions ()
		{
			using (var tool = new Tool ()) {
				var xam = tool.MakePackage ();
				var c = tool.InDir ("awesome", "component");
				var dll = tool.InDir ("Manual.dll");
				File.Copy (tool.InDir ("awesome", "lib", "ios", "Awesome.dll"), dll);
				File.Copy (Path.Combine (c, "awesome_128x128.png"), tool.InDir ("Manual_128x128.png"));
				// The same dll is given for ios and android, and it must appear under each
				// platform's lib folder with its own file name.
				var result = tool.Run (null, "create-manually", "Manual-1.2.xam", "--name=Manual Lib", "--publisher=Me",
					"--website=http://me.example", "--summary=A manual lib.", "--details=" + Path.Combine (c, "Details.md"),
					"--license=" + Path.Combine (c, "License.md"), "--getting-started=" + Path.Combine (c, "GettingStarted.md"),
					"--icon=" + tool.InDir ("Manual_128x128.png"),
					"--library=ios=" + dll, "--library=android=" + dll,
					"--sample=iOS Sample. Shows it.=" + tool.InDir ("awesome", "samples", "AwesomeSample", "AwesomeSample.sln"));
				Assert.True (result.Code == 0, result.Output);
				var entries = Entries (tool.InDir ("Manual-1.2.xam"));
				// The root folder, Manual-1.2, matches the output file name.
				Assert.Contains ("Manual-1.2/lib/ios/Manual.dll", entries);
				Assert.Contains ("Manual-1.2/lib/android/Manual.dll", entries);
				Assert.Contains ("Manual-1.2/samples/AwesomeSample/AwesomeSample.sln", entries);
			}
		}

		[Fact]
		public void CreateManuallyTakesTheRestFromATemplatePackage ()
		{
			using (var tool = new Tool ()) {
				var xam = tool.MakePackage (skipDocs: false);
				// Longer files left in the temp folder by an earlier run must not leave bytes behind.
				tool.Env ["TMPDIR"] = tool.InDir ("tmp");
				Directory.CreateDirectory (tool.InDir ("tmp", "awesome", "samples", "AwesomeSample"));
				// Overwriting these 40 characters with the template's 17-character "# awesome
				// details" without truncating would leave 23 stale characters.
				File.WriteAllText (tool.InDir ("tmp", "awesome", "Details.md"), "# a much longer text from an earlier run");
				File.WriteAllText (tool.InDir ("tmp", "awesome", "samples", "AwesomeSample", "AwesomeSample.sln"), new string ('x', 200));
				// --in takes everything from the template package; only the summary is replaced.
				var result = tool.Run (null, "create-manually", "awesome-1.1.xam", "--in=" + xam, "--summary=New summary");
				Assert.True (result.Code == 0, result.Output);
				Assert.Equal (0, tool.Run (null, "validate", tool.InDir ("awesome-1.1.xam")).Code);
				// The re-packed result must still validate, with the icon under component/icons/.
				Assert.Contains ("awesome-1.1/component/icons/awesome_128x128.png", Entries (tool.InDir ("awesome-1.1.xam")));
				Assert.Contains ("<summary>New summary</summary>", EntryText (tool.InDir ("awesome-1.1.xam"), "awesome-1.1/component/Manifest.xml"));
				Assert.Equal ("# awesome details", EntryText (tool.InDir ("awesome-1.1.xam"), "awesome-1.1/component/Details.md"));
				// The sample must match the source solution exactly, not the 200 x characters left
				// in the temp folder.
				Assert.Equal (File.ReadAllText (tool.InDir ("awesome", "samples", "AwesomeSample", "AwesomeSample.sln")),
					EntryText (tool.InDir ("awesome-1.1.xam"), "awesome-1.1/samples/AwesomeSample/AwesomeSample.sln"));
			}
		}

		[Fact]
		public void CreateManuallyRefusesANonSquareIcon ()
		{
			using (var tool = new Tool ()) {
				// The file is never created; the name check alone must reject the 512x256 icon.
				var result = tool.Run (null, "create-manually", "Manual-1.2.xam", "--icon=Manual_512x256.png");
				Assert.NotEqual (0, result.Code);
				Assert.Contains ("Icon name does not match format", result.Output);
			}
		}

		[Fact]
		public void InstallPutsThePackageInfoAndIconInTheCache ()
		{
			using (var tool = new Tool ()) {
				var xam = tool.MakePackage ();
				Assert.Equal (0, tool.Run (null, "install", xam).Code);
				// XDG_CACHE_HOME in the tool's environment fixes the cache root, so the test knows
				// where Xamarin/Components and Xamarin/ComponentInfo are.
				var cache = Path.Combine (tool.Env ["XDG_CACHE_HOME"], "Xamarin");
				Assert.True (File.Exists (Path.Combine (cache, "Components", "awesome-1.0.xam")));
				Assert.True (File.Exists (Path.Combine (cache, "ComponentInfo", "awesome-1.0.png")));
				// The .info file holds JSON with the alias written without spaces.
				Assert.Contains ("\"Alias\":\"awesome\"", File.ReadAllText (Path.Combine (cache, "ComponentInfo", "awesome-1.0.info")));
			}
		}

		[Fact]
		public void TransformWritesANuGetPackageWithHtmlBesideTheMarkdown ()
		{
			using (var tool = new Tool ()) {
				var xam = tool.MakePackage ();
				// A package whose framework has no NuGet name is skipped, and the next is still written.
				Directory.CreateDirectory (tool.InDir ("bad"));
				File.Copy (xam, tool.InDir ("bad", "awesome-1.0.xam"));
				// tvos is the framework in question; it is added only to the copy, so the good
				// package stays untouched.
				using (var archive = ZipFile.Open (tool.InDir ("bad", "awesome-1.0.xam"), ZipArchiveMode.Update))
					archive.CreateEntryFromFile (tool.InDir ("awesome", "lib", "ios", "Awesome.dll"), "awesome-1.0/lib/tvos/Awesome.dll");
				using (var archive = ZipFile.Open (xam, ZipArchiveMode.Update)) {
					// Entries ending in / are folder entries with no data, and the transform must
					// still succeed with them present.
					archive.CreateEntry ("awesome-1.0/component/screenshots/");
					archive.CreateEntry ("awesome-1.0/samples/AwesomeSample/");
				}
				// The bad package is listed first, so exit code 0 shows that a skipped package
				// neither stops the run nor fails it.
				Assert.Equal (0, tool.Run (null, "transform", tool.InDir ("bad", "awesome-1.0.xam"), xam).Code);
				// The NuGet package is written beside the xam as id.version.nupkg, here
				// awesome.1.0.nupkg.
				var entries = Entries (Path.Combine (Path.GetDirectoryName (xam), "awesome.1.0.nupkg"));
				// The package's lib/ios folder must map to lib/MonoTouch10.
				Assert.Contains ("lib/MonoTouch10/Awesome.dll", entries);
				Assert.Contains ("extras/Details.md", entries);
				Assert.Contains ("extras/Details.html", entries);
				// Details.html is Details.md rendered to HTML, so "# awesome details" becomes an
				// h1.
				Assert.Contains ("<h1>awesome details</h1>", EntryText (Path.Combine (Path.GetDirectoryName (xam), "awesome.1.0.nupkg"), "extras/Details.html"));
				Assert.Contains ("samples/AwesomeSample/AwesomeSample.sln", entries);
			}
		}

		[Fact]
		public void TransformTakesTheDescriptionFromTheGivenFile ()
		{
			using (var tool = new Tool ()) {
				var xam = tool.MakePackage ();
				File.WriteAllText (tool.InDir ("desc.md"), "My own description.");
				// The relative desc.md is resolved against the working folder, and its text must
				// replace the nuspec description.
				Assert.Equal (0, tool.Run (null, "transform", "-d", "desc.md", xam).Code);
				Assert.Contains ("<description>My own description.</description>", EntryText (Path.Combine (Path.GetDirectoryName (xam), "awesome.1.0.nupkg"), "awesome.nuspec"));
			}
		}
	}
}
