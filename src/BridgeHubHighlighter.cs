/*
 * Draws a yellow highlight on one entity picked by callers through static methods, and tracks live
 * Bridge Port Host placement previews through Harmony patches. ReportCandidate stores an entity id
 * and tick stamp in static fields. The single instance created by Initialize reads them on every
 * SyncUpdate and swaps the renderer highlight when the wanted id changes. ApplyPatches hooks the
 * preview class's Initialize and DestroyAndReturnToPool so s_activePreviews holds the live hub
 * previews; while any is alive the candidate does not expire. Initialize must succeed with
 * non-null dependencies before anything is drawn.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi;
using Mafi.Core;
using Mafi.Core.Entities;
using Mafi.Core.Entities.Static;
using Mafi.Core.Entities.Static.Layout;
using Mafi.Core.Factory;
using Mafi.Core.GameLoop;
using Mafi.Unity;
using Mafi.Unity.Entities;
using HarmonyLib;
using UnityEngine;

namespace GameplayPP
{
    /// <summary>
    /// Yellow-highlights the reported candidate entity.
    ///
    /// While a Bridge Port Host preview is alive the candidate stays highlighted;
    /// otherwise a candidate that was not refreshed recently is dropped.
    /// </summary>
    public class BridgeHubHighlighter
    {
        /// <summary>
        /// Milliseconds, compared against Environment.TickCount differences in OnSyncUpdate.
        /// </summary>
        private const int CANDIDATE_EXPIRY_MS = 250;

        /// <summary>
        /// The only instance subscribed to SyncUpdate; each Initialize call replaces it.
        /// </summary>
        private static BridgeHubHighlighter s_instance;
        private static int s_candidateId;
        /// <summary>
        /// Environment.TickCount at the last report; the counter wraps, so only differences from it
        /// are used.
        /// </summary>
        private static int s_candidateStampMs;

        private readonly EntitiesRenderingManager m_renderer;
        private readonly IEntitiesManager m_entitiesManager;
        private readonly IGameLoopEvents m_gameLoopEvents;

        private int m_highlightedId;
        private ulong m_highlightHandle;
        private bool m_hasHighlight;

        /// <summary>
        /// Records the entity being hovered as a highlight candidate. Does not filter
        /// by whether it is actually relevant -- OnSyncUpdate applies the gate every
        /// frame before drawing a highlight.
        /// </summary>
        public static void ReportCandidate(int entityId)
        {
            s_candidateId = entityId;
            s_candidateStampMs = Environment.TickCount;
        }

        public static void ClearCandidate()
        {
            // The stamp is left untouched; id 0 makes the next OnSyncUpdate remove any current
            // highlight.
            s_candidateId = 0;
        }

        public static void ApplyPatches(Harmony harmony)
        {
            // Hook preview-instance creation/destruction to track live hub previews.
            try
            {
                // Resolved by name from the assembly holding EntityMb. If it is not found, nothing
                // is patched, IsPlacingHub stays false and every candidate expires after the
                // window.
                Type previewType = typeof(EntityMb).Assembly.GetType(
                    "Mafi.Unity.InputControl.Factory.LayoutEntityPreview");
                if (previewType != null)
                {
                    // Cached for IsPlacingHub's lazy cleanup, which is skipped when this is null.
                    s_isDestroyedProp = previewType.GetProperty("IsDestroyed",
                        BindingFlags.Instance | BindingFlags.Public);

                    var init = AccessTools.Method(previewType, "Initialize");
                    if (init != null)
                        harmony.Patch(init, postfix: new HarmonyMethod(
                            typeof(BridgeHubHighlighter), "PreviewInitializePostfix"));

                    var destroy = AccessTools.Method(previewType, "DestroyAndReturnToPool");
                    if (destroy != null)
                        harmony.Patch(destroy, prefix: new HarmonyMethod(
                            typeof(BridgeHubHighlighter), "PreviewDestroyPrefix"));
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Live bridge hub previews: added when a preview is initialized with the
        /// hub proto, removed when it is re-initialized with another proto or destroyed.
        /// </summary>
        private static readonly HashSet<object> s_activePreviews = new HashSet<object>();
        private static readonly object s_previewLock = new object();
        private static PropertyInfo s_isDestroyedProp;

        /// <summary>
        /// Harmony passes the preview as __instance and the first Initialize argument as __0.
        /// Previews are pooled and re-initialized, so one set up with any other proto is removed
        /// instead of simply ignored.
        /// </summary>
        public static void PreviewInitializePostfix(object __instance, object __0)
        {
            try
            {
                bool bridge = false;
                ILayoutEntityProto lproto = __0 as ILayoutEntityProto;
                if (lproto != null && lproto.Id.Value == BridgePortHostData.BridgePortHostId.Value)
                    bridge = true;

                lock (s_previewLock)
                {
                    if (bridge) s_activePreviews.Add(__instance);
                    else s_activePreviews.Remove(__instance);
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Runs before the preview goes back to the pool, so the pooled object stops counting as a
        /// hub preview before it can be reused.
        /// </summary>
        public static void PreviewDestroyPrefix(object __instance)
        {
            try
            {
                bool allGone;
                lock (s_previewLock)
                {
                    s_activePreviews.Remove(__instance);
                    allGone = s_activePreviews.Count == 0;
                }
                // With no hub preview left, drop any candidate.
                if (allGone) s_candidateId = 0;
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Takes the same lock as the two patch hooks that change the set.
        /// </summary>
        private static bool IsPlacingHub()
        {
            lock (s_previewLock)
            {
                if (s_activePreviews.Count == 0) return false;

                // Lazy cleanup: drop any preview that reports IsDestroyed.
                if (s_isDestroyedProp != null)
                {
                    List<object> drop = null;
                    foreach (object p in s_activePreviews)
                    {
                        // A failed read counts as dead, so a preview that can no longer be queried
                        // cannot keep hub placement active indefinitely.
                        bool dead;
                        try { dead = (bool)s_isDestroyedProp.GetValue(p); }
                        catch (Exception) { dead = true; }   // stale wrapper
                        // Removals are collected first because the HashSet cannot be changed while
                        // it is being enumerated.
                        if (dead) (drop ?? (drop = new List<object>())).Add(p);
                    }
                    if (drop != null)
                        for (int i = 0; i < drop.Count; i++) s_activePreviews.Remove(drop[i]);
                }
                return s_activePreviews.Count > 0;
            }
        }

        public static void Initialize(
            EntitiesRenderingManager renderer,
            IEntitiesManager entitiesManager,
            IGameLoopEvents gameLoopEvents)
        {
            try
            {
                // Detach drops the old highlight and its SyncUpdate subscription, so two instances
                // never draw at once.
                if (s_instance != null) s_instance.Detach();
                s_instance = null;
                s_candidateId = 0;
                // With any dependency missing no instance exists, and nothing is highlighted until
                // a later Initialize succeeds.
                if (renderer == null || entitiesManager == null || gameLoopEvents == null) return;
                s_instance = new BridgeHubHighlighter(renderer, entitiesManager, gameLoopEvents);
            }
            catch (Exception) { }
        }

        private BridgeHubHighlighter(
            EntitiesRenderingManager renderer,
            IEntitiesManager entitiesManager,
            IGameLoopEvents gameLoopEvents)
        {
            m_renderer = renderer;
            m_entitiesManager = entitiesManager;
            m_gameLoopEvents = gameLoopEvents;
            // Detach unsubscribes with a delegate built from the same instance and method.
            m_gameLoopEvents.SyncUpdate.AddNonSaveable<BridgeHubHighlighter>(
                this, new Action<GameTime>(this.OnSyncUpdate));
        }

        private void Detach()
        {
            try { ClearHighlight(); } catch (Exception) { }
            try
            {
                m_gameLoopEvents.SyncUpdate.RemoveNonSaveable<BridgeHubHighlighter>(
                    this, new Action<GameTime>(this.OnSyncUpdate));
            }
            catch (Exception) { }
        }

        private void OnSyncUpdate(GameTime time)
        {
            try
            {
                int id = s_candidateId;

                // Outside hub placement, a candidate not refreshed within the
                // expiry window is dropped.
                if (id != 0
                    && !IsPlacingHub()
                    && (unchecked(Environment.TickCount - s_candidateStampMs) > CANDIDATE_EXPIRY_MS
                        || unchecked(Environment.TickCount - s_candidateStampMs) < 0))
                {
                    id = 0;
                }

                // When the wanted id is unchanged the current highlight is kept, so AddHighlight
                // runs once per new target rather than every frame.
                if (id == m_highlightedId) return;

                ClearHighlight();

                if (id == 0) return;

                IStaticEntity target;
                // If the id no longer resolves, m_highlightedId stays 0 after ClearHighlight, so
                // the lookup is retried on the next update.
                if (!m_entitiesManager.TryGetEntity<IStaticEntity>(new EntityId(id), out target))
                    return;
                if (target == null || target.IsDestroyed) return;

                // The returned handle is the only means of removing this highlight later, so it is
                // stored together with its id.
                m_highlightHandle = m_renderer.AddHighlight(target, ColorRgba.Yellow);
                m_highlightedId = id;
                m_hasHighlight = true;
            }
            catch (Exception)
            {
                // Never escalate; never leave a stale highlight.
                m_hasHighlight = false;
                m_highlightedId = 0;
            }
        }

        private void ClearHighlight()
        {
            // Nothing to remove; the id is still reset so OnSyncUpdate's equality check sees no
            // highlight.
            if (!m_hasHighlight)
            {
                m_highlightedId = 0;
                return;
            }
            // Errors from removal are ignored so the fields below are reset in every case.
            try { m_renderer.RemoveHighlight(m_highlightHandle); }
            catch (Exception) { }
            m_hasHighlight = false;
            m_highlightHandle = 0ul;
            m_highlightedId = 0;
        }
    }
}
