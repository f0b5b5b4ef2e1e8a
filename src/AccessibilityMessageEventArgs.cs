/*
 * Carries one hook event to subscribers; the listener fills Object and Win32Error after
 * construction.
 */
using System;

namespace BradaTra.ManagedAccessibility {
    public class AccessibilityMessageEventArgs : EventArgs {
        internal AccessibilityMessageEventArgs(WindowsEvents windowsEvent , IntPtr windowHandle) {
            WindowsEvent=windowsEvent;
            WindowHandle=windowHandle;
            // Fixed to the whole-window identifier, which the listener uses for every object
            // lookup.
            ObjectIdentifier=AccessibilityObjectIdentifiers.Window;
        }

        public object Object { get; internal set; }
        public AccessibilityObjectIdentifiers ObjectIdentifier { get; private set; }
        public int Win32Error { get; internal set; }
        public IntPtr WindowHandle { get; private set; }
        public WindowsEvents WindowsEvent { get; private set; }
    }
}
