/*
 * Holds one sample declared in a component manifest. Every value, whether it comes from XML or
 * from the constructor, passes through property setters that delegate checks to ComponentManifest.
 */
using System;
using System.Xml.Linq;

namespace Xamarin.Components.Packaging
{
	public class ComponentSample
	{
		/// <summary>
		/// Passes null through unchanged so the setter checks decide how a missing value is
		/// handled.
		/// </summary>
		static string Trim (string value)
		{
			if (value == null) {
				return null;
			}
			return value.Trim ();
		}

		/// <summary>
		/// Takes the id attribute and the name and summary child elements, all required, and trims
		/// them before the setter checks run.
		/// </summary>
		public static ComponentSample FromElement (XElement el)
		{
			return new ComponentSample (
				Trim ((string)ComponentManifest.GetRequiredAttribute (el, "id")),
				Trim ((string)ComponentManifest.GetRequiredElement (el, "name")),
				Trim ((string)ComponentManifest.GetRequiredElement (el, "summary")));
		}

		/// <summary>
		/// Assigns through the properties, so direct construction runs the same checks as
		/// FromElement.
		/// </summary>
		public ComponentSample (string id, string name, string summary)
		{
			Id = id;
			Name = name;
			Summary = summary;
		}

		string id;
		public string Id {
			get { return id; }
			set { id = ComponentManifest.CheckSampleId (value); }
		}

		string name;
		public string Name {
			get { return name; }
			set { name = ComponentManifest.CheckValueLength (value, "name", "sample", ComponentManifest.NameLength); }
		}

		string summary;
		public string Summary {
			get { return summary; }
			set { summary = ComponentManifest.CheckValueLength (value, "summary", "sample", ComponentManifest.SummaryLength); }
		}

		public string SolutionFile {
			// Relative path built with the platform separator, unlike the '/' paths used for ZIP
			// entries in ComponentPackage.
			get { return System.IO.Path.Combine ("samples", Id, Id + ".sln"); }
		}

		public string DetailsFile {
			get { return System.IO.Path.Combine ("samples", Id, "Details.md"); }
		}
	}
}
