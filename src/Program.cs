/*
 * Picks the command named by the first argument, or help when there are no arguments, and runs
 * that handler with the remaining arguments.
 */
using System;
using System.Linq;

namespace Xamarin.Components
{
	class MainClass
	{
		internal static ICommandHandler CurrentCommand { get; set; }

		public static void Main(string[] args)
		{
			var command = args.Length < 1 ? "help" : args[0];

			var handler = CommandHandler.GetCommandHandler(command);

			if (handler == null)
			{
				Log.Error("Could not find handler for {0}.", command);
				Environment.Exit(1);
			}

			CurrentCommand = handler;
			CurrentCommand.Invoke(args.Skip(1).ToArray());
		}
	}
}
