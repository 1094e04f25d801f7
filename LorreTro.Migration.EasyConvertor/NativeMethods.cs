using System;

namespace LorreTro.Migration.EasyConvertor
{
	/// <summary>
	/// What the program once called in user32, done in managed code so that it runs under Mono.
	/// </summary>
	internal static class NativeMethods
	{
		/// <summary>
		/// Plays the simple beep whatever the sound type asked for.
		/// </summary>
		internal static bool MessageBeep(int type)
		{
			Console.Beep();
			return true;
		}
	}
}
