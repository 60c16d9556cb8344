using System;
using System.Collections.Generic;
using System.Linq;

namespace Xamarin.Components
{
	/// <summary>
	/// Both lookups pass inherit true, so attributes declared on base classes count too.
	/// </summary>
	public static class TypeExtensions
	{
		#region Public methods

		/// <summary>
		/// Inspects a type to see if it has a custom attribute.
		/// </summary>
		/// <returns><c>true</c>, if a custom attribute was found, false otherwise.</returns>
		/// <param name="self">The type to inspect.</param>
		/// <typeparam name="TAttribute">The attribute to look for.</typeparam>
		public static bool HasCustomAttribute<TAttribute>(this Type self)
			where TAttribute : Attribute
		{
			if (self == null)
				throw new ArgumentNullException ("self");

			// Fetch all of the attributes and pump it through LINQ's Any extension, since we don't care how many
			// matching attributes were returned from this call.
			return self.GetCustomAttributes(typeof(TAttribute), true).Any();
		}

		/// <summary>
		/// Gets the custom attributes associated with the given type.
		/// </summary>
		/// <returns>A collection of found attributes.</returns>
		/// <param name="self">The type to inspect.</param>
		/// <typeparam name="TAttribute">The attribute to filter for. If multiple attributes are specified, then use HasCustomAttribute</typeparam>
		public static IEnumerable<TAttribute> GetCustomAttributes<TAttribute>(this Type self)
			where TAttribute : Attribute
		{
			if (self == null)
				throw new ArgumentNullException ("self");

			// Cast each object to the TAttribute in a LINQ expression. Each attribute should also be TAttribute.
			return self.GetCustomAttributes(typeof(TAttribute), true).Cast<TAttribute>();
		}

		#endregion
	}
}
