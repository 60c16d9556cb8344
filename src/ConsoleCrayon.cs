/*
 * Temporarily switches the console colors, remembering the previous ones and restoring them on
 * Dispose, so it is meant to wrap output in a using block.
 */
using System;

namespace Xamarin.Components
{
	class ConsoleCrayon : IDisposable
	{
		ConsoleColor oldFg, oldBg;

		public ConsoleCrayon(ConsoleColor foreground, ConsoleColor background)
		{
			oldFg = Console.ForegroundColor;
			oldBg = Console.BackgroundColor;

			Console.ForegroundColor = foreground;
			Console.BackgroundColor = background;
		}

		#region IDisposable implementation

		public void Dispose()
		{
			Console.ForegroundColor = oldFg;
			Console.BackgroundColor = oldBg;
		}

		#endregion
	}
}
