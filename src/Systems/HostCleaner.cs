/*
 * Clears props for a Fusion host, either on demand or automatically. Core calls Tick every frame.
 * Once auto clean is armed, Tick counts scene rigidbodies every five seconds and cleans when the
 * threshold is reached, otherwise it cleans when the interval has passed. CleanNow despawns pooled
 * objects with PooleeUtilities.DespawnAll and can then run a soft memory clean. Three fields carry
 * state between ticks: the time of the last clean, the time of the last count, and whether auto
 * clean was already armed.
 */
using LabFusion.Network;
using LabFusion.Utilities;
using UnityEngine;

namespace FusOpt.Systems
{
    public sealed class HostCleaner
    {
        /// <summary>
        /// -1 means auto clean has not been armed yet. SecondsUntilClean reports -1 in that state.
        /// </summary>
        private float _lastClean = -1f;
        private float _lastThresholdCheck;
        private bool _autoWasEnabled;

        /// <summary>
        /// Example: with an interval of 180 and the last clean 50 seconds ago, this returns 130.
        /// Intervals under 30 count as 30, and the result never drops below 0.
        /// </summary>
        public float SecondsUntilClean
        {
            get
            {
                if (!Config.HostAutoClean.Value || _lastClean < 0f)
                {
                    return -1f;
                }

                var remain = Mathf.Max(30f, Config.HostCleanInterval.Value) -
                             (Time.unscaledTime - _lastClean);
                return Mathf.Max(0f, remain);
            }
        }

        public bool CanHostAct()
        {
            try
            {
                // A server and host status are both required. Any exception counts as not host.
                return NetworkInfo.HasServer && NetworkInfo.IsHost;
            }
            catch
            {
                return false;
            }
        }

        public void Tick()
        {
            // Clearing the armed flag means re-enabling the mod re-arms auto clean with a fresh
            // wait.
            if (!Config.Enabled.Value)
            {
                _autoWasEnabled = false;
                return;
            }

            // Arming starts the interval and the threshold wait from now, so turning auto clean on
            // never triggers an immediate clean.
            if (Config.HostAutoClean.Value && !_autoWasEnabled)
            {
                _lastClean = Time.unscaledTime;
                _lastThresholdCheck = _lastClean;
                _autoWasEnabled = true;
                Core.Log.Msg("[Host] Auto clean armed — waiting for first interval.");
            }
            else if (!Config.HostAutoClean.Value)
            {
                _autoWasEnabled = false;
            }

            if (!Config.HostAutoClean.Value)
            {
                return;
            }

            // The timestamps stay as they are while not host. If the interval has already passed
            // when host rights appear, the first tick then cleans immediately.
            if (!CanHostAct())
            {
                return;
            }

            var now = Time.unscaledTime;

            if (now - _lastThresholdCheck >= 5f)
            {
                _lastThresholdCheck = now;
                var count = EstimatePropCount();
                if (count >= Config.HostPropThreshold.Value)
                {
                    Core.Log.Msg($"[Host] Prop threshold hit ({count}). Cleaning...");
                    CleanNow("threshold");
                    // Returning skips the interval check on this tick. A successful CleanNow has
                    // just reset the last clean time, so the interval restarts.
                    return;
                }
            }

            if (_lastClean >= 0f &&
                (now - _lastClean) >= Mathf.Max(30f, Config.HostCleanInterval.Value))
            {
                CleanNow("interval");
            }
        }

        /// <summary>
        /// Manual, threshold and interval cleans all pass through here. On failure the error is
        /// logged and the last clean time is left unchanged.
        /// </summary>
        public void CleanNow(string reason = "manual")
        {
            if (!CanHostAct())
            {
                Core.Log.Warning("Host clean requires Fusion host privileges.");
                return;
            }

            try
            {
                PooleeUtilities.DespawnAll();
                // Set only after DespawnAll returns, so a throwing despawn does not restart the
                // interval.
                _lastClean = Time.unscaledTime;
                Core.Log.Msg("[Host] DespawnAll completed (" + reason + ").");

                if (Config.HostMemoryClean.Value)
                {
                    Core.Instance.Quality.SoftMemoryClean();
                }
            }
            catch (System.Exception ex)
            {
                Core.Log.Error("Host clean failed: " + ex.Message);
            }
        }

        public void MemoryCleanOnly() { Core.Instance.Quality.SoftMemoryClean(); Core.Log.Msg("Memory clean requested."); }

        /// <summary>
        /// Counts every scene rigidbody except those whose object name contains "rigmanager",
        /// "playerrep" or "controller", and kinematic bodies heavier than 80. For example, a
        /// kinematic body of mass 100 is skipped while a non-kinematic one is counted. A body that
        /// throws is skipped. If the whole search fails, the result is 0, which stays below any
        /// threshold of 1 or more.
        /// </summary>
        private static int EstimatePropCount()
        {
            try
            {
                var bodies = Object.FindObjectsOfType<Rigidbody>();
                if (bodies == null)
                {
                    return 0;
                }

                var count = 0;
                for (var i = 0; i < bodies.Length; i++)
                {
                    var rb = bodies[i];
                    if (rb == null)
                    {
                        continue;
                    }

                    try
                    {
                        var t = rb.transform;
                        if (t == null)
                        {
                            continue;
                        }

                        var n = (t.name ?? string.Empty).ToLowerInvariant();
                        if (n.Contains("rigmanager") ||
                            n.Contains("playerrep") ||
                            n.Contains("controller"))
                        {
                            continue;
                        }

                        if (rb.isKinematic && rb.mass > 80f)
                        {
                            continue;
                        }

                        count++;
                    }
                    catch
                    {
                    }
                }

                return count;
            }
            catch
            {
                return 0;
            }
        }
    }
}
