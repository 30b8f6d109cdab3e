/*
 * Darkens the storage building's body materials, holds its fluid indicator at a fixed orange, and
 * fades point lights plus an emissive glow on the indicator mesh in and out depending on whether
 * the storage has contents and the main camera is near. LateUpdate drives everything. It retries
 * TintBody every 31 frames until three passes succeed, and retries TryInit up to 15 times until
 * reflection yields the indicator. Once both the storage and the indicator are found, it rechecks
 * camera distance and reasserts the colour every 31 frames and steps the fade every frame.
 */
using System;
using System.Reflection;
using HarmonyLib;
using Mafi.Core.Buildings.Storages;
using Mafi.Unity.Entities.Static;
using Mafi.Unity.Factory.Transports;
using UnityEngine;

namespace GameplayPP;

public class MoltenStorageGlowTinter : MonoBehaviour
{
    private FluidIndicatorState              m_fluidIndicator;
    private StorageBase                      m_storage;
    /// <summary>
    /// Reflected private target colour of the indicator, read to notice when something else has
    /// changed it.
    /// </summary>
    private FieldInfo                        m_targetColorField;
    private MeshRenderer                     m_glassRenderer;
    private Light[]                          m_glowLights;
    /// <summary>
    /// Counts TryInit calls so a building that never exposes an indicator stops retrying after 15
    /// frames.
    /// </summary>
    private int                              _attempts;
    /// <summary>
    /// Number of TintBody passes that reported a newly tinted material; body tinting stops at 3.
    /// </summary>
    private int                              _tintCount;
    /// <summary>
    /// Frames left before the next TintBody pass; reset to 30, so passes run every 31 frames.
    /// </summary>
    private int                              _tintSkip;
    /// <summary>
    /// Frames left before the next camera distance check; reset to 30 after each check.
    /// </summary>
    private int                              _distanceCheckFrames;
    /// <summary>
    /// Result of the last distance check, kept between checks.
    /// </summary>
    private bool                             _inRange;
    /// <summary>
    /// Current glow level from 0 to 1, shared by the lights and the emission colour.
    /// </summary>
    private float                            _lightsFade;
    /// <summary>
    /// Compared against sqrMagnitude, so no square root is needed.
    /// </summary>
    private const float                      LIGHT_CULL_DIST_SQR  = 32400f;   // 180 m
    private const float                      LIGHT_BASE_INTENSITY = 2.5f;
    private const float                      FADE_DURATION        = 1.5f;     // seconds
    private static readonly Color            s_orange             = new Color(1f, 0.392f, 0.118f);
    /// <summary>
    /// Scaled by _lightsFade before it is written as the emission colour, so at fade 0.5 it becomes
    /// (4, 1.6, 0.4).
    /// </summary>
    private static readonly Color            s_orangeGlow         = new Color(8f, 3.2f, 0.8f);
    /// <summary>
    /// Instance materials of the indicator renderer, fetched once by SetGlow and reused on every
    /// later call.
    /// </summary>
    private Material[]                       _glassMats;

