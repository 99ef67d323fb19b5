using RoR2;
using UnityEngine;
using UnityEngine.Networking;

namespace ArtifactOfParallel
{
    // On clients, private scene objects whose model is not a child of the object would keep showing the
    // model when the object is switched off, so the model is made to follow the object's active state.
    internal static class SceneModelCleanup
    {
        public static void Init()
        {
            On.RoR2.ModelLocator.Start += ModelLocator_Start;
        }

        private static void ModelLocator_Start(On.RoR2.ModelLocator.orig_Start orig, ModelLocator self)
        {
            orig(self);
            // Only clients need this; the server and runs without the artifact keep default
            // behaviour.
            if (NetworkServer.active || !ParallelArtifact.Enabled)
            {
                return;
            }
            Transform model = self.modelTransform;
            // A model that is a child already follows the object's active state on its own.
            if (!model || model.IsChildOf(self.transform))
            {
                return;
            }
            // Only objects placed in the scene (non-empty sceneId) whose token belongs to a
            // private type are handled.
            if (!self.TryGetComponent(out NetworkIdentity identity) || identity.sceneId.IsEmpty()
                || !self.TryGetComponent(out PurchaseInteraction purchase) || !PrivatePrefabs.IsPrivateType(purchase))
            {
                return;
            }
            self.gameObject.AddComponent<DetachedModelFollower>().model = model.gameObject;
        }
    }

    // Switching the object off hides its model, and switching it back on brings the model back.
    internal class DetachedModelFollower : MonoBehaviour
    {
        public GameObject model;

        /// <summary>
        /// Brings the model back each time the object is switched on again.
        /// </summary>
        private void OnEnable()
        {
            if (model)
            {
                model.SetActive(true);
            }
        }

        private void OnDisable()
        {
            // OnDisable also fires while the scene is unloading; the model goes away with the scene then.
            if (!model || !gameObject.scene.isLoaded)
            {
                return;
            }
            model.SetActive(false);
            DebugLog.Info($"Scene object: hid the leftover model of removed {name} at {transform.position}");
        }
    }
}
