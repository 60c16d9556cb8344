/*
 * Validates an existing component package by passing the first argument to
 * PackageCreator.ValidatePackage. Extra arguments are ignored, and no argument at all throws
 * ArgumentException. Reporting the result is left to ValidatePackage.
 */
using System;
using Xamarin.Components.Packaging.Creation;

namespace Xamarin.Components
{
	[CommandHandler ("validate", CommandDescription = "Validates an existing Xamarin component package.")]
	public class ValidateCommandHandler : ICommandHandler
	{
		public string InvokedName { get; set; }

		public void ShowHelp ()
		{
			Console.WriteLine ("Usage: xamarin-component validate <path>");
			Console.WriteLine ("Validates a package located at <path>.");
			Console.WriteLine ();
		}

		public void Invoke (string[] args)
		{
			if (args.Length < 1)
				throw new ArgumentException ("Expected <path> argument.");

			var pc = new PackageCreator ();
			pc.ValidatePackage (args [0]);
		}
	}
}
