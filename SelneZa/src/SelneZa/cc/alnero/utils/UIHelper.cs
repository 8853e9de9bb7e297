/*
 * Runs a one-shot delayed call on the dispatcher thread. SetTimeout stores the action on a timer
 * subclass, and the shared tick handler stops the timer, runs the action and detaches itself, so
 * each action runs once.
 */
using System;
using System.Windows.Threading;

namespace SelneZa.cc.alnero.utils
{
    public class UIHelper
    {
        public static void SetTimeout(int milliseconds, Action func)
        {
            var timer = new DispatcherTimerContainingAction
            {
                Interval = new TimeSpan(0, 0, 0, 0, milliseconds),
                Action = func
            };

            timer.Tick += _onTimeout;
            timer.Start();
        }

        private static void _onTimeout(object sender, EventArgs arg)
        {
            var timer = sender as DispatcherTimerContainingAction;

            // Stopping first means the action runs once, even if it schedules another timeout, as
            // ADRotator.Refresh does.
            timer.Stop();
            timer.Action.Invoke();
            timer.Tick -= _onTimeout;
        }
    }

    /// <summary>
    /// A timer that carries its own callback, so one static tick handler can serve every pending
    /// timeout.
    /// </summary>
    public class DispatcherTimerContainingAction : DispatcherTimer
    {
        public Action Action
        {
            get;
            set;
        }
    }
}
