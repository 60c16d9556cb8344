/*
 * Maps command words to handler classes by scanning this assembly for classes marked with
 * CommandHandlerAttribute, and a class may carry several of these attributes to answer to several
 * words. The word-to-type table is built on the first lookup and kept in a static field for later
 * lookups. Each lookup creates a new handler instance and records the word that selected it. A
 * separate listing yields each non-hidden word with its description, for help output.
 */
using System;
using System.Linq;
using System.Reflection;
using Xamarin.Components.Packaging;
using System.Collections.Generic;

namespace Xamarin.Components
{
	[AttributeUsage (AttributeTargets.Class, AllowMultiple = true, Inherited = true)]
	public sealed class CommandHandlerAttribute : Attribute {
		public string Command { get; private set; }
		public string CommandDescription { get; set; }
		public bool Hidden { get; set; }

		public CommandHandlerAttribute(string commandName) {
			Command = commandName;
		}
	}

	class CommandHandler
	{
		/// <summary>
		/// Null until the first GetCommandHandler call fills it.
		/// </summary>
		static IDictionary<string, Type> commandHandlers;

		static IEnumerable<Type> GetListOfCommandHandlerTypes() {
			var types = typeof(CommandHandler).Assembly.GetTypes ();
			return types.Where (t => t.HasCustomAttribute<CommandHandlerAttribute> ());
		}

		static IDictionary<string, Type> BuildCommandHandlerTypeList() {
			var commandHandlers = GetListOfCommandHandlerTypes ();
			// ToDictionary throws if two attributes declare the same command word.
			return CreateCommandHandlerIterator (commandHandlers)
				.ToDictionary (kvp => kvp.Key, kvp => kvp.Value);
		}

		static IEnumerable<KeyValuePair<string, Type>> CreateCommandHandlerIterator(IEnumerable<Type> commandHandlers) {
			foreach (var type in commandHandlers) {
				foreach (var attr in type.GetCustomAttributes<CommandHandlerAttribute> ()) {
					yield return new KeyValuePair <string, Type>(attr.Command, type);
				}					
			}
		}

		internal static IEnumerable<Tuple<string, string>> GetCommandsWithDescriptions() {
			foreach (var type in GetListOfCommandHandlerTypes()) {
				var attrs = type.GetCustomAttributes<CommandHandlerAttribute> ().Where (ha => !ha.Hidden);
				foreach (var attr in attrs) {
					yield return Tuple.Create (attr.Command, attr.CommandDescription);
				}
			}
		}

		internal static ICommandHandler GetCommandHandler (string command)
		{
			if (commandHandlers == null) {
				commandHandlers = BuildCommandHandlerTypeList ();
			}

			ICommandHandler handler = null;
			Type type;
			if (commandHandlers.TryGetValue (command, out type)) {
				// The handler class needs a public parameterless constructor for this call to
				// work.
				handler = (ICommandHandler)Activator.CreateInstance (type);
				handler.InvokedName = command;
			}

			return handler;
		}
	}
}
