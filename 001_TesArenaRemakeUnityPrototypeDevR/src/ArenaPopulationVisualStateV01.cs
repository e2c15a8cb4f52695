/*
 * Holds serializable spell effect frame bindings: projectile and explosion frames per family,
 * overlay frames per element, and an immutable impact record with a position, an optional collider
 * and a family index.
 */
#nullable disable
#pragma warning disable 0169,0649
using System;
using System.Text.Json;
using System.Security.Cryptography;
using TesArenaRemake.Foundation.GameStart;
using TesArenaRemake.Foundation.ItemRuntime;
using TesArenaRemake.Foundation.RpgSystems;
using UnityEngine;

namespace TesArenaRemake.UnityPrototype.DevRoom.MapImport;

[Serializable]
public sealed class ArenaSpellVfxFamilyBindingV01
{
    public string FamilyCode = "";
    public Texture2D[] ProjectileFrames = Array.Empty<Texture2D>();
    public Texture2D[] ExplosionFrames = Array.Empty<Texture2D>();
}

[Serializable]
public sealed class ArenaSpellOverlayBindingV01
{
    public ArenaSpellElementV01 Element;
    public Texture2D[] Frames = Array.Empty<Texture2D>();
}

public sealed class ArenaSpellVfxImpactV01
{
    public Vector3 Position { get; }
    public Collider? Collider { get; }
    public int FamilyIndex { get; }

    /// <summary>
    /// All three values are fixed here and exposed through get-only properties.
    /// </summary>
    public ArenaSpellVfxImpactV01(Vector3 position, Collider? collider, int familyIndex)
    {
        Position = position;
        Collider = collider;
        FamilyIndex = familyIndex;
    }
}
