/*
 * Gives each installation a stable identifier: a random hex string kept in PlayerPrefs, salted,
 * hashed and cut to 24 characters, then cached.
 */
using System;
using System.Text.RegularExpressions;
using UnityEngine;

namespace StraftatTournaments
{
    // Privacy-preserving device identity: random UUID persisted locally, hashed.
    // No hardware fingerprinting.
    internal static class Ids
    {
        private const string Key = "brarafen.id";
        private static string _pc;
        internal static string Pc
        {
            get
            {
                // Any non-null value is returned as is, so even the empty result from a failure is
                // kept for the rest of the run.
                if (_pc != null) return _pc;
                try
                {
                    string stored = PlayerPrefs.GetString(Key, "").Trim().ToLowerInvariant();
                    if (!Regex.IsMatch(stored, "^[0-9a-f]{32,64}$"))
                    {
                        // Two GUIDs give 64 hex characters, which the check above accepts on later
                        // launches.
                        stored = Guid.NewGuid().ToString("N") + Guid.NewGuid().ToString("N");
                        PlayerPrefs.SetString(Key, stored); PlayerPrefs.Save();
                    }
                    _pc = MatchLog.Sha("straftat-tournaments|pc|" + stored).Substring(0, 24);
                }
                catch { _pc = ""; }
                return _pc;
            }
        }
    }
}
