/*
 * Back-off state for a failing cutting job. Each failure doubles the wait, and Failed reports
 * whether to log: on a new message, or 30 seconds after the last log.
 */
using System;
using UnityEngine;

namespace KerbinHighways
{
    internal sealed class CuttingRetry
    {
        private int failures;
        private float nextLog;
        internal float RetryAt { get; private set; }
        internal string Error { get; private set; } = "";

        internal bool Ready(float now) { return now >= RetryAt; }
        internal bool Failed(float now, string error)
        {
            bool log = Error != error || now >= nextLog;
            Error = error;
            failures = Math.Min(failures + 1, 5);
            // Waits run 0.5, 1, 2, 4 and 8 seconds for failures one to five. The count is capped
            // at 5, so later failures keep waiting 8.
            RetryAt = now + (float)Math.Min(8d, 0.5d * Math.Pow(2d, failures - 1));
            if (log) nextLog = now + 30f;
            return log;
        }
        internal void Reset() { Error = ""; RetryAt = 0f; failures = 0; nextLog = 0f; }
    }
}