    private void LateUpdate()
    {
        if (this._tintCount < 3)
        {
            if (this._tintSkip > 0) { this._tintSkip--; }
            else { this._tintSkip = 30; if (this.TintBody()) { this._tintCount++; } }
        }

        if (this.m_fluidIndicator == null && this._attempts < 15)
        {
            this._attempts++;
            this.TryInit();
        }

        // Nothing below runs until TryInit has found both the indicator and the storage.
        if (this.m_fluidIndicator == null || this.m_storage == null)
        {
            return;
        }

        bool distThisFrame = false;
        if (this._distanceCheckFrames <= 0)
        {
            this._distanceCheckFrames = 30;
            distThisFrame = true;
            Camera cam = Camera.main;
            // With no main camera the building counts as in range, so its lights are not held off.
            if (cam != null)
            {
                float distSqr = (cam.transform.position - this.transform.position).sqrMagnitude;
                this._inRange = distSqr <= LIGHT_CULL_DIST_SQR;
            }
            else
            {
                this._inRange = true;
            }
        }
        else
        {
            this._distanceCheckFrames--;
        }

        bool  hasContents = this.m_storage.IsNotEmpty;

        // Re-assert color if something reset it.
        if (hasContents && distThisFrame)
        {
            // If the private field was not found, the fallback equals s_orange, so the colour is
            // never reasserted.
            Color current = this.m_targetColorField != null ? (Color)this.m_targetColorField.GetValue(this.m_fluidIndicator) : s_orange;
            if (current != s_orange)
            {
                this.m_fluidIndicator.SetColor(s_orange);
                this.m_fluidIndicator.SkipTransition();
            }
        }
        float target = hasContents && this._inRange ? 1f : 0f;
        // The step is deltaTime / 1.5 per frame, so at 60 fps (about 0.0167 s) each frame moves
        // about 0.011 and a full fade takes about 90 frames.
        float next = Mathf.MoveTowards(this._lightsFade, target, Time.deltaTime / FADE_DURATION);
        // Once the fade settles at 0 or 1, neither the lights nor the materials are touched again.
        if (next != this._lightsFade)
        {
            this._lightsFade = next;

            if (this.m_glowLights != null)
            {
                // Lights switch off below 0.01, and their intensity is only written while they are
                // on; at fade 0.5 it is 2.5 × 0.5 = 1.25.
                bool enabled = this._lightsFade > 0.01f;
                foreach (Light l in this.m_glowLights)
                {
                    if (l == null) { continue; }
                    l.enabled = enabled;
                    if (enabled) { l.intensity = LIGHT_BASE_INTENSITY * this._lightsFade; }
                }
            }

            if (this.m_glassRenderer != null)
            {
                this.SetGlow(s_orangeGlow * this._lightsFade);
            }
        }
    }

    /// <summary>
    /// Writes the emission colour into every indicator material, enabling the emission keyword only
    /// while some colour channel is above zero.
    /// </summary>
    private void SetGlow(Color emissionColor)
    {
        // Renderer.materials gives this renderer its own material instances, so caching them
        // avoids fetching a fresh array on every fade step.
        if (this._glassMats == null) { this._glassMats = this.m_glassRenderer.materials; }
        foreach (Material m in this._glassMats)
        {
            // The emission keyword is dropped once the fade reaches black. The fade scales alpha
            // too, so only the colour channels are compared.
            if (emissionColor.r > 0f || emissionColor.g > 0f || emissionColor.b > 0f) { m.EnableKeyword("_EMISSION"); }
            else { m.DisableKeyword("_EMISSION"); }
            m.SetColor("_EmissionColor", emissionColor);
            m.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
        }
    }

