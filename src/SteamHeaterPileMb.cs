/*
 * SteamHeaterData's machine postfix adds this component and calls Initialize straight away;
 * nothing runs in LateUpdate until Initialize has finished successfully. Initialize finds the Pile
 * child, freezes its Animator and binds a shared loose-product material. LateUpdate then checks
 * the machine's buffers every quarter second of unscaled time and turns the fill ratio into a
 * frozen animation frame, hiding the pile when no loose-product buffer holds anything.
 */
using Mafi;
using Mafi.Core.Factory.Machines;
using Mafi.Core.Factory.Recipes;
using Mafi.Core.Prototypes;
using Mafi.Core.Products;
using Mafi.Unity.Terrain;
using System;
using System.Reflection;
using UnityEngine;
using HarmonyLib;
using Mafi.Core.Entities.Dynamic;
using Mafi.Core.Entities.Static;
using Mafi.Collections;

namespace GameplayPP {
    /// <summary>
    /// Drives the "Pile" child GameObject of a Steam Heater model: shows the fullest
    /// loose-product input buffer, textured with that product, and plays the
    /// "Main" animation at the buffer's fill percentage.
    /// Only loose-product inputs are considered, so water, steam and exhaust
    /// leave the pile alone.
    /// </summary>
    public class SteamHeaterPileMb : MonoBehaviour {
        const string PILE_GO_NAME = "Pile";
        static readonly int ANIM_MAIN = Animator.StringToHash("Main");

        // tryGetInputBuffer is non-public; the method is cached once per process.
        static MethodInfo s_tryGetInputBufferMethod;

        Machine m_entity;
        Animator m_animator;
        GameObject m_pileGo;
        LooseProductTextureSetter m_textureSetter;

        /// <summary>
        /// Compared by reference to detect a change of fuel product, so the texture is rebound only
        /// when the product actually differs.
        /// </summary>
        Mafi.Core.Products.ProductProto m_lastBoundProduct;
        /// <summary>
        /// The fill ratio currently shown; a new ratio within 0.001 of it is ignored.
        /// </summary>
        float m_renderedPct;
        /// <summary>
        /// Set only at the very end of a successful Initialize, so every early exit leaves
        /// LateUpdate idle.
        /// </summary>
        bool m_initialized;
        bool m_pileActive;

