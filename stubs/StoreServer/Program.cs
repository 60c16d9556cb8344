// Stand-in for the component store servers that xamarin-component talks to (they are outside hosts
// that cannot be had here). It listens on 127.0.0.1 and answers the paths that the tool calls from
// the packages, images and tool updates that it holds in its data folder.
// Usage: dotnet StoreServer.dll <port> <data folder> <email> <password>
using System.IO.Compression;
using System.Security.Cryptography;
using System.Xml.Linq;

var port = args [0];
var data = Path.GetFullPath (args [1]);
var (email, password) = (args [2], args [3]);
var tokens = new HashSet<string> ();

var builder = WebApplication.CreateBuilder ();
builder.Logging.ClearProviders ();
var app = builder.Build ();
app.Urls.Add ("http://127.0.0.1:" + port);

bool SignedIn (HttpRequest request) =>
	request.Cookies.TryGetValue ("XAM_AUTH", out var token) && tokens.Contains (token);

IResult Refused () => Results.Json (new { success = false, error = "Not signed in." }, statusCode: 401);

string PackagePath (string id, string version, bool trial = false)
{
	var dir = Path.Combine (data, id, version);
	return Directory.Exists (dir)
		? Directory.GetFiles (dir, "*.xam").FirstOrDefault (f => f.EndsWith ("-trial.xam") == trial)
		: null;
}

ZipArchiveEntry Entry (ZipArchive zip, string suffix) =>
	zip.Entries.FirstOrDefault (e => e.FullName.EndsWith (suffix, StringComparison.OrdinalIgnoreCase));

string Text (ZipArchive zip, string suffix)
{
	var entry = Entry (zip, suffix);
	if (entry == null)
		return null;
	using var reader = new StreamReader (entry.Open ());
	return reader.ReadToEnd ();
}

app.MapPost ("/api/login", (HttpContext context) => {
	var form = context.Request.Form;
	if (form ["email"] != email || form ["password"] != password)
		return Results.Json (new { success = false, error = "Wrong email or password." }, statusCode: 401);
	var token = Guid.NewGuid ().ToString ("N");
	lock (tokens)
		tokens.Add (token);
	context.Response.Cookies.Append ("XAM_AUTH", token);
	return Results.Json (new { success = true });
});

app.MapPost ("/api/submit", async (HttpRequest request) => {
	if (!SignedIn (request))
		return Refused ();
	var file = (await request.ReadFormAsync ()).Files.FirstOrDefault ();
	if (file == null)
		return Results.Json (new { success = false, error = "No package was sent." });
	var bytes = new MemoryStream ();
	await file.CopyToAsync (bytes);
	XElement manifest;
	try {
		using var zip = new ZipArchive (new MemoryStream (bytes.ToArray ()));
		manifest = XElement.Parse (Text (zip, "component/Manifest.xml"));
	} catch (Exception e) {
		return Results.Json (new { success = false, error = "Not a component package: " + e.Message });
	}
	var dir = Path.Combine (data, (string)manifest.Attribute ("id"), (string)manifest.Element ("version"));
	Directory.CreateDirectory (dir);
	File.WriteAllBytes (Path.Combine (dir, Path.GetFileName (file.FileName)), bytes.ToArray ());
	return Results.Json (new { success = true, error = "" });
});

app.MapGet ("/api/available_versions", (string alias) => {
	var dir = Path.Combine (data, alias);
	return Results.Json (Directory.Exists (dir)
		? Directory.GetDirectories (dir).Select (Path.GetFileName).Where (v => PackagePath (alias, v) != null).ToArray ()
		: new string [0]);
});

