/*
 * Checks that TILogger.Error writes the entry to the log file under a temporary data folder and
 * hands the same entry to the forwarder. The forwarder throws, and the test expects that exception
 * not to reach the caller. The forwarder and data folder are restored and the folder deleted in
 * finally.
 */
using System;
using System.IO;
using CyleNia.Logging;
using Xunit;

namespace CyleNia.Tests.Support
{
    public class TILoggerTests
    {
        [Fact]
        public void EntriesGoToTheFileAndThenToTheForwarder()
        {
            // The GUID gives each run a folder of its own.
            string folder = Path.Combine(Path.GetTempPath(), "TILoggerTests-" + Guid.NewGuid().ToString("N"));
            string savedFolder = TILogger.DataFolder;
            TILogLevel? level = null;
            string forwarded = null;
            try
            {
                TILogger.DataFolder = folder;
                // A forwarder that throws must not reach the caller.
                TILogger.SetForwarder((l, message, ex, location, broker) =>
                {
                    if (location != "Manager.Send")
                        return; // a thread another test left running may still log
                    level = l;
                    forwarded = message + "|" + ex.Message + "|" + location + "|" + broker;
                    // If this exception reached the caller, Error would throw and the test would
                    // fail before its assertions.
                    throw new InvalidOperationException("forwarder broke");
                });

                TILogger.Error("Order refused", new Exception("No funds"), "Manager.Send", "QuadaRo");

                Assert.Equal(TILogLevel.Error, level);
                Assert.Equal("Order refused|No funds|Manager.Send|QuadaRo", forwarded);
                string written = File.ReadAllText(TILogger.LogFilePath);
                // The written line has the form "LEVEL [broker] location: message", and the
                // exception text follows.
                Assert.Contains("ERROR [QuadaRo] Manager.Send: Order refused", written);
                Assert.Contains("No funds", written);
            }
            finally
            {
                // Clears the forwarder so later logging from other tests does not reach this
                // lambda.
                TILogger.SetForwarder(null);
                TILogger.DataFolder = savedFolder;
                if (Directory.Exists(folder))
                    Directory.Delete(folder, true);
            }
        }
    }
}
