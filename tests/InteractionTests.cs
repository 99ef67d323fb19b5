/*
 * Tests of who may use a private object and of the tools that inspect the split. Each test starts
 * a fresh run through Game.Start. It then spawns chests owned by a given player, or unowned, and
 * acts as the players' interactors, bags, projectiles or console commands. Visible results are
 * read back from PurchaseInteraction state, IsPrivate and console output captured with
 * Game.Output. Test parallelization is off for the assembly, so these tests can safely change
 * shared statics such as ModConfig.
 */
using System.Linq;
using System.Text.RegularExpressions;
using ArtifactOfParallel;
using RoR2;
using RoR2.Projectile;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class InteractionTests
    {
        [Fact]
        public void Only_the_owner_can_use_a_private_object_and_uses_are_logged()
        {
            NetworkUser[] players = Game.Start(2);
            // Game.Start switches logging off, so it is switched on here after the run begins so
            // the interaction lines reach the captured output.
            ModConfig.DebugLogging.Value = true;
            ParallelOwner chest = Game.Chest(players[0]);
            var purchase = chest.GetComponent<PurchaseInteraction>();

            string log = Game.Output(() =>
            {
                // P2 is refused both by the interactability query and by the interaction attempt,
                // and the chest stays available after the attempt.
                Assert.Equal(Interactability.Disabled, purchase.GetInteractability(Game.Interactor(players[1])));
                Game.Interactor(players[1]).AttemptInteraction(chest.gameObject);
                Assert.True(purchase.available);
                Assert.Equal(Interactability.Available, purchase.GetInteractability(Game.Interactor(players[0])));
                Game.Interactor(players[0]).AttemptInteraction(chest.gameObject);
                Assert.False(purchase.available);
            });

            // Assert.Single shows the refusal is logged exactly once, although P2 both queried and
            // attempted the interaction.
            Assert.Single(Regex.Matches(log, "Interact: refused P2 on Chest1"));
            Assert.Contains("Interact: P1 used Chest1(Clone) at (0.00, 0.00, 0.00) (owner P1, private)", log);

            // An unowned chest is shared, so the second player can open it.
            ParallelOwner shared = Game.Chest(null);
            Game.Interactor(players[1]).AttemptInteraction(shared.gameObject);
            Assert.False(shared.GetComponent<PurchaseInteraction>().available);
        }

        [Fact]
        public void The_owners_Remote_Operation_drone_may_use_their_private_object_only()
        {
            NetworkUser[] players = Game.Start(2);
            ParallelOwner mine = Game.Chest(players[0]), theirs = Game.Chest(players[1]), shared = Game.Chest(null);
            Interactor drone = Game.Interactor(players[0]);
            // Marking the interactor as remote operation makes it act as P1's drone instead of
            // P1's body.
            drone.isRemoteOp = true;

            Assert.Equal(Interactability.Disabled, theirs.GetComponent<PurchaseInteraction>().GetInteractability(drone));
            Assert.Equal(Interactability.Disabled, shared.GetComponent<PurchaseInteraction>().GetInteractability(drone));
            drone.AttemptInteraction(mine.gameObject);
            Assert.False(mine.GetComponent<PurchaseInteraction>().available);
            // The drone opened its owner's chest, yet allowRemoteOpInteraction is still false
            // afterwards, so the permission is granted per interactor rather than by leaving the
            // flag set on the object.
            Assert.False(mine.GetComponent<PurchaseInteraction>().allowRemoteOpInteraction);
        }

        [Fact]
        public void Drifter_bags_and_Tinker_projectiles_cannot_take_another_players_private_object()
        {
            NetworkUser[] players = Game.Start(2);
            ParallelOwner chest = Game.Chest(players[0]), other = Game.Chest(players[1]);

            var bag = players[1].master.GetBody().GetComponent<DrifterBagController>();
            // P2's bag may not carry P1's chest, so no passenger is assigned.
            bag.AssignPassenger(chest.gameObject);
            Assert.Null(bag.passenger);
            players[0].master.GetBody().GetComponent<DrifterBagController>().AssignPassenger(chest.gameObject);
            Assert.Equal(chest.gameObject, players[0].master.GetBody().GetComponent<DrifterBagController>().passenger);

            var projectile = new GameObject("TinkerProjectile", typeof(ProjectileController)).AddComponent<TinkerProjectile>();
            projectile.GetComponent<ProjectileController>().owner = players[1].master.GetBody().gameObject;
            // The projectile counts as P2's because its controller's owner is P2's body, so P1's
            // chest survives the transmute.
            projectile.TransmuteTargetObject(chest.gameObject);
            Assert.True(chest);
            projectile.GetComponent<ProjectileController>().owner = players[0].master.GetBody().gameObject;
            projectile.TransmuteTargetObject(chest.gameObject);
            // Unity's bool conversion is false once the object is destroyed, so this shows P1's
            // own projectile consumed the chest.
            Assert.False(chest);

            // Outside a bag or a projectile, targeting is the host's local player's.
            Assert.False(other.GetComponent<SpecialObjectAttributes>().isTargetable);
        }

        [Fact]
        public void A_dead_owners_unused_objects_turn_shared_after_a_second_and_back_when_alive()
        {
            NetworkUser[] players = Game.Start(2);
            ParallelOwner chest = Game.Chest(players[0]), used = Game.Chest(players[0]);
            // The used chest is opened before the owner dies; it stays private later, which shows
            // only unused objects are released.
            Game.Interactor(players[0]).AttemptInteraction(used.gameObject);
            HealthComponent health = players[0].master.GetBody().healthComponent;
            Time.Step(15);

            health.alive = false;
            // After 40 steps of the owner being dead the chest is still private. After 70 steps it
            // is shared.
            Time.Step(40);
            Assert.True(chest.IsPrivate);
            Time.Step(30);
            Assert.False(chest.IsPrivate);
            Assert.True(used.IsPrivate);
            Assert.Equal(Interactability.Available, chest.GetComponent<PurchaseInteraction>().GetInteractability(Game.Interactor(players[1])));

            // Revival makes the chest private again once some frames have run.
            health.alive = true;
            Time.Step(15);
            Assert.True(chest.IsPrivate);

            // Destroying the owner's NetworkUser also releases the chest, the same as death does.
            Object.Destroy(players[0].gameObject);
            Time.Step(15);
            Assert.False(chest.IsPrivate);
        }

        [Fact]
        public void An_owner_not_yet_seen_alive_this_stage_keeps_their_objects_private()
        {
            NetworkUser[] players = Game.Start(2);
            // P2 is dead before the stage begins, so P2 is never seen alive on it.
            players[1].master.GetBody().healthComponent.alive = false;

            ParallelOwner[] owners = Game.Stage(new[] { Game.LargeChest, Game.LargeChest });
            // Even after 100 steps the objects stay private, so the release timer needs the owner
            // to have been alive on this stage first.
            Time.Step(100);
            Assert.All(owners, owner => Assert.True(owner.IsPrivate));
        }

        [Fact]
        public void Parallel_test_chests_puts_one_chest_per_player_in_a_row_on_the_floor_before_the_sender()
        {
            NetworkUser[] players = Game.Start(3);
            // The sender stands 2 units up, yet the chests land at y 0, 6 units ahead, 3 apart, in
            // player order.
            players[0].master.GetBody().transform.position = new Vector3(0f, 2f, 0f);
            string log = Game.Output(() => Console.SubmitCmd(players[0], "parallel_test_chests"));

            ParallelOwner[] chests = Object.FindObjectsOfType<ParallelOwner>();
            Assert.Equal(new[] { "(-3.00, 0.00, 6.00) P1", "(0.00, 0.00, 6.00) P2", "(3.00, 0.00, 6.00) P3" },
                chests.Select(chest => $"{chest.transform.position} {chest.OwnerName()}"));
            Assert.All(chests, chest => Assert.True(chest.IsPrivate));
            Assert.Contains("parallel_test_chests: spawned 3 chests.", log);

            // A null sender has no living character, so the command only prints its message and
            // the chest count stays at 3.
            log = Game.Output(() => Console.SubmitCmd(null, "parallel_test_chests"));
            Assert.Equal("parallel_test_chests: needs a living character on the host's run.", log.Trim());
            Assert.Equal(3, Object.FindObjectsOfType<ParallelOwner>().Length);
        }

        [Fact]
        public void Parallel_debug_lists_each_private_type_object_with_its_owner_and_hidden_state()
        {
            NetworkUser[] players = Game.Start(2);
            Game.Chest(players[1]);
            Game.Chest(null);
            // Switched off, as a client's scene object is once the server stops showing it there.
            Game.Chest(players[1]).gameObject.SetActive(false);

            // P1 sends the command, so P2's chests are the other player's objects here.
            string log = Game.Output(() => Console.SubmitCmd(players[0], "parallel_debug"));

            Assert.Contains("parallel_debug: server=True client=True objects=3", log);
            // The first pattern needs a private P2 chest hidden here with no renderer on and only
            // one observer connection.
            Assert.Matches("Chest1\\(Clone\\) netId=\\d+ private=True owner=P2 .* hidden=True renderersOn=0 observers=1", log);
            // The shared chest has both connections as observers and its 2 renderers on.
            Assert.Matches("Chest1\\(Clone\\) netId=\\d+ private=False owner=none .* hidden=False renderersOn=2 observers=2", log);
            Assert.Contains("parallel_debug: 3 private-type objects here", log);
        }
    }
}
