/*
 * Gives a scene object one navigation action, chosen by its Action string, compared ordinally. The
 * action either loads a scene in single mode or turns the page on the first DevRoomPageController
 * found. CanActivate and HasResolvableSceneTarget report ahead of time whether Activate can act.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace TesArenaRemake.UnityPrototype.DevRoom
{
    public sealed class DevRoomNavigationTarget : MonoBehaviour
    {
        public string StableNavigationId = "";
        public string Action = "";
        public string TargetScene = "";
        public string TargetZone = "";
        public string TargetFamily = "";
        public string TargetPage = "";
        /// <summary>
        /// When false, Activate does nothing and returns false. DisabledReason is not read in this
        /// class.
        /// </summary>
        public bool Enabled = true;
        public string DisabledReason = "";

        /// <summary>
        /// True only for an enabled target whose Action is one of the four recognized strings. It
        /// does not check that a scene name or a page controller exists.
        /// </summary>
        public bool CanActivate => Enabled && (
            string.Equals(Action, "OPEN_SCENE", System.StringComparison.Ordinal)
            || string.Equals(Action, "RETURN_INDEX", System.StringComparison.Ordinal)
            || string.Equals(Action, "PREVIOUS_PAGE", System.StringComparison.Ordinal)
            || string.Equals(Action, "NEXT_PAGE", System.StringComparison.Ordinal));

        public bool HasResolvableSceneTarget =>
            (string.Equals(Action, "OPEN_SCENE", System.StringComparison.Ordinal)
            || string.Equals(Action, "RETURN_INDEX", System.StringComparison.Ordinal))
            && !string.IsNullOrWhiteSpace(TargetScene);

        /// <summary>
        /// Returns false when the target is disabled, when a scene action has a blank TargetScene,
        /// when no page controller exists, or when the action is unrecognized. True means the page
        /// turned or the scene load was requested.
        /// </summary>
        public bool Activate()
        {
            if (!Enabled) return false;
            if (string.Equals(Action, "OPEN_SCENE", System.StringComparison.Ordinal)
                || string.Equals(Action, "RETURN_INDEX", System.StringComparison.Ordinal))
            {
                if (string.IsNullOrWhiteSpace(TargetScene)) return false;
                LoadSingleScene(TargetScene);
                return true;
            }

            // Page actions use the first controller found, so this target cannot choose which
            // controller moves when several exist.
            var controller = Object.FindFirstObjectByType<DevRoomPageController>();
            if (controller == null) return false;
            if (string.Equals(Action, "PREVIOUS_PAGE", System.StringComparison.Ordinal))
            {
                controller.PreviousPage();
                return true;
            }
            if (string.Equals(Action, "NEXT_PAGE", System.StringComparison.Ordinal))
            {
                controller.NextPage();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Single mode unloads all current scenes, and SceneManager.LoadScene completes the load in
        /// a later frame rather than during this call.
        /// </summary>
        private static void LoadSingleScene(string targetScene) =>
            SceneManager.LoadScene(targetScene, LoadSceneMode.Single);
    }
}
