/*
 * Drives HangDumpCoordinator with a hand-moved clock, an injected dump writer, a fixed timestamp
 * and process id, and a temporary folder that is deleted after each test. Observe gives no request
 * for a small value and a request for one past the 8-second threshold. Run passes that request to
 * the writer. The outcome reports the size or the writer's error, and a written dump ends up at
 * the request's final path with no temp file left.
 */
using System;
using System.IO;
using CyleNia.TIProGUI;
using Xunit;

namespace CyleNia.Tests.ConfigWin
{
    public class HangDumpTests : IDisposable
    {
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "hangdumptests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// This is the coordinator's clock, read through a delegate; the tests move it forward by
        /// hand between observations.
        /// </summary>
        private long _clock = 100000;

        public void Dispose()
        {
            if (Directory.Exists(_folder))
                Directory.Delete(_folder, true);
        }

        private HangDumpCoordinator Coordinator(HangDumpWriter writer)
        {
            Directory.CreateDirectory(_folder);
            // With a startup window of 0, a request can come at the first call past the threshold:
            // Observe(1000) stays below it and Observe(9000) goes past it.
            HangDumpSettings settings = new HangDumpSettings { ThresholdSeconds = 8, StartupWindowSeconds = 0 };
            return new HangDumpCoordinator(settings, _folder, () => _clock, writer, () => new DateTime(2026, 5, 17, 14, 23, 55), 4826, id => false);
        }

        [Fact]
        public void AStuckUiThreadGetsOneDumpUnderItsFinalName()
        {
            HangDumpCoordinator coordinator = Coordinator((path, maxBytes) =>
            {
                File.WriteAllBytes(path, new byte[] { 1, 2, 3 });
                return HangDumpWriteResult.Ok("3 threads");
            });

            Assert.Null(coordinator.Observe(1000));
            _clock += 1000;
            HangDumpRequest request = coordinator.Observe(9000);
            HangDumpOutcome outcome = coordinator.Run(request);

            // outcome.Error is the failure message, so a failed write shows the writer's reason.
            Assert.True(outcome.Written, outcome.Error);
            Assert.Equal(3, outcome.Bytes);
            Assert.True(File.Exists(request.Path));
            Assert.False(File.Exists(request.TempPath));
            // A further observation right after the dump gets no second request.
            Assert.Null(coordinator.Observe(9500));
        }

        [Fact]
        public void AFailedWriteReportsTheWritersErrorAndLeavesNoFile()
        {
            HangDumpCoordinator coordinator = Coordinator((path, maxBytes) => HangDumpWriteResult.Fail("dbghelp is missing"));

            coordinator.Observe(1000);
            _clock += 1000;
            HangDumpOutcome outcome = coordinator.Run(coordinator.Observe(9000));

            Assert.False(outcome.Written);
            Assert.Equal("dbghelp is missing", outcome.Error);
            // Neither a final nor a temporary dump file is left after the failed write.
            Assert.Empty(Directory.GetFiles(_folder, "*.dmp*"));
        }
    }
}
