/*
 * Runs the online commands against a Store, which gives access to a Tool, a Login call and the
 * Data folder where submitted files are found. The tests check both the tool's output and the
 * files the store keeps. SubmitTwoVersions signs in and submits versions 1.0 and 2.0 of the
 * awesome package, giving later tests a component with two versions to check, restore and add
 * images to. The login test reads the jar location from COOKIE_JAR_PATH in the tool's environment,
 * and the update test runs a copied build.
 */
using System.IO;
using System.IO.Compression;
using Xunit;

namespace Xamarin.Components.Tests
{
	public class OnlineJobTests
	{
		// Signs in, then submits the package that `package` writes for version 1.0 and for 2.0.
		static void SubmitTwoVersions (Store store)
		{
			store.Login ();
			Assert.Equal (0, store.Tool.Run (null, "submit", store.Tool.MakePackage ()).Code);
			var yaml = store.Tool.InDir ("awesome", "component", "component.yaml");
			// Bumping the version in component.yaml makes the next package run write
			// awesome-2.0.xam in the component folder.
			File.WriteAllText (yaml, File.ReadAllText (yaml).Replace ("version: \"1.0\"", "version: \"2.0\""));
			// The exit code is not checked here; the submit below fails if no 2.0 package was
			// written.
			store.Tool.Run (null, "package", store.Tool.InDir ("awesome", "component"));
			Assert.Equal (0, store.Tool.Run (null, "submit", store.Tool.InDir ("awesome", "component", "awesome-2.0.xam")).Code);
		}

		[Fact]
		public void LoginKeepsTheCookieAndRefusesAWrongPassword ()
		{
			using (var store = new Store ()) {
				var jar = store.Tool.Env ["COOKIE_JAR_PATH"];
				// A wrong password must exit with 1 and leave no cookie jar file at all.
				var wrong = store.Login ("wrong");
				Assert.Equal (1, wrong.Code);
				Assert.Contains ("Login failed", wrong.Output);
				Assert.False (File.Exists (jar));
				Assert.Equal (0, store.Login ().Code);
				// Only the successful login writes the jar, whose text must begin with the
				// example.test domain followed by a comma.
				Assert.StartsWith ("example.test,", File.ReadAllText (jar));
			}
		}

		[Fact]
		public void SubmitStoresEachVersion ()
		{
			using (var store = new Store ()) {
				SubmitTwoVersions (store);
				// Each version lands in a folder named by id and version and keeps its own file
				// name.
				Assert.True (File.Exists (Path.Combine (store.Data, "awesome", "1.0", "awesome-1.0.xam")));
				Assert.True (File.Exists (Path.Combine (store.Data, "awesome", "2.0", "awesome-2.0.xam")));
			}
		}

		[Fact]
		public void SubmitWithoutSigningInStopsWhenTheUserDeclines ()
		{
			using (var store = new Store ()) {
				// Without a cookie, submit prompts, and the "n" answer must end the run before any
				// upload.
				var result = store.Tool.Run ("n\n", "submit", store.Tool.MakePackage ());
				Assert.Equal (1, result.Code);
				// The missing awesome folder shows that the store received nothing.
				Assert.False (Directory.Exists (Path.Combine (store.Data, "awesome")));
			}
		}

		[Fact]
		public void CheckSaysWhetherAComponentOrVersionExists ()
		{
			using (var store = new Store ()) {
				SubmitTwoVersions (store);
				var found = store.Tool.Run (null, "check", "awesome");
				Assert.Equal (0, found.Code);
				Assert.Contains ("Verified that component exists.", found.Output);
				// --version narrows the check to one version; 2.0 was submitted and 3.0 was not.
				Assert.Contains ("Verified that component exists.", store.Tool.Run (null, "check", "--version=2.0", "awesome").Output);
				var noVersion = store.Tool.Run (null, "check", "--version=3.0", "awesome");
				Assert.Equal (1, noVersion.Code);
				Assert.Contains ("Could not find component `awesome', version 3.0", noVersion.Output);
				// An unknown component gets its own message, with no version in it.
				var missing = store.Tool.Run (null, "check", "nothere");
				Assert.Equal (1, missing.Code);
				Assert.Contains ("Could not find component `nothere'", missing.Output);
			}
		}