        public void Initialize(Machine entity, LooseProductMaterialManager mgr) {
            // Any failure disables the component instead of throwing.
            try {
                if (entity == null || mgr == null) { enabled = false; return; }
                m_entity = entity;

                // The cache is static and shared by all instances; if a lookup fails, the field
                // stays null and the next instance tries again.
                if (s_tryGetInputBufferMethod == null) {
                    s_tryGetInputBufferMethod = typeof(Mafi.Core.Factory.Machines.Machine).GetMethod(
                        "tryGetInputBuffer",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                }
                if (s_tryGetInputBufferMethod == null) { enabled = false; return; }

                m_pileGo = FindChildByName(gameObject, PILE_GO_NAME);
                if (m_pileGo == null) { enabled = false; return; }

                Animator anim = m_pileGo.GetComponent<Animator>();
                Renderer rend = m_pileGo.GetComponent<Renderer>();
                if (anim == null || rend == null) { enabled = false; return; }

                // Pile starts disabled; it is enabled once a loose product
                // buffer has content.
                anim.Play(ANIM_MAIN);
                // A speed of zero freezes the animation, so the pile's shape depends only on the
                // normalized time passed to Play.
                anim.speed = 0f;

                m_animator = anim;
                m_textureSetter = mgr.SetupSharedMaterialFor(rend);

                m_pileGo.SetActive(false);
                m_pileActive = false;

                // The starting state is applied right away instead of waiting for the first poll;
                // for example, a buffer holding 30 of 60 shows the pile at frame 0.5 immediately.
                Machine.MachineInputBuffer startBuf = PickActiveBuffer();
                if (startBuf != null) {
                    if (startBuf.Product is Mafi.Core.Products.LooseProductProto loose) {
                        m_textureSetter.SetTexture(loose.LooseSlimId);
                        m_lastBoundProduct = loose;

                        float sp = ComputePct(startBuf);
                        if (sp > 0f && m_pileGo != null) {
                            m_pileGo.SetActive(true);
                            m_pileActive = true;
                            m_animator.Play(ANIM_MAIN, 0, sp);
                            m_renderedPct = sp;
                        }
                    }
                }

                m_initialized = true;
            } catch (Exception) {
                enabled = false;
            }
        }

        /// <summary>
        /// Queries every loose-product input of every recipe through the non-public
        /// tryGetInputBuffer, whose out value comes back in args[1]. Only a strictly larger
        /// quantity replaces the current best, so ties keep the first buffer found. Empty buffers
        /// are never chosen, so the result is null when all loose buffers are empty.
        /// </summary>
        Machine.MachineInputBuffer PickActiveBuffer() {
            if (m_entity == null || s_tryGetInputBufferMethod == null) return null;

            Machine.MachineInputBuffer best = null;
            int bestCount = 0;

            if (m_entity.Prototype == null) return null;
            foreach (RecipeProto recipe in m_entity.Prototype.Recipes) {
                if (recipe == null) continue;
                foreach (RecipeInput input in recipe.AllInputs) {
                    if (input.Product == null) continue;
                    if (!(input.Product is Mafi.Core.Products.LooseProductProto)) continue;
                    object[] args = new object[] { input.Product, null };
                    bool ok;
                    // An exception from a single lookup skips only that input.
                    try { ok = (bool)s_tryGetInputBufferMethod.Invoke(m_entity, args); }
                    catch { continue; }
                    if (!ok || args[1] == null) continue;
                    Machine.MachineInputBuffer buf = args[1] as Machine.MachineInputBuffer;
                    if (buf == null) continue;
                    int q = buf.Quantity.Value;
                    if (q > bestCount) { bestCount = q; best = buf; }
                }
            }

            return best;
        }

        /// <summary>
        /// For example, 15 of 60 gives 0.25; a non-positive capacity gives 0 instead of dividing.
        /// </summary>
        static float ComputePct(Machine.MachineInputBuffer buffer) {
            if (buffer == null || buffer.Capacity.Value <= 0) return 0f;
            return Mathf.Clamp01((float)buffer.Quantity.Value / (float)buffer.Capacity.Value);
        }

        void LateUpdate() {
            if (!m_initialized || m_animator == null || m_pileGo == null) return;
            // Poll the buffers every 250ms instead of every frame.
            float now = Time.unscaledTime;
            if (now < m_nextPoll) return;
            // m_nextPoll starts at 0, so the first frame after initialization polls immediately.
            m_nextPoll = now + 0.25f;

            try {
                var buffer = PickActiveBuffer();
                float pct = buffer != null ? ComputePct(buffer) : 0f;

                // Refresh texture binding only when product changes — the
                // buffer Product reference is the cheap dirty signal.
                if (buffer != null && buffer.Product is Mafi.Core.Products.LooseProductProto looseProd
                    && !ReferenceEquals(looseProd, m_lastBoundProduct)) {
                    m_textureSetter.SetTexture(looseProd.LooseSlimId);
                    m_lastBoundProduct = looseProd;
                }

                // The texture check runs before this early return, so a change of product is
                // picked up even when the fill ratio stays the same.
                if (Mathf.Abs(pct - m_renderedPct) < 0.001f) return;
                m_renderedPct = pct;

                // At zero, the animation is reset to frame 0 before the pile is hidden; a pile
                // that is already hidden is left alone.
                if (pct > 0f) {
                    if (!m_pileActive) { m_pileGo.SetActive(true); m_pileActive = true; }
                    m_animator.Play(ANIM_MAIN, 0, pct);
                } else if (m_pileActive) {
                    m_animator.Play(ANIM_MAIN, 0, 0f);
                    m_pileGo.SetActive(false);
                    m_pileActive = false;
                }
            } catch (Exception) {
                // An exception during a poll disables the component, leaving the pile as it was
                // last shown.
                enabled = false;
            }
        }

        // Finds a descendant by name: the direct child first, then a recursive
        // depth-first search.
        static GameObject FindChildByName(GameObject root, string name) {
            if (root == null) return null;
            Transform rt = root.transform;
            // Check direct children first.
            Transform direct = rt.Find(name);
            if (direct != null) return direct.gameObject;
            // The search is depth-first and returns the first match, so if several nodes are named
            // Pile, the one under the earliest child wins.
            foreach (Transform child in rt) {
                if (child == null) continue;
                if (child.name == name) return child.gameObject;
                GameObject found = FindChildByName(child.gameObject, name);
                if (found != null) return found;
            }
            return null;
        }

        /// <summary>
        /// Next unscaled time at which LateUpdate may poll the buffers.
        /// </summary>
        float m_nextPoll;
    }
}
