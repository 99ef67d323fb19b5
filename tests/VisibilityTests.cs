/*
 * Checks what a player sees of private objects, and which clients the server sends them to. Most
 * tests run on the host, whose local player is P1, so P2's objects are the ones to hide.
 * AsClientOf turns the server off and makes a given player the only local one, then restores both.
 * This lets one process play the owner's client when deserializing state or building placed
 * objects. ParallelApi's visibility query and its change event are checked last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ArtifactOfParallel;
using RoR2;
using RoR2.UI;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Object = UnityEngine.Object;

namespace Tests
{
    public class VisibilityTests
    {
        [Fact]
        public void Another_players_private_object_is_hidden_here_kept_hidden_and_shown_again_when_shared()
        {
            NetworkUser[] players = Game.Start(2);
            ParallelOwner chest = Game.Chest(null);
            Light light = chest.GetComponentsInChildren<Light>()[0];
            // The light is off before the chest is hidden, to see whether showing it again turns
            // it back on.
            light.enabled = false;
            var projector = chest.GetComponent<Hologram.HologramProjector>();
            GameObject label = projector.hologramContentInstance;

            chest.SetOwner(players[1]);
            // Giving the chest to P2 hides it here, because P1 is local. Renderers are forced off,
            // including those on inactive children.
            Assert.True(chest.IsLocallyHidden);
            Assert.All(chest.GetComponentsInChildren<Renderer>(true), renderer => Assert.True(renderer.forceRenderingOff));
            Assert.False(chest.GetComponentsInChildren<Collider>()[0].enabled);
            // The hologram label instance is destroyed, so Unity's bool conversion of it is false.
            Assert.False(chest.GetComponent<Highlight>().enabled || projector.enabled || label);

            chest.GetComponentsInChildren<Collider>()[0].enabled = true;
            Time.Step();
            // After a frame the hidden chest switches the re-enabled collider off again.
            Assert.False(chest.GetComponentsInChildren<Collider>()[0].enabled);

            // Passing true makes the object shared, so it is shown here again.
            chest.ServerUpdateState(players[1], true);
            Assert.False(chest.IsLocallyHidden);
            Assert.All(chest.GetComponentsInChildren<Renderer>(), renderer => Assert.False(renderer.forceRenderingOff));
            Assert.True(chest.GetComponentsInChildren<Collider>()[0].enabled && chest.GetComponent<Highlight>().enabled && projector.enabled);
            // The light was off before hiding, and it stays off after showing.
            Assert.False(light.enabled);
        }

        [Fact]
        public void A_ping_on_a_hidden_object_loses_its_outline()
        {
            NetworkUser[] players = Game.Start(2);
            // The outline renderers are in a private field, read through reflection.
            FieldInfo outline = typeof(PingIndicator).GetField("pingTargetRenderers", BindingFlags.NonPublic | BindingFlags.Instance);

            foreach ((NetworkUser owner, bool shown) in new[] { (players[0], true), (players[1], false) })
            {
                var ping = new GameObject("Ping").AddComponent<PingIndicator>();
                ping.pingTarget = Game.Chest(owner).gameObject;
                ping.RebuildPing();
                // P1's own chest gets an outline, and P2's chest hidden here gets none.
                Assert.Equal(shown, ((List<Renderer>)outline.GetValue(ping)).Count > 0);
            }
        }

        [Fact]
        public void Only_the_owners_connection_observes_a_private_object_and_clients_learn_owner_and_privacy()
        {
            NetworkUser[] players = Game.Start(3);
            // P3's connection is not ready, so it never becomes an observer.
            players[2].connectionToClient.isReady = false;
            ParallelOwner chest = Game.Chest(players[1]);
            var identity = chest.GetComponent<NetworkIdentity>();
            Assert.Equal(new[] { players[1].connectionToClient }, identity.observers);
            chest.ServerUpdateState(players[1], true);
            // Once shared, P1's and P2's connections observe the chest. They are sorted by hash so
            // the comparison ignores order.
            Assert.Equal(new[] { players[0].connectionToClient, players[1].connectionToClient }.OrderBy(c => c.GetHashCode()), identity.observers.OrderBy(c => c.GetHashCode()));
            chest.ServerUpdateState(players[1], false);

            var initial = new NetworkWriter();
            // With true, the writer holds the full initial state.
            chest.OnSerialize(initial, true);
            ParallelOwner client = AsClientOf(players[1], () => Object.Instantiate(Game.Card(Game.SmallChest).prefab, default, Quaternion.identity).GetComponent<ParallelOwner>());
            AsClientOf(players[1], () => client.OnDeserialize(new NetworkReader(initial.ToArray()), true));
            // On P2's client the chest is private and, being P2's own, not hidden.
            Assert.True(client.IsPrivate && !client.IsLocallyHidden);

            chest.SetOwner(players[0]);
            var delta = new NetworkWriter();
            // Changing owner marks the state dirty, so a delta write returns true.
            Assert.True(chest.OnSerialize(delta, false));
            AsClientOf(players[1], () => client.OnDeserialize(new NetworkReader(delta.ToArray()), false));
            // The delta moves ownership to P1, so P2's client now hides the chest and knows P1's
            // netId.
            Assert.True(client.IsPrivate && client.IsLocallyHidden);
            Assert.Equal(players[0].netId, client.OwnerNetId);
        }

        /// <summary>
        /// Runs as the player's client: no server, and that player the only local one.
        /// </summary>
        private static T AsClientOf<T>(NetworkUser player, Func<T> action)
        {
            NetworkServer.active = false;
            // This assumes the host is the first local player. The finally block restores the host
            // and server flags even if the action throws.
            NetworkUser host = NetworkUser.readOnlyLocalPlayersList[0];
            host.isLocalPlayer = false;
            player.isLocalPlayer = true;

            try
            {
                return action();
            }
            finally
            {
                player.isLocalPlayer = false;
                host.isLocalPlayer = true;
                NetworkServer.active = true;
            }
        }

        /// <summary>
        /// The void overload reuses the generic one by returning a dummy 0.
        /// </summary>
        private static void AsClientOf(NetworkUser player, Action action) => AsClientOf(player, () => { action(); return 0; });

        private static GameObject PlacedShrine(bool detached)
        {
            var model = new GameObject("mdlShrineChance");
            var shrine = new GameObject("ShrineChance", typeof(NetworkIdentity), typeof(PurchaseInteraction));
            // A scene id makes the object count as placed in the scene rather than spawned.
            shrine.GetComponent<NetworkIdentity>().sceneId = new NetworkSceneId(9);
            shrine.GetComponent<PurchaseInteraction>().displayNameToken = "SHRINECHANCE_NAME";
            // When detached, the model is a root object, not a child of the shrine.
            model.transform.parent = detached ? null : shrine.transform;
            shrine.AddComponent<ModelLocator>().modelTransform = model.transform;
            // A frame passes so the new components can set themselves up before the shrine is
            // returned.
            Time.Step();

            return shrine;
        }

        [Fact]
        public void On_a_client_a_placed_objects_detached_model_follows_the_object()
        {
            NetworkUser[] players = Game.Start(2);
            GameObject shrine = AsClientOf(players[1], () => PlacedShrine(true));
            Transform model = shrine.GetComponent<ModelLocator>().modelTransform;

            // On P2's client the detached model is switched off and on along with the shrine.
            shrine.SetActive(false);
            Assert.False(model.gameObject.activeSelf);
            shrine.SetActive(true);
            Assert.True(model.gameObject.activeSelf);

            // No follower is added when the shrine is built as the server, when its model is a
            // child, or when the artifact is off.
            Assert.Null(PlacedShrine(true).GetComponent<DetachedModelFollower>());
            Assert.Null(AsClientOf(players[1], () => PlacedShrine(false)).GetComponent<DetachedModelFollower>());
            Game.Start(2, artifact: false);
            Assert.Null(AsClientOf(players[1], () => PlacedShrine(true)).GetComponent<DetachedModelFollower>());
        }

        [Fact]
        public void ParallelApi_tells_local_visibility_and_raises_its_changes_past_a_throwing_handler()
        {
            NetworkUser[] players = Game.Start(2);
            ParallelOwner mine = Game.Chest(players[0]), theirs = Game.Chest(players[1]), shared = Game.Chest(null);
            GameObject unsplit = Object.Instantiate(Game.Card("Base/ShrineBlood/iscShrineBlood").prefab, default, Quaternion.identity);

            // The query works from a child renderer's object, not only from the object holding
            // ParallelOwner.
            Assert.False(ParallelApi.IsVisibleToLocalPlayer(theirs.GetComponentsInChildren<Renderer>()[0].gameObject));
            // Own, shared and never-split objects are all visible.
            Assert.All(new[] { mine.gameObject, shared.gameObject, unsplit }, obj => Assert.True(ParallelApi.IsVisibleToLocalPlayer(obj)));

            var changes = new List<string>();
            Action<GameObject, bool> record = (obj, visible) => changes.Add($"{obj.GetInstanceID() == theirs.gameObject.GetInstanceID()} {visible}");
            Action<GameObject, bool> fail = (obj, visible) => throw new InvalidOperationException("handler broke");
            ParallelApi.LocalVisibilityChanged += record;

            try
            {
                // Sharing P2's chest raises the event once, for that object, with visible true.
                theirs.ServerUpdateState(players[1], true);
                Assert.Equal(new[] { "True True" }, changes);

                ParallelApi.LocalVisibilityChanged += fail;
                // The handler's exception is caught and logged, and the chest still becomes
                // hidden.
                string log = Game.Output(() => theirs.ServerUpdateState(players[1], false));
                Assert.Contains("ParallelApi.LocalVisibilityChanged handler failed: System.InvalidOperationException: handler broke", log);
                Assert.True(theirs.IsLocallyHidden);
                // The recording handler still receives the change despite the throwing handler.
                Assert.Equal(new[] { "True True", "True False" }, changes);
            }
            finally
            {
                // The event is static, so both handlers are removed to keep them out of later
                // tests.
                ParallelApi.LocalVisibilityChanged -= record;
                ParallelApi.LocalVisibilityChanged -= fail;
            }
        }
    }
}
