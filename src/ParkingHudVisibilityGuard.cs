/*
 * Once per frame, after the normal updates, this Unity component decides whether a parking HUD
 * overlay should be hidden and passes that flag to the overlay. It reads game state only through
 * reflection on the objects given to Begin: a public IsPaused property on the speed object and a
 * non-public m_containers dictionary on the UI root. Until Begin runs, the overlay is null and
 * LateUpdate does nothing.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameplayPP;

internal class ParkingHudVisibilityGuard : MonoBehaviour
{
    private ParkingHqHudOverlay _overlay;
    private object _uiRoot;
    private object _gameSpeed;
    private string _hudKey;
    private PropertyInfo _isPaused;
    private MemberInfo _containers;
    private MemberInfo _rootElementMember;
    private FieldInfo _orderField;

    public void Begin(ParkingHqHudOverlay overlay, object uiRoot, object gameSpeed, string hudKey)
    {
        _overlay = overlay;
        _uiRoot = uiRoot;
        _gameSpeed = gameSpeed;
        _hudKey = hudKey;
        if (gameSpeed != null)
            _isPaused = gameSpeed.GetType().GetProperty("IsPaused", BindingFlags.Public | BindingFlags.Instance);
        if (uiRoot != null)
            _containers = uiRoot.GetType().GetField("m_containers", BindingFlags.NonPublic | BindingFlags.Instance);
    }

    private void LateUpdate()
    {
        // Any exception from reflection or the overlay is swallowed, so a failing frame sends no
        // new flag and the last one stays in place.
        try
        {
            if (_overlay == null)
                return;
            // Any one condition is enough to block, and the hidden-element check is skipped when
            // the HUD key is null or empty.
            bool blocked = IsGamePaused() || FullscreenUiOpen() ||
                (!string.IsNullOrEmpty(_hudKey) && TweaksHudBridge.IsElementHidden(_hudKey));
            _overlay.SetMenuBlocked(blocked);
        }
        catch (Exception) { }
    }

    private bool IsGamePaused()
    {
        try
        {
            // A missing property or target, or an exception while reading the value, counts as not
            // paused.
            return _isPaused != null && _gameSpeed != null && (bool)_isPaused.GetValue(_gameSpeed);
        }
        catch { return false; }
    }

    private bool FullscreenUiOpen()
    {
        if (_containers == null || _uiRoot == null)
            return false;
        object raw = GetValue(_containers, _uiRoot);
        if (!(raw is IDictionary containers))
            return false;
        foreach (DictionaryEntry entry in containers)
        {
            object key = entry.Key;
            object container = entry.Value;
            if (key == null || container == null)
                continue;
            // The Order field is read from the first key's type and reused for every later key.
            if (_orderField == null)
                _orderField = key.GetType().GetField("Order");
            if (_orderField == null)
                continue;
            int order = (int)_orderField.GetValue(key);
            // Only containers whose Order is 0 or -2000 are examined; all others are skipped.
            if (order != 0 && order != -2000)
                continue;
            var root = GetRootElement(container);
            if (root == null)
                continue;
            Rect b = root.worldBound;
            // A root that is one pixel or less in either dimension counts as not shown.
            if (b.width <= 1f || b.height <= 1f)
                continue;
            int count = root.childCount;
            for (int i = 0; i < count; i++)
            {
                VisualElement child = root[i];
                if (child.resolvedStyle.display == DisplayStyle.None)
                    continue;
                Rect cb = child.worldBound;
                // A displayed child covering at least 70% of the root's width and 50% of its
                // height counts as full screen, so a 1920x1080 root needs a child of at least
                // 1344x540.
                if (cb.width >= b.width * 0.7f && cb.height >= b.height * 0.5f)
                    return true;
            }
        }
        return false;
    }

    private VisualElement GetRootElement(object container)
    {
        if (_rootElementMember == null)
        {
            Type type = container.GetType();
            // A property takes precedence over a field, and the member found on the first
            // container's type is cached for all containers.
            _rootElementMember = (MemberInfo)type.GetProperty("RootElement",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance) ??
                              (MemberInfo)type.GetField("RootElement",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
            if (_rootElementMember == null)
                return null;
        }
        return GetValue(_rootElementMember, container) as VisualElement;
    }

    /// <summary>
    /// Any member that is neither a property nor a field returns null.
    /// </summary>
    private static object GetValue(MemberInfo m, object target)
    {
        if (m is PropertyInfo p)
            return p.GetValue(target);
        if (m is FieldInfo f)
            return f.GetValue(target);
        return null;
    }
}
