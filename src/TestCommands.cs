/*
 * Provides two console commands for checking per-player interactables. parallel_test_chests runs
 * on the server: it places one small chest for each player with a master in a level row in front
 * of the sender, assigns each chest to its player through ParallelOwner, and spawns it on the
 * network. parallel_debug logs every ParallelOwner on the machine it runs on, including inactive
 * ones.
 */
using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ArtifactOfParallel
{
    internal static class TestCommands
    {
        /// <summary>
        /// Distance between neighbouring chests in the row.
        /// </summary>
        private const float Spacing = 3f;

        [ConCommand(commandName = "parallel_test_chests", flags = ConVarFlags.ExecuteOnServer,
            helpText = "Spawns one small chest per player in a row in front of you. Each player should see only their own.")]
        private static void SpawnTestChests(ConCommandArgs args)
        {
            CharacterBody body = args.senderBody;
            // Without a server or a sender body, there is nowhere valid to spawn, so the command
            // stops.
            if (!NetworkServer.active || !body)
            {
                Debug.Log("parallel_test_chests: needs a living character on the host's run.");
                return;
            }
            InteractableSpawnCard card = PrivatePrefabs.Load(PrivatePrefabs.SmallChest);
            // This also requires the ParallelOwner component that Init adds, since SetOwner is
            // called on it below.
            if (!card || !card.prefab || !card.prefab.GetComponent<ParallelOwner>())
            {
                Debug.Log("parallel_test_chests: small chest spawn card failed to load; see the startup log.");
                return;
            }
            // The aim is flattened onto the horizontal plane so the row stays level.
            Vector3 forward = Vector3.ProjectOnPlane(body.inputBank ? body.inputBank.aimDirection : body.transform.forward, Vector3.up).normalized;
            // Cross(up, forward) gives the sideways axis along which the row is laid out.
            Vector3 right = Vector3.Cross(Vector3.up, forward);
            Vector3 basePosition = body.footPosition + forward * 6f;
            // Each chest faces back toward the sender.
            Quaternion rotation = Quaternion.LookRotation(-forward, Vector3.up);

            // Players are counted first so the row can be centred. The same master check is used
            // in both loops.
            int userCount = 0;
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (user.master)
                {
                    userCount++;
                }
            }
            int index = 0;
            foreach (NetworkUser user in NetworkUser.readOnlyInstancesList)
            {
                if (!user.master)
                {
                    continue;
                }
                // For example, with 3 players the offsets are -3, 0 and +3; with 2 players they
                // are -1.5 and +1.5.
                Vector3 position = basePosition + right * ((index - (userCount - 1) * 0.5f) * Spacing);
                // The offset can land over a pit on arbitrary terrain, where the chest spawns floating. Step
                // it onto the nearest ground below, keeping the horizontal offset.
                Vector3 origin = position + Vector3.up * 5f;
                // The ray starts 5 units up and reaches 20, so it finds ground up to 15 units
                // below the row. If nothing is hit, the original position is kept.
                if (Physics.Raycast(origin, Vector3.down, out RaycastHit hit, 20f, LayerIndex.world.mask))
                {
                    position = hit.point;
                }
                GameObject spawned = Object.Instantiate(card.prefab, position, rotation);
                // The owner is set on the new instance before NetworkServer.Spawn makes it known
                // to clients.
                spawned.GetComponent<ParallelOwner>().SetOwner(user);
                NetworkServer.Spawn(spawned);
                // Counts only the chests actually spawned, so the final message reports the number
                // of players with a master.
                index++;
                ArtifactOfParallelPlugin.Log.LogInfo($"Test chest for {user.userName} at {position}");
            }
            Debug.Log($"parallel_test_chests: spawned {index} chests.");
        }

        [ConCommand(commandName = "parallel_debug", helpText = "Lists the private objects that exist on this game, their owner and whether they're hidden here.")]
        private static void DebugList(ConCommandArgs args)
        {
            // Passing true includes inactive objects, so objects hidden on this machine are listed
            // too. The command has no server flag, so each machine lists its own view.
            ParallelOwner[] owners = Object.FindObjectsOfType<ParallelOwner>(true);
            ArtifactOfParallelPlugin.Log.LogInfo($"parallel_debug: server={NetworkServer.active} client={NetworkClient.active} objects={owners.Length}");
            foreach (ParallelOwner owner in owners)
            {
                ArtifactOfParallelPlugin.Log.LogInfo("  " + owner.Describe());
            }
            Debug.Log($"parallel_debug: {owners.Length} private-type objects here; details in the BepInEx log.");
        }
    }
}
