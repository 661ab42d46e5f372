/*
 * Cuts rendering and physics work for loose rigidbody props by their distance from a viewer. Tick
 * drives two timers: every 2.5 seconds RefreshCache rescans the scene's rigidbodies, creates or
 * drops TrackedProp entries and records each renderer's original enabled flag and shadow mode; at
 * a configurable interval Evaluate sorts the props by distance and hides renderers, turns off
 * shadows, pauses particles or puts bodies to sleep. Each Apply method keeps a flag on the prop,
 * so Unity objects are touched only when the state changes, and restoring uses the recorded
 * originals. OnLevelLoaded restores everything before the cache is cleared.
 */
using UnityEngine;
using UnityEngine.Rendering;

namespace FusOpt.Systems
{
    public sealed class PropCuller
    {
        /// <summary>
        /// Per-prop record: the bool flags hold the state currently applied, and OriginalShadows
        /// and OriginalRendererEnabled are indexed in step with Renderers.
        /// </summary>
        private sealed class TrackedProp
        {
            public int Id;
            public Rigidbody Body;
            public Renderer[] Renderers;
            public ParticleSystem[] Particles;
            public bool Culled;
            public bool ShadowsOff;
            public bool ParticlesPaused;
            public ShadowCastingMode[] OriginalShadows;
            public bool[] OriginalRendererEnabled;
            /// <summary>
            /// Set together with StoredKinematic on the first sleep, so the value kept is the one
            /// from before any sleep was applied.
            /// </summary>
            public bool WasKinematic;
            public bool StoredKinematic;
        }

        /// <summary>
        /// Keyed by instance ID so a refresh can find props it already tracks; _props is rebuilt
        /// from it after each refresh so Evaluate can sort a list in place.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<int, TrackedProp> _byId = new(256);
        private readonly System.Collections.Generic.List<TrackedProp> _props = new(256);
        /// <summary>
        /// Starts at -1 so the first Tick that passes the guards runs a refresh at once.
        /// </summary>
        private float _nextRefresh = -1f;
        private float _nextScan;
        /// <summary>
        /// Captured each Tick and read by DistanceSq while Evaluate sorts.
        /// </summary>
        private Vector3 _viewer;
        private int _culledCount;
        private int _trackedCount;

        public int CulledCount => _culledCount;
        public int TrackedCount => _trackedCount;

        /// <summary>
        /// RestoreAll must run before the clears, since once the entries are gone their original
        /// renderer and shadow values are lost; zeroing both timers makes the next Tick refresh and
        /// evaluate straight away.
        /// </summary>
        public void OnLevelLoaded()
        {
            RestoreAll();
            _byId.Clear();
            _props.Clear();
            _nextRefresh = 0f;
            _nextScan = 0f;
            _culledCount = 0;
            _trackedCount = 0;
        }

        /// <summary>
        /// Returns without changing any prop when the feature is disabled or there is no viewer.
        /// </summary>
        public void Tick(float now, Transform viewer)
        {
            if (!Config.Enabled.Value) return;
            if (viewer == null) return;
            _viewer = viewer.position;

            if (now >= _nextRefresh)
            {
                RefreshCache();
                _nextRefresh = now + 2.5f;
            }

            if (now < _nextScan) return;
            // The scan interval has a floor of 0.1 seconds, so a configured 0 still gives at most
            // ten evaluations a second.
            _nextScan = now + Mathf.Max(0.1f, Config.ScanInterval.Value);
            Evaluate();
        }

