/*
 * Applies a presentation profile to one camera and switches between a pillarboxed classic view and
 * a full-screen view, either through the methods or by pressing F5 or F6. Both modes set the same
 * vertical field of view, near clip and far clip. They differ only in the viewport rect and the
 * recorded mode strings. Configure stores the profile and camera and applies classic mode at once,
 * and both modes do nothing until a profile and a camera are set.
 */
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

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
        if (Input.GetKeyDown(KeyCode.F5)) ApplyClassic();
        if (Input.GetKeyDown(KeyCode.F6)) ApplyWidescreen();
    }

    public void ApplyClassic()
    {
        if (Profile == null || ViewCamera == null) return;
        ClassicMode = true;
        ActivePresentation = "CLASSIC_ORIGINAL_4X3";
        ViewCamera.fieldOfView = Profile.ClassicVerticalFov;
        ViewCamera.nearClipPlane = Profile.NearClip;
        ViewCamera.farClipPlane = EffectiveFarClip(Profile);
        // The viewport narrows to the profile aspect and is centred horizontally. For example, a
        // 4/3 profile on a 16:9 screen gives a width of 0.75 and an x of 0.125, while on a screen
        // narrower than the profile the width is capped at 1. A zero screen height falls back to
        // the profile aspect, which gives a width of 1.
        var screenAspect = Screen.height > 0 ? (float)Screen.width / Screen.height : Profile.DisplayCorrectedAspect;
        var width = Mathf.Min(1f, Profile.DisplayCorrectedAspect / screenAspect);
        ViewCamera.rect = new Rect((1f - width) * 0.5f, 0f, width, 1f);
    }

    public void ApplyWidescreen()
    {
        if (Profile == null || ViewCamera == null) return;
        ClassicMode = false;
        ActivePresentation = "MODERN_WIDESCREEN_WORLD_INVARIANT";
        ViewCamera.fieldOfView = Profile.ClassicVerticalFov;
        ViewCamera.nearClipPlane = Profile.NearClip;
        ViewCamera.farClipPlane = EffectiveFarClip(Profile);
        ViewCamera.rect = new Rect(0f, 0f, 1f, 1f);
    }

    // Interiors keep the profile's far clip. An active outdoor environment may
    // extend it to its effective outdoor far clip.
    public static float EffectiveFarClip(ArenaMapPresentationProfileV01 profile)
    {
        if (profile == null)
            throw new System.ArgumentNullException(nameof(profile));
        var environment = ArenaMapEnvironmentRuntimeV01.ActiveOwner;
        return environment is { IsOutdoor: true }
            ? Mathf.Max(profile.FarClip, environment.EffectiveOutdoorFarClip)
            : profile.FarClip;
    }
}
