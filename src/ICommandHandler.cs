/*
 * Contract for commands: a settable invoked name, help text, and invocation with arguments.
 */
namespace Xamarin.Components
{
	interface ICommandHandler
	{
		string InvokedName { get; set; }

		void ShowHelp ();

		void Invoke (string[] args);
	}
}
