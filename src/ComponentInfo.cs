/*
 * Plain data record that InstallCommandHandler fills from a package and serializes to JSON as the
 * cached .info file.
 */
using Newtonsoft.Json;

namespace Xamarin.Components
{
	[JsonObject ("Component")]
	class ComponentInfo
	{
		public string Name { get; set; }
		public int Id { get; set; }
		public string Alias { get; set; }
		public string Description { get; set; }
		public string Summary { get; set; }
		public string Version { get; set; }
		public string QuickStart { get; set; }
		/// <summary>
		/// InstallCommandHandler sets this to the package's lowercase hex MD5 digest.
		/// </summary>
		public string Hash { get; set; }
		public string[] TargetPlatforms { get; set; }
		public string TrialHash { get; set; }
	}
}
