/*
 * Polls a native window's state on a timer and raises WindowStateChanged with the window handle
 * and its state whenever the reading changes. Stop pauses polling, and Dispose releases the timer.
 */
using System;
using System.Threading;
using System.Windows;

namespace Resto.Front.Api.PyrusTaskServiceWindowPlugin
{
    internal class WindowStateMonitor : IDisposable
    {
        private IntPtr window;
        private Timer timer;
        /// <summary>
        /// Starts as null, so the first reading that is not null raises the event.
        /// </summary>
        private WindowState? prevState;
        private int interval;

        public event Action<IntPtr, WindowState?> WindowStateChanged;

        public WindowStateMonitor(IntPtr window, int interval = 100)
        {
            this.window = window;
            this.interval = interval;
        }

        public void Run()
        {
            if (timer != null)
            {
                // A timer that already exists is restarted at once at the same interval.
                timer.Change(0, interval);
                return;
            }

            timer = new Timer(CheckWindowState, null, 0, interval);
        }

        public void Stop()
        {
            if (timer == null)
                return;

            // The timer is paused, not disposed, so Run can resume it later.
            timer.Change(Timeout.Infinite, Timeout.Infinite);
        }

        private void CheckWindowState(object state)
        {
            try
            {
                // Runs on a timer thread; any exception from the reading or from a handler is
                // swallowed.
                var windowState = NativeMethods.GetWindowState(window);

                if (windowState != prevState)
                {
                    prevState = windowState;
                    WindowStateChanged?.Invoke(window, windowState);
                }
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            timer?.Dispose();
            // With timer set to null, a later Run creates a new timer.
            timer = null;
        }
    }
}
