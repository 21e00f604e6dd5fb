using System;
using System.Threading;
using System.Windows.Forms;

namespace CyleNia.Tests.Lists
{
    internal static class Pump
    {
        /// <summary>Runs the message loop until the test holds or the time is up.</summary>
        public static bool Until(Func<bool> done, int seconds = 20)
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return done();
        }
    }
}