		[Fact]
		public void RestoreUnpacksReferencedComponentsBesideTheSolution ()
		{
			using (var store = new Store ()) {
				SubmitTwoVersions (store);
				Directory.CreateDirectory (store.Tool.InDir ("app", "App"));
				// The solution lists one project, App\App.csproj, through which the component
				// references are found.
				File.WriteAllText (store.Tool.InDir ("app", "App.sln"), "Project(\"{FAE04EC0-301F-11D3-BF4B-00C04F79EFBC}\") = \"App\", \"App\\App.csproj\", \"{11111111-2222-3333-4444-555555555555}\"\nEndProject\n");
				// awesome is referenced twice, at 1.0 and 2.0, so one restore handles two
				// packages.
				File.WriteAllText (store.Tool.InDir ("app", "App", "App.csproj"), "<Project xmlns=\"http://schemas.microsoft.com/developer/msbuild/2003\"><ItemGroup>" +
					"<XamarinComponentReference Include=\"awesome\"><Version>1.0</Version></XamarinComponentReference>" +
					"<XamarinComponentReference Include=\"awesome\"><Version>2.0</Version></XamarinComponentReference></ItemGroup></Project>");
				// A broken package already in the cache fails on its own and leaves the other restored.
				var cache = Path.Combine (store.Tool.Env ["XDG_CACHE_HOME"], "Xamarin");
				Directory.CreateDirectory (Path.Combine (cache, "ComponentInfo"));
				Directory.CreateDirectory (Path.Combine (cache, "Components"));
				File.WriteAllText (Path.Combine (cache, "ComponentInfo", "awesome-2.0.png"), "icon");
				File.WriteAllText (Path.Combine (cache, "ComponentInfo", "awesome-2.0.info"), "{}");
				// The cached 2.0 package has a single entry under wrong-root instead of
				// awesome-2.0.
				using (var zip = ZipFile.Open (Path.Combine (cache, "Components", "awesome-2.0.xam"), ZipArchiveMode.Create))
					zip.CreateEntry ("wrong-root/file.txt");
				var result = store.Tool.Run (null, "restore", store.Tool.InDir ("app", "App.sln"));
				// Both messages must appear: the failing 2.0 must not stop 1.0 from being
				// restored.
				Assert.Contains ("Successfully restored awesome v1.0", result.Output);
				Assert.Contains ("Failed to restore awesome v2.0", result.Output);
				// Restored files go to Components/id-version beside the solution and keep the
				// package's inner layout.
				Assert.True (File.Exists (store.Tool.InDir ("app", "Components", "awesome-1.0", "lib", "ios", "Awesome.dll")));
			}
		}

		[Fact]
		public void AddImageUploadsToAKnownComponentOnly ()
		{
			using (var store = new Store ()) {
				SubmitTwoVersions (store);
				var image = store.Tool.InDir ("awesome", "component", "awesome_128x128.png");
				// -v=2.0 picks the version, and both images are sent in one run.
				var both = store.Tool.Run (null, "add-image", "-v=2.0", "awesome", image, store.Tool.InDir ("awesome", "component", "awesome_512x512.png"));
				Assert.Equal (0, both.Code);
				// Splitting on "Success!" gives one more piece than there are matches, so two
				// successes give 3 pieces, and 3 - 1 = 2, one per image.
				Assert.Equal (2, both.Output.Split ("Success!").Length - 1);
				// Images are kept under images/<version> in the component's folder.
				Assert.True (File.Exists (Path.Combine (store.Data, "awesome", "images", "2.0", "awesome_128x128.png")));
				Assert.True (File.Exists (Path.Combine (store.Data, "awesome", "images", "2.0", "awesome_512x512.png")));
				// The unknown alias must be refused with code 1 before any image is stored.
				var unknown = store.Tool.Run (null, "add-image", "nothere", image);
				Assert.Equal (1, unknown.Code);
				Assert.Contains ("Component nothere does not exist", unknown.Output);
			}
		}

		[Fact]
		public void UpdateSwapsInANewerBuildOnly ()
		{
			using (var store = new Store ()) {
				// The update replaces the running dll, so a copy of the build is updated.
				var copy = store.Tool.InDir ("tool");
				Directory.CreateDirectory (copy);
				// Every file beside the test's copy of the tool is copied, so the copy can run on
				// its own.
				foreach (var file in Directory.GetFiles (Path.GetDirectoryName (typeof (InstallCommandHandler).Assembly.Location)))
					File.Copy (file, Path.Combine (copy, Path.GetFileName (file)));
				// Run uses Program, so the update replaces the copy and not the build under test.
				store.Tool.Program = Path.Combine (copy, "xamarin-component.dll");
				// With no updates folder in the store, the tool must find nothing newer.
				Assert.Contains ("No updates found.", store.Tool.Run (null, "update").Output);
				Directory.CreateDirectory (Path.Combine (store.Data, "updates"));
				using (var zip = ZipFile.Open (Path.Combine (store.Data, "updates", "9.0.0.0.zip"), ZipArchiveMode.Create))
				using (var writer = new StreamWriter (zip.CreateEntry ("xamarin-component.dll").Open ()))
					writer.Write ("new build");
				// A backup left by an earlier update is replaced.
				File.WriteAllText (Path.Combine (copy, "xamarin-component.old"), "older build");
				var result = store.Tool.Run (null, "update");
				Assert.Contains ("xamarin-component v9.0.0.0 is available", result.Output);
				// The program file now holds the zip's text, which shows the dll was swapped.
				Assert.Equal ("new build", File.ReadAllText (store.Tool.Program));
			}
		}
	}
}
