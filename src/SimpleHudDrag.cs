/*
 * Lets a player move a UI element by holding the configured modifier and left-dragging, and
 * remembers each element's position by key in a shared text file. A press with the modifier
 * captures the pointer and snapshots the element's resolved left and top. Moves past a 5-pixel
 * threshold start the drag, dim the element and clamp it near the panel. Pointer up or loss of
 * capture restores opacity and saves. The constructor loads any saved position, and Disable
 * detaches the handlers.
 */
using System;
using System.Globalization;
using System.IO;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace GameplayPP
{
    /// <summary>
    /// Minimal HUD drag via manipulator. Ctrl+drag to reposition.
    /// Uses PointerManipulator for proper capture protocol.
    /// </summary>
    internal class SimpleHudDrag : PointerManipulator
    {
        private bool _isDragging;
        private int _activePointerId;
        private Vector2 _startPointerPos;
        private Vector2 _lastPointerPos;
        private float _currentLeft;
        private float _currentTop;
        private bool _enabled = true;
        private const float DRAG_THRESHOLD = 5f;
        private readonly string _key;
        private readonly string _saveFile;

        public SimpleHudDrag(VisualElement el, string key, float defaultLeft, float defaultTop)
        {
            // Assigning target through the Manipulator base class registers the pointer callbacks.
            // It must also come before LoadPosition, which writes to target.style.
            target = el;
            _key = key;
            _saveFile = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "Captain of Industry", "Bradelin++ Saved settings", "Gameplay++ Saved settings", "hud_positions.txt");
            _currentLeft = defaultLeft;
            _currentTop = defaultTop;
            // Runs after the defaults are stored, so a saved entry overrides them, while a missing
            // or unreadable entry leaves them in place.
            LoadPosition();
        }

        protected override void RegisterCallbacksOnTarget()
        {
            target.RegisterCallback<PointerDownEvent>(OnPointerDown);
            target.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp);
            target.RegisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
        }

        protected override void UnregisterCallbacksFromTarget()
        {
            target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            target.UnregisterCallback<PointerMoveEvent>(OnPointerMove);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            target.UnregisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
        }

        public void Disable()
        {
            // The guard makes repeated calls harmless, and nothing in this class sets _enabled
            // back to true.
            if (!_enabled) return;
            _enabled = false;
            CancelDrag();
            UnregisterCallbacksFromTarget();
        }

        private void CancelDrag()
        {
            if (_isDragging)
            {
                // Capture may already be gone, so a failed release is ignored and opacity is still
                // restored.
                try
                {
                    PointerCaptureHelper.ReleasePointer(target, _activePointerId);
                }
                catch { }
                target.style.opacity = 1f;
            }
            _isDragging = false;
        }

        private void OnPointerDown(PointerDownEvent evt)
        {
            if (!_enabled) return;
            if (evt.button != 0) return;

            KeybindReader.Refresh();
            // Without the modifier held, the press is not captured or stopped and passes on
            // untouched.
            if (!KeybindReader.HeldCombo("Gameplay_HudDragModifier", "LeftControl")) return;

            _isDragging = false;
            _activePointerId = evt.pointerId;
            _startPointerPos = evt.position;
            _lastPointerPos = evt.position;
            _currentLeft = target.resolvedStyle.left;
            _currentTop = target.resolvedStyle.top;
            // Capture happens on the press, but nothing moves until the threshold is passed. A
            // short modifier click therefore captures, releases and saves nothing.
            PointerCaptureHelper.CapturePointer(target, evt.pointerId);
            evt.StopPropagation();
        }

        private void OnPointerMove(PointerMoveEvent evt)
        {
            if (!PointerCaptureHelper.HasPointerCapture(target, evt.pointerId) ||
                evt.pointerId != _activePointerId) return;

            // Delta is measured from the last applied pointer position, which stays at the press
            // point until the threshold is crossed. Example: after a press at (100,100), a move to
            // (103,100) is ignored because 3 < 5. A later move to (106,100) gives a delta of 6, so
            // the element catches up the whole distance at once.
            Vector2 delta = (Vector2)evt.position - _lastPointerPos;

            if (!_isDragging)
            {
                if (((Vector2)evt.position - _startPointerPos).magnitude < DRAG_THRESHOLD) return;
                _isDragging = true;
                target.style.opacity = 0.85f;
            }

            float screenW, screenH;
            if (target.panel?.visualTree != null)
            {
                var wb = target.panel.visualTree.worldBound;
                screenW = wb.width;
                screenH = wb.height;
            }
            else
            {
                screenW = Screen.width;
                screenH = Screen.height;
            }
            Rect tb = target.worldBound;
            // The element may overhang each panel edge by 10 pixels. With a 1920-wide panel and a
            // 300-wide element, left stays between -10 and 1630. Because the clamped value is
            // kept, dragging back inward moves the element immediately.
            float newLeft = Mathf.Clamp(_currentLeft + delta.x, -10f, screenW - tb.width + 10f);
            float newTop = Mathf.Clamp(_currentTop + delta.y, -10f, screenH - tb.height + 10f);
            _currentLeft = newLeft;
            _currentTop = newTop;
            _lastPointerPos = evt.position;
            target.style.left = newLeft;
            target.style.top = newTop;
        }

        private void OnPointerUp(PointerUpEvent evt)
        {
            if (!PointerCaptureHelper.HasPointerCapture(target, evt.pointerId) ||
                evt.pointerId != _activePointerId) return;

            PointerCaptureHelper.ReleasePointer(target, evt.pointerId);
            target.style.opacity = 1f;
            // Only a real drag is saved, so a press that never crossed the threshold leaves the
            // file alone.
            if (_isDragging) SavePosition();
            _isDragging = false;
            evt.StopPropagation();
        }

        private void OnPointerCaptureOut(PointerCaptureOutEvent evt)
        {
            // If capture is lost mid-drag, the position reached so far is kept and saved.
            if (_isDragging)
            {
                target.style.opacity = 1f;
                SavePosition();
            }
            _isDragging = false;
        }

        /// <summary>
        /// Reads lines of the form key=left,top with invariant-culture floats. The first line for
        /// this key whose two numbers parse wins, and malformed lines are skipped.
        /// </summary>
        private void LoadPosition()
        {
            try
            {
                if (!File.Exists(_saveFile)) return;
                string[] lines = File.ReadAllLines(_saveFile);
                for (int i = 0; i < lines.Length; i++)
                {
                    string[] parts = lines[i].Split('=');
                    if (parts.Length != 2) continue;
                    if (parts[0].Trim() != _key) continue;

                    string[] xy = parts[1].Trim().Split(',');
                    if (xy.Length != 2) continue;
                    float x, y;
                    if (float.TryParse(xy[0], System.Globalization.NumberStyles.Float,
                        CultureInfo.InvariantCulture, out x) &&
                        float.TryParse(xy[1], System.Globalization.NumberStyles.Float,
                        CultureInfo.InvariantCulture, out y))
                    {
                        _currentLeft = x;
                        _currentTop = y;
                        target.style.left = x;
                        target.style.top = y;
                        break;
                    }
                }
            }
            catch (Exception) { }
        }

        private void SavePosition()
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(_saveFile));
                List<string> lines = new List<string>();
                bool found = false;
                CultureInfo inv = CultureInfo.InvariantCulture;
                // Invariant culture keeps the decimal point a period, so LoadPosition can parse
                // the line, for example key=120.5,40.
                string newLine = _key + "=" + _currentLeft.ToString(inv) + "," + _currentTop.ToString(inv);

                if (File.Exists(_saveFile))
                {
                    string[] existing = File.ReadAllLines(_saveFile);
                    for (int i = 0; i < existing.Length; i++)
                    {
                        string[] parts = existing[i].Split('=');
                        // Every line whose text before the first '=' matches the key is replaced.
                        // Other keys' lines are copied through unchanged and in order.
                        if (parts.Length >= 1 && parts[0].Trim() == _key)
                        {
                            lines.Add(newLine);
                            found = true;
                        }
                        else
                        {
                            lines.Add(existing[i]);
                        }
                    }
                }

                // A key not yet in the file is appended at the end, then the whole file is
                // rewritten.
                if (!found) lines.Add(newLine);
                File.WriteAllLines(_saveFile, lines.ToArray());
            }
            catch (Exception) { }
        }
    }
}
