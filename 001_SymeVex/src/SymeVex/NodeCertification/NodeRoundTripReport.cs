/*
 * Collects named pass/fail check results for a round-trip run, and FinalizeResult derives
 * failureCount and success from them; the timestamp, version and platform strings are public
 * fields this class never sets.
 */
using System;
using System.Collections.Generic;

namespace SymeVex.NodeCertification {
    [Serializable]
    public class NodeRoundTripReport {
        public string startedAtUtc;
        public string finishedAtUtc;
        public string unityVersion;
        public string platform;
        public bool success;
        public int failureCount;
        public List<NodeRoundTripCheckResult> checks = new();
        public List<string> capturedErrors = new();

        public void AddPass(string name, string details = "") {
            checks.Add(new NodeRoundTripCheckResult {
                name = name,
                passed = true,
                details = details
            });
        }

        public void AddFailure(string name, string details) {
            checks.Add(new NodeRoundTripCheckResult {
                name = name,
                passed = false,
                details = details
            });
        }

        /// <summary>
        /// Call after the last AddPass or AddFailure, because the count and flag change only here
        /// and go stale if checks are added later. An empty checks list yields zero failures and
        /// success true.
        /// </summary>
        public void FinalizeResult() {
            failureCount = 0;
            foreach (var check in checks) {
                if (!check.passed) {
                    failureCount++;
                }
            }

            success = failureCount == 0;
        }
    }

    [Serializable]
    public class NodeRoundTripCheckResult {
        public string name;
        public bool passed;
        public string details;
    }
}
