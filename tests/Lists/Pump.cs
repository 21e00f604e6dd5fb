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
            For(() => done() ? (object)true : null, seconds);
            return done();
        }

        /// <summary>Runs the message loop until poll gives something; null when it never came.</summary>
        public static T For<T>(Func<T> poll, int seconds = 20) where T : class
        {
            DateTime until = DateTime.Now.AddSeconds(seconds);
            T result;
            while (null == (result = poll()) && DateTime.Now < until)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            return result;
        }
    }
}