app.MapGet ("/api/component_info/{id}/{version}", (string id, string version) => {
	var path = PackagePath (id, version);
	if (path == null)
		return Results.NotFound ();
	using var zip = ZipFile.OpenRead (path);
	var manifest = XElement.Parse (Text (zip, "component/Manifest.xml"));
	var trial = PackagePath (id, version, true);
	return Results.Json (new {
		Name = (string)manifest.Element ("name"),
		Id = Math.Abs (id.GetHashCode ()),
		Alias = id,
		Description = Text (zip, "component/Details.md"),
		Summary = (string)manifest.Element ("summary"),
		Version = version,
		QuickStart = Text (zip, "component/GettingStarted.md"),
		Hash = Convert.ToHexStringLower (MD5.HashData (File.ReadAllBytes (path))),
		TargetPlatforms = zip.Entries.Select (e => e.FullName.Split ('/')).Where (p => p.Length > 3 && p [1] == "lib")
			.Select (p => p [2]).Distinct ().ToArray (),
		TrialHash = trial == null ? null : Convert.ToHexStringLower (MD5.HashData (File.ReadAllBytes (trial))),
	}, new System.Text.Json.JsonSerializerOptions ());
});

app.MapGet ("/icon/{id}", (string id) => {
	var version = Directory.Exists (Path.Combine (data, id))
		? Directory.GetDirectories (Path.Combine (data, id)).Select (Path.GetFileName).Where (v => PackagePath (id, v) != null)
			.OrderByDescending (v => Version.TryParse (v, out var parsed) ? parsed : new Version ()).FirstOrDefault ()
		: null;
	if (version == null)
		return Results.NotFound ();
	using var zip = ZipFile.OpenRead (PackagePath (id, version));
	var icon = Entry (zip, "_128x128.png");
	if (icon == null)
		return Results.NotFound ();
	var bytes = new MemoryStream ();
	using (var stream = icon.Open ())
		stream.CopyTo (bytes);
	return Results.Bytes (bytes.ToArray (), "image/png");
});

IResult Download (HttpRequest request, string id, string version, bool trial)
{
	if (!SignedIn (request))
		return Refused ();
	var path = PackagePath (id, version, trial);
	return path == null ? Results.NotFound () : Results.File (path, "application/zip", Path.GetFileName (path));
}
app.MapGet ("/api/download", (HttpRequest request, string id, string version) => Download (request, id, version, false));
app.MapGet ("/api/trial", (HttpRequest request, string id, string version) => Download (request, id, version, true));

app.MapPost ("/api/add_image", async (HttpRequest request, string alias, string version) => {
	if (!SignedIn (request))
		return Refused ();
	if (!Directory.Exists (Path.Combine (data, alias)))
		return Results.Json (new { success = false, error = "Unknown component " + alias + "." });
	var file = (await request.ReadFormAsync ()).Files.FirstOrDefault ();
	if (file == null)
		return Results.Json (new { success = false, error = "No image was sent." });
	var dir = Path.Combine (data, alias, "images", version ?? "");
	Directory.CreateDirectory (dir);
	using (var target = File.Create (Path.Combine (dir, Path.GetFileName (file.FileName))))
		await file.CopyToAsync (target);
	return Results.Json (new { success = true, error = "" });
});

// Tool updates are held as <data>/updates/<version>.zip, with release notes in <version>.txt.
var updates = Path.Combine (data, "updates");
app.MapGet ("/api/check_tool_updates", (HttpRequest request) => {
	var current = Version.Parse (request.Query ["xamarin-component"]);
	var newest = (Directory.Exists (updates) ? Directory.GetFiles (updates, "*.zip") : new string [0])
		.Select (f => Version.TryParse (Path.GetFileNameWithoutExtension (f), out var v) ? v : null)
		.Where (v => v != null && v > current).Max ();
	if (newest == null)
		return Results.Text ("null", "application/json");
	var notes = Path.Combine (updates, newest + ".txt");
	return Results.Json (new {
		Version = newest.ToString (),
		ReleaseNotes = File.Exists (notes) ? File.ReadAllText (notes) : "",
		DownloadUrl = $"{request.Scheme}://{request.Host}/updates/{newest}.zip",
	}, new System.Text.Json.JsonSerializerOptions ());
});
app.MapGet ("/updates/{name}", (string name) => {
	var path = Path.Combine (updates, Path.GetFileName (name));
	return File.Exists (path) ? Results.File (path, "application/zip") : Results.NotFound ();
});

app.Run ();
