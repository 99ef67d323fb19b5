/*
 * Runs on the server and decides, for each owner of a ParallelOwner object, whether that owner's
 * objects stay private or become shared. FixedUpdate throttles itself to one pass per interval and
 * snapshots the live instances. Each distinct owner id is evaluated once per pass and the result
 * is pushed into every instance through ServerUpdateState. An owner's objects become shared when
 * that owner is no longer connected, or when they were alive this stage and have been dead for at
 * least DeathDelay. Init subscribes a per-stage reset of the tracking tables.
 */
using System.Collections.Generic;
using RoR2;
using UnityEngine.Networking;

namespace ArtifactOfParallel
{
    internal static class OwnershipTracker
    {
        /// <summary>
        /// Seconds between evaluation passes. The first call runs at once because the timer starts
        /// at zero.
        /// </summary>
        private const float Interval = 0.25f;

        /// <summary>
        /// Seconds that an owner who was alive this stage must stay dead before their objects
        /// switch to shared.
        /// </summary>
        private const float DeathDelay = 1f;

        private static float timer;

        public static void Init()
        {
            // Clearing before each stage is populated means a player who died on the previous
            // stage counts as not yet alive, and so stays private until a living body is seen
            // again.
            SceneDirector.onPrePopulateSceneServer += _ =>
            {
                aliveThisStage.Clear();
                deadSince.Clear();
                lastShared.Clear();
            };
        }

        public static void FixedUpdate()
        {
            timer -= UnityEngine.Time.fixedDeltaTime;

            if (timer > 0f)
            {
                return;
            }

            // The timer is reset even when the checks below skip the pass, so those checks also
            // run at most once per interval.
            timer = Interval;

            if (!NetworkServer.active || !ParallelArtifact.Enabled || ParallelOwner.Instances.Count == 0)
            {
                return;
            }

            // This per-pass cache means an owner with many objects is evaluated and logged only
            // once per pass.
            states.Clear();

            buffer.Clear();
            // The loop walks a copy, so it is unaffected if an instance is enabled or disabled
            // while the pass runs.
            buffer.AddRange(ParallelOwner.Instances);

            foreach (ParallelOwner instance in buffer)
            {
                if (instance && instance.HasOwner)
                {
                    NetworkUserId id = instance.OwnerId;

                    if (!states.TryGetValue(id, out (NetworkUser user, bool shared) state))
                    {
                        state = Evaluate(id);
                        states[id] = state;
                        LogChange(id, state);
                    }

                    instance.ServerUpdateState(state.user, state.shared);
                }
            }
        }

        /// <summary>
        /// A missing NetworkUser yields (null, shared). A living body yields private. A player
        /// never seen alive this stage stays private. Otherwise the first dead pass records the
        /// time. Example: the player dies and is first seen dead at 10.0, which gives 0 &lt; 1, so
        /// the objects stay private; a pass at 11.0 gives 1.0 &gt;= 1, so they become shared.
        /// </summary>
        private static (NetworkUser user, bool shared) Evaluate(NetworkUserId id)
        {
            NetworkUser user = null;

            foreach (NetworkUser candidate in NetworkUser.readOnlyInstancesList)
            {
                if (candidate && candidate.id.Equals(id))
                {
                    user = candidate;
                    break;
                }
            }

            if (!user)
            {
                return (null, true);
            }

            // The name is remembered so LogChange can still name the player after they disconnect.
            names[id] = user.userName;

            CharacterMaster master = user.master;
            CharacterBody body = master ? master.GetBody() : null;

            if (body && body.healthComponent && body.healthComponent.alive)
            {
                aliveThisStage.Add(id);
                // Clearing the record means a later death restarts the delay from zero.
                deadSince.Remove(id);

                return (user, false);
            }

            if (!aliveThisStage.Contains(id))
            {
                return (user, false);
            }

            if (!deadSince.TryGetValue(id, out float since))
            {
                deadSince[id] = since = UnityEngine.Time.time;
            }

            return (user, UnityEngine.Time.time - since >= DeathDelay);
        }

        /// <summary>
        /// Records every change of the shared flag per owner, whether or not debug logging is on.
        /// Because previous defaults to false, a first-seen private state is stored without being
        /// logged.
        /// </summary>
        private static void LogChange(NetworkUserId id, (NetworkUser user, bool shared) state)
        {
            if (lastShared.TryGetValue(id, out bool previous) && previous == state.shared)
            {
                return;
            }

            lastShared[id] = state.shared;
            if (!DebugLog.Enabled)
            {
                return;
            }

            if (previous || state.shared)
            {
                string name = state.user ? state.user.userName : (names.TryGetValue(id, out string saved) ? saved : "unknown player");
                string why = !state.user ? "disconnected" : state.shared ? "dead" : "back";

                ArtifactOfParallelPlugin.Log.LogInfo($"Owner {name} {why}: objects now {(state.shared ? "shared" : "private")}");
            }
        }

        /// <summary>
        /// Owners whose body has been seen alive during the current stage.
        /// </summary>
        private static readonly HashSet<NetworkUserId> aliveThisStage = new HashSet<NetworkUserId>();

        /// <summary>
        /// The time each owner was first seen dead after having been alive this stage.
        /// </summary>
        private static readonly Dictionary<NetworkUserId, float> deadSince = new Dictionary<NetworkUserId, float>();

        /// <summary>
        /// The last shared flag recorded for each owner, used only to detect changes.
        /// </summary>
        private static readonly Dictionary<NetworkUserId, bool> lastShared = new Dictionary<NetworkUserId, bool>();

        private static readonly Dictionary<NetworkUserId, (NetworkUser user, bool shared)> states = new Dictionary<NetworkUserId, (NetworkUser user, bool shared)>();

        private static readonly Dictionary<NetworkUserId, string> names = new Dictionary<NetworkUserId, string>();

        /// <summary>
        /// Reused list that holds the instance snapshot for each pass.
        /// </summary>
        private static readonly List<ParallelOwner> buffer = new List<ParallelOwner>();
    }
}
