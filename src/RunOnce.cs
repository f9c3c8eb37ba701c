/*
 * Keeps one JSON marker file per gesture name and replays a step until one attempt succeeds.
 * ExecuteAsync reads the marker through Read and returns at once when it records success.
 * Otherwise it runs the action with a report callback that appends timestamped lines to the same
 * Outcome. It then writes that Outcome back whether the action threw or not. A missing or
 * unreadable marker counts as never attempted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

using Newtonsoft.Json;

namespace PrileRen
{
    /// <summary>
    /// Persistent record of one-shot provisioning steps that belong to no
    /// version of the product (installing the update manager, ...).
    /// </summary>
    static class RunOnce
    {
        /// <summary>
        /// The log keeps only the newest 60 lines; _append drops older ones after each addition.
        /// </summary>
        const int MaxLogLines = 60;

        /// <summary>
        /// Disappears with the machine, so a rebuilt server replays its
        /// unfinished steps instead of inheriting "completed".
        /// </summary>
        public static string MarkersFolder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Jalvovik", "PrileRen", "RunOnce");

        /// <summary>
        /// Returns null both when no marker exists and when reading or deserializing fails, so a
        /// damaged marker makes the step run again with its attempt count starting over.
        /// </summary>
        public static Outcome Read(string gesture)
        {
            try
            {
                string path = _markerPath(gesture);
                return File.Exists(path)
                    ? JsonConvert.DeserializeObject<Outcome>(File.ReadAllText(path))
                    : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Runs <paramref name="action"/> on every call until it SUCCEEDS;
        /// each attempt, with its time and error, is persisted.
        /// </summary>
        public static async Task<bool> ExecuteAsync(string gesture, Func<Action<string>, Task> action)
        {
            Outcome outcome = Read(gesture);
            if (outcome != null && outcome.Succeeded)
                return true;

            // A first attempt starts a fresh Outcome; later attempts keep the stored count, last
            // error and log.
            outcome = outcome ?? new Outcome { Gesture = gesture };
            outcome.Attempts++;
            outcome.LastAttemptUtc = DateTime.UtcNow;

            Action<string> report = message => _append(outcome, message);
            report($"attempt {outcome.Attempts}");

            try
            {
                // Exceptions from the action are caught below and become a failed Outcome, so
                // callers get false rather than an exception.
                await action(report).ConfigureAwait(false);
                outcome.Succeeded = true;
                outcome.CompletedUtc = DateTime.UtcNow;
                outcome.LastError = null;
                report("done");
            }
            catch (Exception ex)
            {
                outcome.Succeeded = false;
                outcome.LastError = ex.Message;
                report($"failed: {ex.Message}");
            }

            // The marker is written only after the action ends, so an attempt cut short by the
            // process exiting leaves the earlier marker unchanged. A failed write still returns
            // this attempt's result, and the next call replays the step.
            _write(gesture, outcome);
            return outcome.Succeeded;
        }

        static string _markerPath(string gesture)
        {
            return Path.Combine(MarkersFolder, gesture + ".json");
        }

        static void _append(Outcome outcome, string message)
        {
            // Example: with 60 lines stored, a 61st makes Count 61, Skip(1) drops the oldest line,
            // and 60 remain.
            outcome.Log.Add(string.Format("{0:yyyy-MM-dd HH:mm:ss}Z {1}", DateTime.UtcNow, message));
            if (outcome.Log.Count > MaxLogLines)
                outcome.Log = outcome.Log.Skip(outcome.Log.Count - MaxLogLines).ToList();
        }

        static void _write(string gesture, Outcome outcome)
        {
            try
            {
                Directory.CreateDirectory(MarkersFolder);
                File.WriteAllText(
                    _markerPath(gesture),
                    JsonConvert.SerializeObject(outcome, Formatting.Indented));
            }
            catch { } // never fatal: worst case the step is replayed
        }

        /// <summary>
        /// Serialized under the lowercase JSON names below; Log starts as an empty list, so a new
        /// Outcome can be appended to straight away.
        /// </summary>
        public sealed class Outcome
        {
            [JsonProperty("gesture")]     public string Gesture { get; set; }
            [JsonProperty("succeeded")]   public bool Succeeded { get; set; }
            [JsonProperty("attempts")]    public int Attempts { get; set; }
            [JsonProperty("lastAttemptUtc")] public DateTime LastAttemptUtc { get; set; }
            [JsonProperty("completedUtc")] public DateTime? CompletedUtc { get; set; }
            [JsonProperty("lastError")]   public string LastError { get; set; }
            [JsonProperty("log")]         public List<string> Log { get; set; } = new List<string>();
        }
    }
}
