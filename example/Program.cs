// The start: does the loader's and the game's part, and no more. Loads Risk Of Options and the plug-in
// through the chainloader, starts a run with the artifact on and players (count from the first argument,
// default 2; the first is the host's local player), begins a stage with a mix of private-type and shared
// cards and one scene-placed purchasable, then runs each line of standard input through the game's
// console for the host and plays a frame.
using System.Linq;
using ArtifactOfParallel;
using BepInEx.Bootstrap;
using RiskOfOptions;
using RoR2;
using UnityEngine;
using UnityEngine.AddressableAssets;

Chainloader.Load(typeof(RiskOfOptionsPlugin), typeof(ArtifactOfParallelPlugin));

Run run = Run.Begin(seed: 12345);
RunArtifactManager.instance.SetArtifactEnabledServer(ArtifactCatalog.FindArtifactDef("ElsanixParallel"), true);
NetworkUser host = Enumerable.Range(1, args.Length > 0 ? int.Parse(args[0]) : 2).Select(i => run.AddPlayer("Player" + i)).ToArray()[0];

string[] cards =
{
    "Base/Chest1/iscChest1", "Base/Chest1/iscChest1", "Base/Chest1/iscChest1", "Base/Chest1/iscChest1", "Base/Chest2/iscChest2",
    "Base/Chest2/iscChest2", "Base/GoldChest/iscGoldChest", "Base/EquipmentBarrel/iscEquipmentBarrel", "Base/LunarChest/iscLunarChest",
    "Base/TripleShop/iscTripleShop", "Base/ShrineChance/iscShrineChance", "Base/ShrineBlood/iscShrineBlood", "Base/Duplicator/iscDuplicator",
};
Stage.Begin("golemplains", cards.Select(path => new DirectorCard { spawnCard = Addressables.LoadAssetAsync<SpawnCard>($"RoR2/{path}.asset").WaitForCompletion() }),
    "RoR2/Base/ShrineChance/iscShrineChance.asset");
Time.Step();

for (string line; (line = System.Console.ReadLine()) != null; Time.Step())
{
    Console.SubmitCmd(host, line);
}
