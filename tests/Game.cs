using System;
using System.IO;
using System.Linq;
using ArtifactOfParallel;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using UnityEngine.Networking;
using Xunit;
using Console = System.Console;
using Object = UnityEngine.Object;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Loads Risk Of Options and the plug-in once, as the example does, and starts runs and stages on
    /// the stand-in game.
    /// </summary>
    internal static class Game
    {
        public const string SmallChest = "Base/Chest1/iscChest1";

        public const string LargeChest = "Base/Chest2/iscChest2";

        static Game()
        {
            if (Directory.Exists("BepInEx"))
            {
                Directory.Delete("BepInEx", true);
            }

            Chainloader.Load(typeof(RiskOfOptionsPlugin), typeof(ArtifactOfParallelPlugin));
        }

        public static ArtifactDef Artifact => ArtifactCatalog.FindArtifactDef("ElsanixParallel");

        /// <summary>
        /// A new run with the players, the first the host's; every setting at its default.
        /// </summary>
        public static NetworkUser[] Start(int players, bool artifact = true, ulong seed = 1)
        {
            foreach (var entry in new[] { ModConfig.PrivateChests, ModConfig.PrivateEquipmentBarrels, ModConfig.PrivateLunarPods, ModConfig.PrivateVoidCradles,
                ModConfig.PrivateShrineOfChance, ModConfig.PrivateMultishops, ModConfig.PrivateItemBoxes })
            {
                entry.Value = true;
            }

            ModConfig.DebugLogging.Value = false;
            Run run = Run.Begin(seed);
            RunArtifactManager.instance.SetArtifactEnabledServer(Artifact, artifact);

            return Enumerable.Range(1, players).Select(i => run.AddPlayer("P" + i)).ToArray();
        }

        public static SpawnCard Card(string path) => PrivatePrefabs.Load($"RoR2/{path}.asset");

        /// <summary>
        /// A stage of the cards, with the placed purchasables, after its first frame.
        /// </summary>
        public static ParallelOwner[] Stage(string[] cards, params string[] placed)
        {
            RoR2.Stage.Begin("teststage", cards.Select(path => new DirectorCard { spawnCard = Card(path) }), placed.Select(path => $"RoR2/{path}.asset").ToArray());
            Time.Step();

            return Object.FindObjectsOfType<ParallelOwner>();
        }

        /// <summary>
        /// A small chest spawned on the server for the owner; unowned for null.
        /// </summary>
        public static ParallelOwner Chest(NetworkUser owner)
        {
            ParallelOwner chest = Object.Instantiate(Card(SmallChest).prefab, default, Quaternion.identity).GetComponent<ParallelOwner>();
            chest.SetOwner(owner);
            NetworkServer.Spawn(chest.gameObject);
            Time.Step();

            return chest;
        }

        public static Interactor Interactor(NetworkUser user) => user.master.GetBody().GetComponent<Interactor>();

        /// <summary>
        /// What the action printed, the plug-in's log included.
        /// </summary>
        public static string Output(Action action)
        {
            TextWriter console = Console.Out;
            var output = new StringWriter();
            Console.SetOut(output);

            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }

            return output.ToString();
        }
    }
}
