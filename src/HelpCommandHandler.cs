/*
 * With an argument, looks up that command through CommandHandler and shows its help, exiting with
 * code 1 when no handler is found. Without one, prints the general usage and then every command
 * with its description.
 */
using System;

namespace Xamarin.Components
{
	[CommandHandler ("help", CommandDescription = "Lists the commands, or shows the help of the given command")]
	public class HelpCommandHandler : ICommandHandler
	{
		public string InvokedName { get; set; }

		public void Invoke (string[] args)
		{
			if (args.Length > 0) {
				var handler = CommandHandler.GetCommandHandler (args [0]);
				if (handler == null) {
					Log.Error ("Could not find handler for {0}.", args [0]);
					Environment.Exit (1);
				}
				handler.ShowHelp ();
				return;
			}

			ShowHelp ();
			Console.WriteLine ();
			Console.WriteLine ("Commands:");
			// {0,-18} pads the name to 18 characters, so descriptions line up in a column; a
			// longer name pushes its description right.
			foreach (var command in CommandHandler.GetCommandsWithDescriptions ())
				Console.WriteLine ("  {0,-18}{1}", command.Item1, command.Item2);
		}

		public void ShowHelp ()
		{
			Console.WriteLine ("Usage: xamarin-component <command> [OPTIONS]+");
			Console.WriteLine ("Run `xamarin-component help <command>' for the options of a command.");
		}
	}
}
