using System;
using System.Threading;

namespace Melretro.SQLelements.Common
{
    public static class ThreadHelper
    {
        /// <summary>
        /// Runs the action on a new named background thread; an exception it throws is logged,
        /// not raised, so it cannot end the process.
        /// </summary>
        public static void StartBackground(string name, Action action)
        {
            Thread thread = new Thread(() =>
            {
                try
                {
                    action();
                }
                catch (Exception e)
                {
                    ExceptionLogger.Log(name + " failed on its background thread.", e);
                }
            });
            thread.Name = name;
            thread.IsBackground = true;
            thread.Start();
        }
    }
}
