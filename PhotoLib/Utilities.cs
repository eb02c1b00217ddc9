using System;
using System.ComponentModel;
using System.Threading;

namespace PhotoLib
{
    public static class Utilities
    {
        /// <summary>
        /// Check the condition in the background every half second, then run the follow-up action
        /// </summary>
        public static void WaitUntilCondition(ConditionHandler untilConditionIsTrue, Action then)
        {
            BackgroundWorker worker = new BackgroundWorker();
            worker.DoWork += (s, e) =>
            {
                // The condition is first checked after 500 ms and runs on the worker thread, as
                // does then; the loop never ends if the condition stays false.
                do
                {
                    Thread.Sleep(500);
                } while (!untilConditionIsTrue());
                if (then != null)
                {
                    then();
                }
            };
            worker.RunWorkerAsync();
        }
    }
}
