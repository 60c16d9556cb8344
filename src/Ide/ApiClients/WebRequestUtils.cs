/*
 * Builds request URLs by appending slash-separated path segments to an endpoint and, where needed,
 * a query string made from an object's properties.
 */
using System.ComponentModel;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Collections.Specialized;
using System.Linq;
using System.Web;

namespace Xamarin.Components.Ide.ApiClients
{
	public static class WebRequestUtils
	{
		internal static string BuildUrl (string endpoint, params string [] args)
		{
			var sb = new System.Text.StringBuilder (endpoint);
			foreach (var a in args) {
				sb.Append ("/");
				sb.Append (a);
			}
			return sb.ToString ();
		}
		
		static NameValueCollection ObjectToNameValueCollection (object value)
		{
			// Parsing an empty string yields an empty collection whose ToString writes name=value
			// pairs joined by "&".
			var q = System.Web.HttpUtility.ParseQueryString ("");
			foreach (var prop in TypeDescriptor.GetProperties (value.GetType ()).Cast<PropertyDescriptor> ()) {
				// The collection encodes each value when it is turned into a string.
				q.Add (prop.Name, prop.GetValue (value).ToString ());
			}
			return q;
		}
		
		/// <summary>
		/// For an object like new { Id = "Foo", Version = "1.2" } the result ends in
		/// "?Id=Foo&amp;Version=1.2".
		/// </summary>
		internal static string BuildUrl (string endpoint, string[] args, object query)
		{
			var url = BuildUrl (endpoint, args);
			return url + "?" + ObjectToNameValueCollection (query).ToString ();
		}
	}
}