        /// <summary>
        /// If FindObjectsOfType throws, the cache is left exactly as it was.
        /// </summary>
        private void RefreshCache()
        {
            Rigidbody[] bodies;
            try
            {
                bodies = Object.FindObjectsOfType<Rigidbody>();
            }
            catch { return; }

            // IDs of bodies still eligible in this pass; any tracked entry missing from this set
            // is restored and dropped below.
            var seen = new System.Collections.Generic.HashSet<int>();
            for (int i = 0; i < bodies.Length; i++)
            {
                Rigidbody rb = bodies[i];
                try
                {
                    if (rb == null) continue;
                    GameObject go = rb.gameObject;
                    if (go == null || !go.activeInHierarchy) continue;
                    string n = go.name ?? string.Empty;
                    if (IsProtectedName(n) || IsUnderPlayerHierarchy(go.transform)) continue;
                    // Kinematic bodies with a mass above 80 are never tracked.
                    if (rb.isKinematic && rb.mass > 80f) continue;

                    int id = rb.GetInstanceID();
                    seen.Add(id);
                    // An existing entry for the same body is kept as is, preserving its applied
                    // flags; re-reading its renderers now could record a culled renderer's
                    // disabled state as its original.
                    if (_byId.TryGetValue(id, out var existing) && existing.Body == rb)
                    {
                        existing.Body = rb;
                        continue;
                    }

                    // Includes inactive children; a body with no renderers at all is not tracked.
                    Renderer[] r = go.GetComponentsInChildren<Renderer>(true);
                    if (r == null || r.Length == 0) continue;
                    var tp = new TrackedProp
                    {
                        Id = id,
                        Body = rb,
                        Renderers = r,
                        Particles = go.GetComponentsInChildren<ParticleSystem>(true),
                        Culled = false,
                        ShadowsOff = false,
                        ParticlesPaused = false,
                        OriginalShadows = new ShadowCastingMode[r.Length],
                        OriginalRendererEnabled = new bool[r.Length]
                    };
                    // Originals are captured before any change, so restoring later puts back
                    // exactly these values.
                    for (int ri = 0; ri < r.Length; ri++)
                    {
                        Renderer rr = r[ri];
                        if (rr == null) continue;
                        tp.OriginalShadows[ri] = rr.shadowCastingMode;
                        tp.OriginalRendererEnabled[ri] = rr.enabled;
                    }
                    _byId[id] = tp;
                }
                catch { }
            }

            // Keys are collected first because the dictionary cannot be modified while it is being
            // enumerated.
            var remove = new System.Collections.Generic.List<int>();
            foreach (var kv in _byId)
            {
                if (!seen.Contains(kv.Key))
                {
                    try { ApplyCull(kv.Value, false); ApplyShadows(kv.Value, false); ApplyParticles(kv.Value, false); } catch { }
                    remove.Add(kv.Key);
                }
            }
            for (int i = 0; i < remove.Count; i++) _byId.Remove(remove[i]);

            _props.Clear();
            foreach (var v in _byId.Values) _props.Add(v);
            _trackedCount = _props.Count;
        }

        /// <summary>
        /// Thresholds are clamped: near is at least 4, far at least near plus 2, maxActive at least
        /// 10; for example near 3 and far 5 become 4 and 6.
        /// </summary>
        private void Evaluate()
        {
            float near = Mathf.Max(4f, Config.NearDistance.Value);
            float far = Mathf.Max(near + 2f, Config.FarDistance.Value);
            int maxActive = Mathf.Max(10, Config.MaxActiveProps.Value);

            // Sorting nearest first means the closest props fill the maxActive allowance before
            // farther ones.
            _props.Sort((a, b) => DistanceSq(a).CompareTo(DistanceSq(b)));
            int visible = 0;
            int culled = 0;

            for (int i = 0; i < _props.Count; i++)
            {
                TrackedProp prop = _props[i];
                if (prop.Body == null) continue;

                float d = Mathf.Sqrt(DistanceSq(prop));
                bool inside = d <= near;
                // Example with maxActive 10: once ten props are counted as visible, an eleventh
                // prop beyond near is culled even if it lies within far.
                bool overLimit = !inside && visible >= maxActive;
                bool outside = d > far;
                bool beyondNear = d > near;

                bool nextCull = Config.PropCull.Value && !inside && (outside || overLimit);
                bool nextSleep = Config.RigidbodySleep.Value && !inside && (outside || overLimit);
                // Shadows and particles use beyondNear rather than outside, so with near 10 and
                // far 40 a prop at 20 stays drawn but loses shadows and particles.
                bool nextShadow = Config.ShadowCull.Value && !inside && (beyondNear || overLimit);
                bool nextParticles = Config.ParticleCull.Value && !inside && (beyondNear || overLimit);

                // A body still moving is never put to sleep.
                if (nextSleep && IsMoving(prop.Body)) nextSleep = false;

                ApplyCull(prop, nextCull);
                ApplySleep(prop, nextSleep);
                ApplyShadows(prop, nextShadow);
                ApplyParticles(prop, nextParticles);

                // Every prop not culled counts as visible, including those within near, so near
                // props use up maxActive slots too.
                if (nextCull) culled++; else visible++;
            }
            _culledCount = culled;
        }

        /// <summary>
        /// An exception yields float.MaxValue, so such props sort last and count as beyond far.
        /// </summary>
        private float DistanceSq(TrackedProp prop)
        {
            try
            {
                Vector3 diff = prop.Body.worldCenterOfMass - _viewer;
                return diff.sqrMagnitude;
            }
            catch { return float.MaxValue; }
        }

