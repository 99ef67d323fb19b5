// Stand-in for the On.* hook events that MonoMod generates for the game: `+=` wraps the game's method in
// the hook, which gets orig and the arguments. Only the events the plug-in adds; each goes through
// MonoMod's Hook.
using MonoMod.RuntimeDetour;
using UnityEngine;
using Core = RoR2.DirectorCore;
using Drifter = RoR2.DrifterBagController;
using Locator = RoR2.ModelLocator;
using Ping = RoR2.UI.PingIndicator;
using Purchase = RoR2.PurchaseInteraction;
using Tinker = RoR2.Projectile.TinkerProjectile;

namespace On.RoR2
{
    public static class PurchaseInteraction
    {
        public delegate global::RoR2.Interactability orig_GetInteractability(Purchase self, global::RoR2.Interactor activator);

        public delegate global::RoR2.Interactability hook_GetInteractability(orig_GetInteractability orig, Purchase self, global::RoR2.Interactor activator);

        public delegate void orig_OnInteractionBegin(Purchase self, global::RoR2.Interactor activator);

        public delegate void hook_OnInteractionBegin(orig_OnInteractionBegin orig, Purchase self, global::RoR2.Interactor activator);

        /// <summary>
        /// The hook target is found by method name only, so an overloaded game method would throw
        /// an ambiguous-match error here. MonoMod's generated events are bound to one exact method.
        /// </summary>
        public static event hook_GetInteractability GetInteractability
        {
            add => Hook.Event(typeof(Purchase), nameof(GetInteractability), value, true);
            remove => Hook.Event(typeof(Purchase), nameof(GetInteractability), value, false);
        }

        public static event hook_OnInteractionBegin OnInteractionBegin
        {
            add => Hook.Event(typeof(Purchase), nameof(OnInteractionBegin), value, true);
            remove => Hook.Event(typeof(Purchase), nameof(OnInteractionBegin), value, false);
        }
    }

    public static class DrifterBagController
    {
        public delegate void orig_AssignPassenger(Drifter self, GameObject passengerObject);

        public delegate void hook_AssignPassenger(orig_AssignPassenger orig, Drifter self, GameObject passengerObject);

        public static event hook_AssignPassenger AssignPassenger
        {
            add => Hook.Event(typeof(Drifter), nameof(AssignPassenger), value, true);
            remove => Hook.Event(typeof(Drifter), nameof(AssignPassenger), value, false);
        }
    }

    public static class ModelLocator
    {
        public delegate void orig_Start(Locator self);

        public delegate void hook_Start(orig_Start orig, Locator self);

        public static event hook_Start Start
        {
            add => Hook.Event(typeof(Locator), nameof(Start), value, true);
            remove => Hook.Event(typeof(Locator), nameof(Start), value, false);
        }
    }

    public static class DirectorCore
    {
        public delegate GameObject orig_TrySpawnObject(Core self, global::RoR2.DirectorSpawnRequest directorSpawnRequest);

        public delegate GameObject hook_TrySpawnObject(orig_TrySpawnObject orig, Core self, global::RoR2.DirectorSpawnRequest directorSpawnRequest);

        public static event hook_TrySpawnObject TrySpawnObject
        {
            add => Hook.Event(typeof(Core), nameof(TrySpawnObject), value, true);
            remove => Hook.Event(typeof(Core), nameof(TrySpawnObject), value, false);
        }
    }
}

namespace On.RoR2.Projectile
{
    public static class TinkerProjectile
    {
        public delegate void orig_TransmuteTargetObject(Tinker self, GameObject targetObject);

        public delegate void hook_TransmuteTargetObject(orig_TransmuteTargetObject orig, Tinker self, GameObject targetObject);

        public static event hook_TransmuteTargetObject TransmuteTargetObject
        {
            add => Hook.Event(typeof(Tinker), nameof(TransmuteTargetObject), value, true);
            remove => Hook.Event(typeof(Tinker), nameof(TransmuteTargetObject), value, false);
        }
    }
}

namespace On.RoR2.UI
{
    public static class PingIndicator
    {
        public delegate void orig_RebuildPing(Ping self);

        public delegate void hook_RebuildPing(orig_RebuildPing orig, Ping self);

        public static event hook_RebuildPing RebuildPing
        {
            add => Hook.Event(typeof(Ping), nameof(RebuildPing), value, true);
            remove => Hook.Event(typeof(Ping), nameof(RebuildPing), value, false);
        }
    }
}
