/*
 * Defines and registers the artifact. Register adds the language strings, builds the ArtifactDef
 * with its two icons loaded from embedded resources, and hands it to R2API's ContentAddition.
 * Enabled is false until Register has assigned Def, and also false outside a run.
 */
using System.IO;
using System.Reflection;
using R2API;
using RoR2;
using UnityEngine;

namespace ArtifactOfParallel
{
    internal static class ParallelArtifact
    {
        private const string NameToken = "ELSANIX_ARTIFACT_PARALLEL_NAME";

        private const string DescriptionToken = "ELSANIX_ARTIFACT_PARALLEL_DESC";

        public static ArtifactDef Def { get; private set; }

        /// <summary>
        /// This is false when Register has not run, when there is no RunArtifactManager instance,
        /// or when the artifact is off for the current run.
        /// </summary>
        public static bool Enabled => Def && RunArtifactManager.instance && RunArtifactManager.instance.IsArtifactEnabled(Def);

        public static void Register()
        {
            LanguageAPI.Add(NameToken, "Artifact of Parallel");
            LanguageAPI.Add(DescriptionToken, "Chests, shrines and shops are split between players. You only see your own; anything that drops is shared. Total loot stays the same.");

            Def = ScriptableObject.CreateInstance<ArtifactDef>();
            Def.cachedName = "ElsanixParallel";
            Def.nameToken = NameToken;
            Def.descriptionToken = DescriptionToken;
            Def.smallIconSelectedSprite = LoadSprite("texArtifactParallelEnabled.png");
            Def.smallIconDeselectedSprite = LoadSprite("texArtifactParallelDisabled.png");

            // A failed registration is only logged. Def stays assigned either way.
            if (!ContentAddition.AddArtifactDef(Def))
            {
                ArtifactOfParallelPlugin.Log.LogError("Failed to register the artifact.");
            }
        }

        /// <summary>
        /// The resource name is the assembly namespace prefix plus the file name. A missing
        /// resource is logged and gives a null sprite, which leaves that icon unset.
        /// </summary>
        private static Sprite LoadSprite(string fileName)
        {
            using Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("ArtifactOfParallel." + fileName);
            if (stream == null)
            {
                ArtifactOfParallelPlugin.Log.LogError("Missing embedded icon " + fileName + ".");

                return null;
            }

            byte[] bytes = new byte[stream.Length];
            stream.Read(bytes, 0, bytes.Length);

            // The 2x2 size is a placeholder; LoadImage resizes the texture to the decoded image.
            // Clamp keeps edge pixels from wrapping onto the opposite edge.
            Texture2D texture = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp
            };

            texture.LoadImage(bytes);

            // The sprite spans the whole texture with a centred pivot.
            return Sprite.Create(texture, new Rect(0f, 0f, texture.width, texture.height), new Vector2(0.5f, 0.5f));
        }
    }
}