        /// <summary>
        /// Thresholds are on squared speeds, so 0.05 is about 0.22 units per second; an exception
        /// counts as moving, which blocks sleep.
        /// </summary>
        private static bool IsMoving(Rigidbody rb)
        {
            try { return rb.velocity.sqrMagnitude > 0.05f || rb.angularVelocity.sqrMagnitude > 0.05f; }
            catch { return true; }
        }

        /// <summary>
        /// Unculling restores each renderer's recorded enabled flag instead of forcing true, so
        /// renderers that started disabled stay disabled.
        /// </summary>
        private static void ApplyCull(TrackedProp prop, bool cull)
        {
            if (prop.Culled == cull) return;
            for (int i = 0; i < prop.Renderers.Length; i++)
            {
                Renderer r = prop.Renderers[i];
                if (r == null) continue;
                if (cull) r.enabled = false;
                else r.enabled = prop.OriginalRendererEnabled[i];
            }
            prop.Culled = cull;
        }

        /// <summary>
        /// Sleep is called only on an awake body; on release, WakeUp is called only if the body was
        /// not kinematic when first put to sleep.
        /// </summary>
        private static void ApplySleep(TrackedProp prop, bool sleep)
        {
            Rigidbody rb = prop.Body;
            if (rb == null) return;
            try
            {
                if (sleep)
                {
                    if (!prop.StoredKinematic)
                    {
                        prop.WasKinematic = rb.isKinematic;
                        prop.StoredKinematic = true;
                    }
                    if (!rb.IsSleeping()) rb.Sleep();
                }
                else if (prop.StoredKinematic)
                {
                    if (!prop.WasKinematic) rb.WakeUp();
                    prop.StoredKinematic = false;
                }
            }
            catch { }
        }

        private static void ApplyShadows(TrackedProp prop, bool off)
        {
            if (prop.ShadowsOff == off) return;
            for (int i = 0; i < prop.Renderers.Length; i++)
            {
                Renderer r = prop.Renderers[i];
                if (r == null) continue;
                if (off) r.shadowCastingMode = ShadowCastingMode.Off;
                else r.shadowCastingMode = prop.OriginalShadows[i];
            }
            prop.ShadowsOff = off;
        }

        /// <summary>
        /// Props without particle systems return before the flag is set, so their ParticlesPaused
        /// stays false; the true argument pauses or plays child systems as well.
        /// </summary>
        private static void ApplyParticles(TrackedProp prop, bool pause)
        {
            if (prop.Particles == null || prop.Particles.Length == 0) return;
            if (prop.ParticlesPaused == pause) return;
            for (int i = 0; i < prop.Particles.Length; i++)
            {
                ParticleSystem ps = prop.Particles[i];
                if (ps == null) continue;
                try
                {
                    if (pause) ps.Pause(true);
                    else ps.Play(true);
                }
                catch { }
            }
            prop.ParticlesPaused = pause;
        }


        /// <summary>
        /// Lowercase substring match, so any name merely containing a word such as "hand" or
        /// "controller" is excluded from tracking.
        /// </summary>
        private static bool IsProtectedName(string name)
        {
            string n = name.ToLowerInvariant();
            return n.Contains("rigmanager") || n.Contains("[rigmanager]") || n.Contains("playerrep") ||
                   n.Contains("controller") || n.Contains("hand") || n.Contains("pelvis") ||
                   n.Contains("avatar") || n.Contains("spectator");
        }

        /// <summary>
        /// Checks the transform itself and up to eleven ancestors for player rig names.
        /// </summary>
        private static bool IsUnderPlayerHierarchy(Transform t)
        {
            int depth = 0;
            while (t != null && depth < 12)
            {
                string n = (t.name ?? string.Empty).ToLowerInvariant();
                if (n.Contains("rigmanager") || n.Contains("[rigmanager]") || n.Contains("playerrep")) return true;
                t = t.parent;
                depth++;
            }
            return false;
        }

        /// <summary>
        /// Goes over both collections; because each Apply method compares against the prop's flag,
        /// a prop already restored in the first pass is not changed again.
        /// </summary>
        public void RestoreAll()
        {
            foreach (var tp in _byId.Values)
            {
                if (tp == null) continue;
                ApplyCull(tp, false);
                ApplyShadows(tp, false);
                ApplyParticles(tp, false);
                ApplySleep(tp, false);
            }
            for (int i = 0; i < _props.Count; i++)
            {
                TrackedProp tp = _props[i];
                if (tp == null) continue;
                ApplyCull(tp, false);
                ApplyShadows(tp, false);
                ApplyParticles(tp, false);
                ApplySleep(tp, false);
            }
        }
    }
}
