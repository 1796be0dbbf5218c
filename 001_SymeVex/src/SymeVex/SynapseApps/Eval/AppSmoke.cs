/*
 * Serializable result record for an app smoke run. AddPass and AddFailure append named check
 * records, and FinalizeResult then counts the failures and sets success. FinalizeResult therefore
 * has to run after the last check is added, or the count and flag are stale.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Newtonsoft.Json.Linq;
using SymeVex.ModularSystemV2;
using SymeVex.UIToolkit;
using UnityEngine;

namespace SymeVex.SynapseApps.Eval
{
    [Serializable]
    public class AppSmokeReport
    {
        public string startedAtUtc;
        public string finishedAtUtc;
        public string unityVersion;
        public string platform;
        public string appFolderPath;
        public string scenarioId;
        public bool success;
        public int failureCount;
        public string consoleTail;
        /// <summary>
        /// Kept in insertion order and not checked for duplicate names, so each AddPass or
        /// AddFailure call adds exactly one entry.
        /// </summary>
        public List<AppSmokeCheckResult> checks = new();
        public List<string> capturedErrors = new();

        public void AddPass(string name, string details = "")
        {
            checks.Add(new AppSmokeCheckResult { name = name, passed = true, details = details });
        }

        public void AddFailure(string name, string details)
        {
            checks.Add(new AppSmokeCheckResult { name = name, passed = false, details = details });
        }

        /// <summary>
        /// Recounts from scratch each time, so repeated calls give the same result; with no checks
        /// failureCount is 0 and success is true.
        /// </summary>
        public void FinalizeResult()
        {
            failureCount = 0;
            foreach (var check in checks)
            {
                if (!check.passed) failureCount++;
            }

            success = failureCount == 0;
        }
    }

    [Serializable]
    public class AppSmokeCheckResult
    {
        public string name;
        public bool passed;
        public string details;
    }
}
