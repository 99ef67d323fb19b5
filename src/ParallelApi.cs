/*
 * Public entry points that other code uses to ask whether an object is visible to the local
 * player, and to be told when that visibility changes. ParallelOwner raises the event through the
 * internal method.
 */
using System;
using UnityEngine;

namespace ArtifactOfParallel
{
    public static class ParallelApi
    {
        /// <summary>
        /// Null or destroyed objects count as not visible. Objects with no ParallelOwner on
        /// themselves or an ancestor always count as visible.
        /// </summary>
        public static bool IsVisibleToLocalPlayer(GameObject obj)
        {
            if (!obj)
            {
                return false;
            }

            ParallelOwner owner = obj.GetComponentInParent<ParallelOwner>();

            return !owner || !owner.IsLocallyHidden;
        }

        /// <summary>
        /// Arguments are the object and whether it is now visible on this machine.
        /// </summary>
        public static event Action<GameObject, bool> LocalVisibilityChanged;

        internal static void RaiseLocalVisibilityChanged(GameObject obj, bool visible)
        {
            if (DebugLog.Enabled)
            {
                int listeners = LocalVisibilityChanged?.GetInvocationList().Length ?? 0;
                DebugLog.Info($"ParallelApi: {(obj ? obj.name : "null")} visible={visible}, {listeners} listeners");
            }

            if (LocalVisibilityChanged == null)
            {
                return;
            }

            // Handler exceptions are caught and logged so they do not propagate into the
            // visibility refresh that raised the event.
            try
            {
                LocalVisibilityChanged(obj, visible);
            }
            catch (Exception ex)
            {
                ArtifactOfParallelPlugin.Log.LogError($"ParallelApi.LocalVisibilityChanged handler failed: {ex}");
            }
        }
    }
}