    /// <summary>
    /// Walks private fields of the host fluid storage component to reach the storage and its
    /// indicator state, then builds the glow lights. Each early return leaves m_fluidIndicator
    /// null, so LateUpdate calls this again. m_storage can already be set when a later step
    /// returns.
    /// </summary>
    private void TryInit()
    {
        try
        {
            Type fluidMbType = GameplayReflection.GetTypeOrWarn(
                "Mafi.Unity.Entities.Static.FluidStorageMb, Mafi.Unity",
                "Gameplay++ MoltenStorage glow");
            if (fluidMbType == null)
            {
                return;
            }

            Component fluidStorageMb = this.GetComponent(fluidMbType);
            if (fluidStorageMb == null)
            {
                return;
            }

            FieldInfo storageField = fluidMbType.GetField("m_storage", BindingFlags.NonPublic | BindingFlags.Instance);
            this.m_storage = storageField?.GetValue(fluidStorageMb) as StorageBase;

            FieldInfo stateField = fluidMbType.GetField("m_fluidIndicatorState", BindingFlags.NonPublic | BindingFlags.Instance);
            object stateWrapper = stateField?.GetValue(fluidStorageMb);
            if (stateWrapper == null)
            {
                return;
            }

            // The component's field holds a wrapper; its public Value field carries the actual
            // indicator state.
            FieldInfo valueField = stateWrapper.GetType().GetField("Value", BindingFlags.Public | BindingFlags.Instance);
            this.m_fluidIndicator = valueField?.GetValue(stateWrapper) as FluidIndicatorState;
            if (this.m_fluidIndicator == null)
            {
                return;
            }

            this.m_targetColorField = typeof(FluidIndicatorState).GetField("m_targetColor", BindingFlags.NonPublic | BindingFlags.Instance);
            FieldInfo rendererField = typeof(FluidIndicatorState).GetField("m_renderer", BindingFlags.NonPublic | BindingFlags.Instance);
            this.m_glassRenderer = rendererField?.GetValue(this.m_fluidIndicator) as MeshRenderer;

            // Lights hang under the indicator mesh when it is known, otherwise under this object.
            Transform parentXfm = this.m_glassRenderer != null ? this.m_glassRenderer.transform : this.transform;

            // Default ring radius and height, used when the indicator mesh or its bounds are not
            // available.
            float   cyclR = 1.5f;
            float   cyclY = 0.3f;

            MeshFilter hullMf = this.m_glassRenderer != null ? this.m_glassRenderer.GetComponent<MeshFilter>() : null;
            if (hullMf != null && hullMf.sharedMesh != null)
            {
                Bounds b = hullMf.sharedMesh.bounds;
                // Ring radius is 85% of the larger horizontal mesh extent and its height is 0.4
                // above the mesh top; extents of 2 and 1.5 give a radius of 1.7.
                cyclR = Mathf.Max(b.extents.x, b.extents.z) * 0.85f;
                cyclY = b.max.y + 0.4f;
            }

            // Four angles 90° apart; with x = sin and z = cos, 0° would point along local +Z.
            float[] angles = new float[] { 66f, 156f, 246f, 336f };
            this.m_glowLights = new Light[angles.Length];
            for (int i = 0; i < angles.Length; i++)
            {
                float rad = angles[i] * Mathf.Deg2Rad;
                GameObject go = new GameObject("MoltenGlow_" + i);
                go.transform.SetParent(parentXfm, false);
                go.transform.localPosition = new Vector3(Mathf.Sin(rad) * cyclR, cyclY, Mathf.Cos(rad) * cyclR);

                Light l = go.AddComponent<Light>();
                l.type = LightType.Point;
                l.color = new Color(1f, 0.36f, 0.08f);
                l.range = 4.5f;
                l.intensity = LIGHT_BASE_INTENSITY;
                l.shadows = LightShadows.None;
                l.renderMode = LightRenderMode.ForcePixel;
                l.bounceIntensity = 0f;
                l.flare = null;

                Component halo = go.GetComponent("Halo");
                // Removes any component named Halo that the new object carries.
                if (halo != null) { UnityEngine.Object.Destroy(halo); }

                // Lights start off; LateUpdate turns them on as the fade rises.
                l.enabled = false;
                this.m_glowLights[i] = l;
            }

            // A storage that already holds something is recoloured at once, without waiting for
            // the next distance-check frame.
            if (this.m_storage != null && this.m_storage.IsNotEmpty)
            {
                this.m_fluidIndicator.SetColor(s_orange);
                this.m_fluidIndicator.SkipTransition();
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// Walks up from t through its parents and reports true when any name contains liquid or fluid,
    /// ignoring case.
    /// </summary>
    private static bool IsFluidIndicator(Transform t)
    {
        while (t != null)
        {
            string n = t.name?.ToLowerInvariant();
            if (!string.IsNullOrEmpty(n) && (n.Contains("liquid") || n.Contains("fluid")))
            {
                return true;
            }
            t = t.parent;
        }
        return false;
    }

    /// <summary>
    /// Halves the RGB of _Color on each body material, keeping alpha, so (0.8, 0.6, 0.4) becomes
    /// (0.4, 0.3, 0.2). It appends a marker to every processed material's name so later passes skip
    /// it. It returns true only when some material was newly marked in this pass.
    /// </summary>
    private bool TintBody()
    {
        bool found = false;
        // Passing true includes inactive children.
        Renderer[] renderers = this.GetComponentsInChildren<Renderer>(true);
        foreach (Renderer r in renderers)
        {
            // Objects with these exact names, and any object under an indicator, keep their
            // colours.
            if (r.gameObject.name == "EntityIcon") { continue; }
            if (r.gameObject.name == "sign") { continue; }
            if (IsFluidIndicator(r.transform)) { continue; }
            Material[] mats = r.materials;
            bool tinted = false;
            for (int i = 0; i < mats.Length; i++)
            {
                if (mats[i] == null) { continue; }
                if (mats[i].name.Contains("_msgreytinted")) { continue; }
                if (mats[i].HasProperty("_Color"))
                {
                    Color c = mats[i].GetColor("_Color");
                    mats[i].SetColor("_Color", new Color(c.r * 0.5f, c.g * 0.5f, c.b * 0.5f, c.a));
                }
                // The marker is added even when the material has no _Color, so such materials are
                // also skipped next time.
                mats[i].name += "_msgreytinted";
                tinted = true;
            }
            if (tinted) { found = true; }
        }
        return found;
    }
}
