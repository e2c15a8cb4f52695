/*
 * Sets a camera's field of view and clip planes from a presentation profile and switches between a
 * pillarboxed classic view and a full-screen view, with F5 and F6 toggling them at runtime. Both
 * modes use the same vertical field of view, so widescreen shows more at the sides rather than
 * changing the vertical view. The far clip comes from EffectiveFarClip, which consults the active
 * environment owner.
 */
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport
{
    [DisallowMultipleComponent]
    public sealed class ArenaClassicCameraProfileRuntime : MonoBehaviour
    {
        public ArenaMapPresentationProfileV01 Profile;
        public Camera ViewCamera;
        public bool ClassicMode = true;
        public string ActivePresentation = "CLASSIC_ORIGINAL_4X3";

        public void Configure(ArenaMapPresentationProfileV01 profile, Camera camera)
        {
            Profile = profile;
            ViewCamera = camera;
            ApplyClassic();
        }

        private void Update()
        {
            if (Input.GetKeyDown(KeyCode.F5))
            {
                ApplyClassic();
            }
            if (Input.GetKeyDown(KeyCode.F6))
            {
                ApplyWidescreen();
            }
        }

        public void ApplyClassic()
        {
            // Does nothing until both profile and camera are set, so the keys in Update are
            // harmless before Configure.
            if (Profile == null || ViewCamera == null)
            {
                return;
            }
            ClassicMode = true;
            ActivePresentation = "CLASSIC_ORIGINAL_4X3";
            ViewCamera.fieldOfView = Profile.ClassicVerticalFov;
            ViewCamera.nearClipPlane = Profile.NearClip;
            ViewCamera.farClipPlane = EffectiveFarClip(Profile);
            // Falls back to the profile aspect when screen height is zero, which gives a width of
            // 1 and avoids dividing by zero.
            float screenAspect = Screen.height > 0 ? (float)Screen.width / Screen.height : Profile.DisplayCorrectedAspect;
            // Example: a 4:3 profile on a 1920x1080 screen gives 1.333 / 1.778 = 0.75, so the
            // viewport is 75% wide and starts at x 0.125; screens narrower than the profile clamp
            // to full width.
            float width = Mathf.Min(1.0f, Profile.DisplayCorrectedAspect / screenAspect);
            ViewCamera.rect = new Rect((1.0f - width) * 0.5f, 0.0f, width, 1.0f);
        }

        public void ApplyWidescreen()
        {
            if (Profile == null || ViewCamera == null)
            {
                return;
            }
            ClassicMode = false;
            ActivePresentation = "MODERN_WIDESCREEN_WORLD_INVARIANT";
            ViewCamera.fieldOfView = Profile.ClassicVerticalFov;
            ViewCamera.nearClipPlane = Profile.NearClip;
            ViewCamera.farClipPlane = EffectiveFarClip(Profile);
            ViewCamera.rect = new Rect(0.0f, 0.0f, 1.0f, 1.0f);
        }

        public static float EffectiveFarClip(ArenaMapPresentationProfileV01 profile)
        {
            if (profile == null)
            {
                throw new System.ArgumentNullException(nameof(profile));
            }
            var owner = ArenaMapEnvironmentRuntimeV01.ActiveOwner;
            // Outdoors the far clip is the larger of the profile's and the environment's value, so
            // it never drops below the profile value.
            return owner is not null && owner.IsOutdoor
                ? Mathf.Max(profile.FarClip, owner.EffectiveOutdoorFarClip)
                : profile.FarClip;
        }
    }
}
