/*
 * Tests RunOnce, which runs a named step and records its outcome in a JSON marker under
 * MarkersFolder. Also tests UpdateManagerSetup.Start, whose step records its outcome after Start
 * returns, so the test polls. The checks cover four cases: a failure is recorded and retried on
 * the next Start, a recorded success stops reruns, a corrupt marker reads as null, and the stored
 * log keeps only its last sixty lines. Markers and emptied folders are removed before and after
 * each test.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace PrileRen.Tests
{
    public class UpdateManagerSetupTests : IDisposable
    {
        /// <summary>
        /// Step name for the tests' own RunOnce calls, kept apart from UpdateManagerSetup.Gesture.
        /// </summary>
        private const string Gesture = "prileren-tests-step";

        public UpdateManagerSetupTests()
        {
            Dispose();
        }

        public void Dispose()
        {
            File.Delete(Path.Combine(RunOnce.MarkersFolder, UpdateManagerSetup.Gesture + ".json"));
            File.Delete(Path.Combine(RunOnce.MarkersFolder, Gesture + ".json"));
            // The folders go too when nothing else of the program's is in them.
            for (var folder = new DirectoryInfo(RunOnce.MarkersFolder); folder.FullName != Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData); folder = folder.Parent)
            {
                // Goes from the innermost folder outward, so a parent emptied by deleting its
                // child is removed in the same pass.
                if (folder.Exists && folder.GetFileSystemInfos().Length == 0) folder.Delete();
            }
        }

        [Fact]
        public void Start_WithoutLicense_RecordsTheFailureAndTriesAgainOnTheNextStart()
        {
            UpdateManagerSetup.Start();
            // Waits until the marker shows one attempt, as the outcome is written after Start
            // returns.
            var first = _waitForAttempts(1);
            Assert.False(first.Succeeded);
            Assert.Contains("no active license", first.LastError);

            // A recorded failure doesn't stop a second Start from running the step, raising the
            // attempt count to two.
            UpdateManagerSetup.Start();
            var second = _waitForAttempts(2);
            Assert.False(second.Succeeded);
        }

        [Fact]
        public async Task ExecuteAsync_AfterSuccess_DoesNotRunTheStepAgain()
        {
            Assert.True(await RunOnce.ExecuteAsync(Gesture, report => Task.CompletedTask));

            var ranAgain = false;
            // ExecuteAsync still returns true when it skips the step because a success is already
            // recorded.
            Assert.True(await RunOnce.ExecuteAsync(Gesture, report =>
            {
                ranAgain = true;
                return Task.CompletedTask;
            }));

            Assert.False(ranAgain);
            // The skipped run leaves the attempt count at one.
            Assert.Equal(1, RunOnce.Read(Gesture).Attempts);
        }

        [Fact]
        public void Read_CorruptMarker_IsNull()
        {
            Directory.CreateDirectory(RunOnce.MarkersFolder);
            File.WriteAllText(Path.Combine(RunOnce.MarkersFolder, Gesture + ".json"), "{ not json");

            // Unparsable marker JSON reads as null instead of throwing.
            Assert.Null(RunOnce.Read(Gesture));
        }

        [Fact]
        public async Task ExecuteAsync_LongReport_KeepsTheLastSixtyLines()
        {
            await RunOnce.ExecuteAsync(Gesture, report =>
            {
                for (var line = 0; line < 100; line++) report($"line {line}");
                return Task.CompletedTask;
            });

            var log = RunOnce.Read(Gesture).Log;
            Assert.Equal(60, log.Count);
            Assert.EndsWith("line 41", log.First());
            Assert.EndsWith("done", log.Last());
        }

        private static RunOnce.Outcome _waitForAttempts(int attempts)
        {
            // Polls up to 200 times at 50 ms, about ten seconds, before timing out.
            for (var wait = 0; wait < 200; wait++)
            {
                var outcome = RunOnce.Read(UpdateManagerSetup.Gesture);
                // Read gives null until the marker exists, which keeps the comparison false.
                if (outcome?.Attempts == attempts) return outcome;
                Thread.Sleep(50);
            }
            throw new TimeoutException($"attempt {attempts} was not recorded");
        }
    }
}
