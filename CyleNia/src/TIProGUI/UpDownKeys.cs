using System;
using System.Runtime.CompilerServices;

namespace CyleNia.TIProGUI
{
    /// <summary>
    /// Whether the up or down arrow is held, for the classic grids' row-entry handlers, read
    /// through WPF's keyboard. Where WPF cannot load (Mono) no key counts as held, so the
    /// handlers themselves need no WPF.
    /// </summary>
    public static class UpDownKeys
    {
        public static bool IsHeld()
        {
            try
            {
                return IsHeldWpf();
            }
            catch (Exception e) when (e is System.IO.FileNotFoundException || e is TypeLoadException)
            {
                return false;
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool IsHeldWpf()
        {
            return System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.Down) || System.Windows.Input.Keyboard.IsKeyDown(System.Windows.Input.Key.Up);
        }
    }
}
