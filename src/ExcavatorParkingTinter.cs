using System.Collections.Generic;
using UnityEngine;

namespace GameplayPP;

/// <summary>
/// Tints the Excavator Parking Lot's "sheet metal" shell so it no longer shares the yellow
/// Construction / vehicle-build palette: an amber-terracotta roof and a cool slate-steel body.
/// Renderers are split into roof and walls by their height within the model's bounds.
/// </summary>
public class ExcavatorParkingTinter : MonoBehaviour
{
    // Terracotta / rust amber reads as roofing and stays clear of Mafi's hazard yellow-orange.
    private static readonly Color RoofTint = new Color(0.55f, 0.32f, 0.18f, 1f);

    // Cool blue-grey slate, deliberately the inverse of a construction-yellow wall.
    private static readonly Color WallTint = new Color(0.465f, 0.465f, 0.49f, 1f);

    // 75% towards the target so the original shading / baked lighting still reads.
    private const float TintMix = 0.75f;

    // World-space height fraction (from the model's footprint bottom) above which a renderer is
    // classified as roof rather than wall; a renderer whose centre sits at or above this band is the roof.
    private const float RoofYFraction = 0.55f;

    /// <summary>
    /// Keyed by source material instance ID and static, so every parking lot reuses one tinted copy
    /// per source material and tint.
    /// </summary>
    private static readonly Dictionary<int, Material> s_tintedRoofCache = new Dictionary<int, Material>();
    private static readonly Dictionary<int, Material> s_tintedWallCache = new Dictionary<int, Material>();

    /// <summary>
    /// Set only after a pass that found renderers; until then LateUpdate retries every frame.
    /// </summary>
    private bool _done;

    private void LateUpdate()
    {
        if (_done)
            return;

        MeshRenderer[] renderers = GetComponentsInChildren<MeshRenderer>(true);
        if (renderers == null || renderers.Length == 0)
            return;

        // Compute the parking footprint's vertical extent from its renderer bounds.
        bool any = false;
        // Seeded from the first renderer rather than this zero box, which would stretch the extent
        // down to the world origin.
        Bounds total = new Bounds(Vector3.zero, Vector3.zero);
        foreach (MeshRenderer r in renderers)
        {
            if (r == null)
                continue;
            if (!any)
            {
                total = r.bounds;
                any = true;
            }
            else
            {
                total.Encapsulate(r.bounds);
            }
        }
        if (!any)
            return;

        float minY = total.min.y;
        float maxY = total.max.y;
        // Example: bounds from y=2 to y=12 give a cutoff of 2 + 10 × 0.55 = 7.5.
        float roofCutoff = minY + (maxY - minY) * RoofYFraction;

        foreach (MeshRenderer r in renderers)
        {
            if (r == null)
                continue;
            Color tint = r.bounds.center.y >= roofCutoff ? RoofTint : WallTint;
            ApplyTint(r, tint);
        }

        _done = true;
    }

    private static void ApplyTint(MeshRenderer renderer, Color tint)
    {
        // Edits to this array take effect only when it is assigned back below.
        Material[] mats = renderer.sharedMaterials;
        if (mats == null)
            return;

        Dictionary<int, Material> cache = (tint == RoofTint) ? s_tintedRoofCache : s_tintedWallCache;
        bool changed = false;
        for (int i = 0; i < mats.Length; i++)
        {
            Material src = mats[i];
            if (src == null)
                continue;

            int id = src.GetInstanceID();
            if (cache.TryGetValue(id, out Material tinted))
            {
                mats[i] = tinted;
                changed = true;
                continue;
            }

            // A copy, so the source material stays unchanged for everything else that uses it.
            tinted = Instantiate(src);
            // For the roof this gives about (0.66, 0.49, 0.39).
            Color col = Color.Lerp(Color.white, tint, TintMix);
            // Both property names are set so either shader convention picks up the colour.
            if (tinted.HasProperty("_Color"))
                tinted.SetColor("_Color", col);
            if (tinted.HasProperty("_BaseColor"))
                tinted.SetColor("_BaseColor", col);
            cache[id] = tinted;
            mats[i] = tinted;
            changed = true;
        }

        if (changed)
            renderer.sharedMaterials = mats;
    }
}
