/*
 * Each test subscribes handlers to a WindowsEventsListener, raises WinEvents through user32's
 * NotifyWinEvent and checks what the handlers recorded. Assertions run only after the listener is
 * disposed or dropped, so every event raised while it was alive has already been handled.
 */
using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Threading;
using Xunit;

namespace BradaTra.ManagedAccessibility.Tests {
    /// <summary>
    /// The listener's jobs, driven by events raised through the stand-in's NotifyWinEvent. One class,
    /// so the tests run one at a time: the hook is desktop-wide and would see another test's events.
    /// </summary>
    public class WindowsEventsListenerTests {
        [DllImport("user32.dll")]
        private static extern void NotifyWinEvent( WindowsEvents @event , IntPtr hwnd , int idObject , int idChild );

        [Fact]
        public void EachEventReachesEachSubscriberInOrderWithTheWindowsObject() {
            // Records each call as "<which handler> <event>", so a single list shows both the
            // order of events and the order of handlers within each event.
            List<string> seen = new List<string>();
            AccessibilityMessageEventArgs last = null;
            using ( WindowsEventsListener listener = new WindowsEventsListener() ) {
                listener.MsgProc+=( sender , e ) => seen.Add( "first " + e.WindowsEvent );
                listener.MsgProc+=( sender , e ) => { seen.Add( "second " + e.WindowsEvent ); last=e; };
                NotifyWinEvent( WindowsEvents.ObjectCreate , new IntPtr( 0x1A2B ) , 0 , 0 );
                NotifyWinEvent( WindowsEvents.ObjectNameChange , new IntPtr( 0x3C4D ) , 0 , 0 );
            }
            // Per event, handlers run in the order they were added, and the events arrive in the
            // order they were raised.
            Assert.Equal( new[] { "first ObjectCreate" , "second ObjectCreate" , "first ObjectNameChange" , "second ObjectNameChange" } , seen );
            Assert.Equal( new IntPtr( 0x3C4D ) , last.WindowHandle );
            Assert.Equal( AccessibilityObjectIdentifiers.Window , last.ObjectIdentifier );
            Assert.Equal( 0 , last.Win32Error );
            // For a real window handle, Object holds a COM object with error 0.
            Assert.True( Marshal.IsComObject( last.Object ) );
        }

        [Fact]
        public void AnEventWhoseObjectCannotBeHadCarriesTheError() {
            AccessibilityMessageEventArgs received = null;
            using ( WindowsEventsListener listener = new WindowsEventsListener() ) {
                listener.MsgProc+=( sender , e ) => received=e;
                // A zero window handle gives no object to fetch, so the args should carry a
                // nonzero error and a null Object.
                NotifyWinEvent( WindowsEvents.ObjectCreate , IntPtr.Zero , 0 , 0 );
            }
            Assert.Equal( unchecked(( int ) 0x80070057) , received.Win32Error );
            Assert.Null( received.Object );
        }

        [Fact]
        public void ARemovedHandlerGetsNoFurtherEvent() {
            int removedCalls = 0, keptCalls = 0;
            EventHandler<AccessibilityMessageEventArgs> removed = ( sender , e ) => removedCalls++;
            using ( WindowsEventsListener listener = new WindowsEventsListener() ) {
                listener.MsgProc+=removed;
                listener.MsgProc+=( sender , e ) => keptCalls++;
                NotifyWinEvent( WindowsEvents.ObjectCreate , new IntPtr( 0x1A2B ) , 0 , 0 );
                // The first event reached both handlers. Only the kept handler sees the second, so
                // removedCalls ends at 1 and keptCalls at 2.
                listener.MsgProc-=removed;
                NotifyWinEvent( WindowsEvents.ObjectCreate , new IntPtr( 0x1A2B ) , 0 , 0 );
            }
            Assert.Equal( 1 , removedCalls );
            Assert.Equal( 2 , keptCalls );
        }

        [Fact]
        public void NoEventArrivesAfterDispose() {
            int calls = 0;
            WindowsEventsListener listener = new WindowsEventsListener();
            listener.MsgProc+=( sender , e ) => calls++;
            // Disposed before any event is raised, so the handler must never run.
            listener.Dispose();
            NotifyWinEvent( WindowsEvents.ObjectCreate , new IntPtr( 0x1A2B ) , 0 , 0 );
            Assert.Equal( 0 , calls );
        }

        [Fact]
        public void ADroppedListenerIsUnhookedOnTheThreadThatHookedIt() {
            int calls = 0;
            QueueContext context = new QueueContext();
            SynchronizationContext previous = SynchronizationContext.Current;
            // The listener built inside Drop is created while this context is current. The
            // previous context is restored right after.
            SynchronizationContext.SetSynchronizationContext( context );
            Drop( () => calls++ );
            SynchronizationContext.SetSynchronizationContext( previous );
            // The collection and the wait let the dropped listener's finalizer run. Whatever it
            // posts lands in the queue.
            GC.Collect();
            GC.WaitForPendingFinalizers();
            // Runs the posted work here, on the thread that created the listener, before the event
            // is raised.
            while ( context.Queue.TryDequeue( out Action posted ) )
                posted();
            NotifyWinEvent( WindowsEvents.ObjectCreate , new IntPtr( 0x1A2B ) , 0 , 0 );
            Assert.Equal( 0 , calls );
        }

        /// <summary>
        /// With inlining turned off, no reference to the listener can stay alive in the test's
        /// frame, so the collection can reclaim it.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Drop( Action onEvent ) {
            new WindowsEventsListener().MsgProc+=( sender , e ) => onEvent();
        }

        /// <summary>
        /// This thread's message loop: what is posted waits for the test to run it.
        /// </summary>
        private class QueueContext : SynchronizationContext {
            public readonly ConcurrentQueue<Action> Queue = new ConcurrentQueue<Action>();

            /// <summary>
            /// Queues the callback instead of running it, so the test decides when and on which
            /// thread it runs.
            /// </summary>
            public override void Post( SendOrPostCallback d , object state ) {
                Queue.Enqueue( () => d( state ) );
            }
        }
    }
}
