using System;
using System.Globalization;
using System.Runtime.InteropServices;

namespace BradaTra.ManagedAccessibility.Example {
    /// <summary>
    /// Listens to the desktop's WinEvents and announces a name change of each window given in hex
    /// on the command line, printing each event that arrives.
    /// </summary>
    internal static class Program {
        [DllImport("user32.dll")]
        private static extern void NotifyWinEvent( WindowsEvents @event , IntPtr hwnd , int idObject , int idChild );

        private static void Main( string[] args ) {
            using ( WindowsEventsListener listener = new WindowsEventsListener() ) {
                listener.MsgProc+=( sender , e ) => Console.WriteLine( "{0} window {1:X} error {2:X8} object {3}" , e.WindowsEvent , e.WindowHandle.ToInt64() , e.Win32Error , e.Object );
                foreach ( string arg in args )
                    NotifyWinEvent( WindowsEvents.ObjectNameChange , new IntPtr( long.Parse( arg , NumberStyles.HexNumber ) ) , 0 , 0 );
            }
        }
    }
}
