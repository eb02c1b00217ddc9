/*
 * Runs an action once, after a delay in milliseconds, on the thread of a given dispatcher. Execute
 * builds a one-shot timer instance. When the timer fires on a pool thread, the handler queues the
 * action on the dispatcher.
 */
using System;
using System.Windows.Threading;

namespace PhotoLib
{
    public class DelayedExecution
    {
        private System.Timers.Timer timeoutTimer;
        private Action action;
        private Dispatcher dispatcher; //--> source thread dispatcher

        protected DelayedExecution()
        {
            timeoutTimer = new System.Timers.Timer();
        }

        private void Start(double interval, Action action, Dispatcher dispatcher)
        {
            this.action = action;
            this.dispatcher = dispatcher;
            timeoutTimer.Interval = interval;
            timeoutTimer.Elapsed += new System.Timers.ElapsedEventHandler(timeoutTimer_Elapsed);
            // With AutoReset false, Elapsed fires once, so the action is queued once.
            timeoutTimer.AutoReset = false;
            timeoutTimer.Start();
        }

        private void timeoutTimer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // BeginInvoke queues without waiting, so the timer is stopped and disposed before the
            // action has necessarily run.
            dispatcher.BeginInvoke(this.action);
            timeoutTimer.Stop();
            timeoutTimer.Dispose();
        }

        public static void Execute(Action anAction, double afterInterval, Dispatcher dispatcher)
        {
            //--> Interval in milliseconds
            DelayedExecution execution = new DelayedExecution();
            execution.Start(afterInterval, anAction, dispatcher);
        }
    }
}
