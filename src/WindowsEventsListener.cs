/*
 * Installs a system-wide WinEvent hook over the full event range and republishes each native
 * callback as the managed MsgProc event. WindowsHookProc builds the args, asks oleacc for the
 * window's accessible object, records the result code and raises MsgProc to the handlers attached
 * at that moment. The hook handle and the SynchronizationContext are captured at construction, and
 * the unhook runs in Dispose or, from the finalizer, on that captured context.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace BradaTra.ManagedAccessibility {
    public class WindowsEventsListener : IDisposable {
        private readonly SynchronizationContext _context;
        private readonly IntPtr _handle;
        /// <summary>
        /// Holds the callback delegate so the garbage collector cannot reclaim it while native code
        /// still calls through the pointer handed to SetWinEventHook.
        /// </summary>
        private WindowsHookHandler _handler;
        private EventHandler<AccessibilityMessageEventArgs> _msgProc;

        public WindowsEventsListener() {
            _handler=WindowsHookProc;
            _context=SynchronizationContext.Current;
            // Process and thread 0 hook every process and thread; flags 0 means callbacks arrive
            // out of context on this thread, which needs a message loop to receive them.
            _handle=NativeMethods.SetWinEventHook( WindowsEvents.EventMin , WindowsEvents.EventMax , IntPtr.Zero , _handler , 0 , 0 , 0 );
        }

        ~WindowsEventsListener() {
            // UnhookWinEvent fails on any thread but the one that set the hook, so the unhook is
            // posted to that thread's context; the posted call keeps the callback alive until then.
            if ( _context!=null )
                _context.Post( state => this.Dispose( false ) , null );
            else
                this.Dispose( false );
        }

        public event EventHandler<AccessibilityMessageEventArgs> MsgProc {
            add {
                EventHandler<AccessibilityMessageEventArgs> previousHandler;
                EventHandler<AccessibilityMessageEventArgs> currentHandler = _msgProc;
                // Lock-free add: combine with the last seen list and publish only if the field
                // still holds it, otherwise retry with the newer list so no concurrent
                // subscription is lost.
                do {
                    previousHandler=currentHandler;
                    EventHandler<AccessibilityMessageEventArgs> newHandler = ( EventHandler<AccessibilityMessageEventArgs> ) Delegate.Combine( previousHandler , value );
                    currentHandler=Interlocked.CompareExchange( ref _msgProc , newHandler , previousHandler );
                } while ( currentHandler!=previousHandler );
            }
            remove {
                EventHandler<AccessibilityMessageEventArgs> previousHandler;
                EventHandler<AccessibilityMessageEventArgs> currentHandler = _msgProc;
                // Same retry loop as add; removing a handler that is not attached leaves the list
                // unchanged.
                do {
                    previousHandler=currentHandler;
                    EventHandler<AccessibilityMessageEventArgs> newHandler = ( EventHandler<AccessibilityMessageEventArgs> ) Delegate.Remove( previousHandler , value );
                    currentHandler=Interlocked.CompareExchange( ref _msgProc , newHandler , previousHandler );
                } while ( currentHandler!=previousHandler );
            }
        }

        public void Dispose() {
            this.Dispose( true );
            GC.SuppressFinalize( this );
        }

        /// <summary>
        /// Unhooks in both paths; only an explicit Dispose clears the callback reference.
        /// </summary>
        protected virtual void Dispose( bool disposing ) {
            if ( disposing )
                _handler=null;
            NativeMethods.UnhookWinEvent( _handle );
        }

        private void OnMsgProc( AccessibilityMessageEventArgs e ) {
            // ?. reads the field once, so a handler removed on another thread cannot turn it null
            // between the check and the call.
            _msgProc?.Invoke( this , e );
        }

        private void WindowsHookProc( IntPtr hWinEventHook , WindowsEvents @event , IntPtr hwnd , int idObject , int idChild , uint dwEventThread , uint dwmsEventTime ) {
            AccessibilityMessageEventArgs args = new AccessibilityMessageEventArgs( @event , hwnd );
            object obj = null;
            // obj starts null and the result code is stored as-is, so subscribers check Win32Error
            // before using Object.
            args.Win32Error=NativeMethods.AccessibleObjectFromWindow( hwnd , args.ObjectIdentifier , ref _iidIAccessible , ref obj );
            args.Object=obj;
            OnMsgProc( args );
        }

        /// <summary>
        /// Passed by ref as the requested interface ID, so it cannot be readonly: C# rejects ref to
        /// a static readonly field outside a static constructor.
        /// </summary>
        private static Guid _iidIAccessible = new Guid( "{618736E0-3C3D-11CF-810C-00AA00389B71}" );

        private static class NativeMethods {
            [DllImport("User32.dll" , EntryPoint="SetWinEventHook" , SetLastError=true)]
            public static extern IntPtr SetWinEventHook( WindowsEvents eventMin , WindowsEvents eventMax , IntPtr hmodWinEventProc , WindowsHookHandler lpfnWinEventProc , uint idProcess , uint idThread , uint dwFlags );

            [DllImport("user32.dll" , EntryPoint="UnhookWinEvent")]
            public static extern bool UnhookWinEvent( IntPtr hWinEventHook );

            [DllImport("oleacc.dll" , EntryPoint="AccessibleObjectFromWindow")]
            public static extern int AccessibleObjectFromWindow( IntPtr hwnd , AccessibilityObjectIdentifiers id , ref Guid iid , [In , Out, MarshalAs(UnmanagedType.IUnknown)] ref object ppvObject );
        }

        private delegate void WindowsHookHandler( IntPtr hWinEventHook , WindowsEvents @event , IntPtr hwnd , int idObject , int idChild , uint dwEventThread , uint dwmsEventTime );
    }

    /// <summary>
    /// Values are the OBJID constants as unsigned numbers; 0xFFFFFFFF is -1 as a signed int,
    /// 0xFFFFFFFC is -4.
    /// </summary>
    public enum AccessibilityObjectIdentifiers : uint {
        Window = ( 0x00000000 ) ,
        SystemMenu = ( 0xFFFFFFFF ) ,
        TitleBar = ( 0xFFFFFFFE ) ,
        Menu = ( 0xFFFFFFFD ) ,
        Client = ( 0xFFFFFFFC ) ,
        VerticalScrollBar = ( 0xFFFFFFFB ) ,
        HorizontalScrollBar = ( 0xFFFFFFFA ) ,
        SizeGrip = ( 0xFFFFFFF9 ) ,
        Caret = ( 0xFFFFFFF8 ) ,
        Cursor = ( 0xFFFFFFF7 ) ,
        Alert = ( 0xFFFFFFF6 ) ,
        Sound = ( 0xFFFFFFF5 ) ,
    }
}
