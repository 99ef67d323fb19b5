// Stand-in for R2API, the game's modding library: language tokens, content registration and the
// network compatibility attribute. Tokens go to the game's Language and artifacts to its ArtifactCatalog.
using System;
using RoR2;

namespace R2API
{
    public static class LanguageAPI
    {
        public static void Add(string key, string value) => Language.strings[key] = value;
    }

    public static class ContentAddition
    {
        /// <summary>
        /// False for a null definition or a name already taken.
        /// </summary>
        public static bool AddArtifactDef(ArtifactDef artifactDef)
        {
            if (!artifactDef || ArtifactCatalog.FindArtifactDef(artifactDef.cachedName))
            {
                return false;
            }

            ArtifactCatalog.artifactDefs.Add(artifactDef);

            return true;
        }
    }
}

namespace R2API.Utils
{
    public enum CompatibilityLevel
    {
        NoNeedForSync,
        EveryoneMustHaveMod,
    }

    public enum VersionStrictness
    {
        DifferentModVersionsAreOk,
        EveryoneNeedSameModVersion,
    }

    [AttributeUsage(AttributeTargets.Assembly | AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel compatibility, VersionStrictness versionStrictness)
        {
        }
    }
}
