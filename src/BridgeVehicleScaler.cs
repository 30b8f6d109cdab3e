/*
 * Shrinks the object this component sits on while it stands on a bridge and restores it
 * afterwards, writing a uniform localScale. LateUpdate reads a scaling mode by reflection from a
 * loaded "Tweaks++" assembly (0 off, 2 gradual, anything else instant). Every tenth of a second it
 * raycasts below the object and debounces leaving the bridge over five checks. Instances given a
 * non-negative id with the flag set through SetEntityId are kept in the shared EntitiesOnBridge
 * set while on a bridge. Static helpers read truss, cable and center-driving toggles from a
 * settings text file cached for two seconds, and copy them into the reflected fields.
 */
using System;
using System.IO;
using System.Reflection;
using System.Collections.Generic;
using UnityEngine;

namespace GameplayPP
{
    public class BridgeVehicleScaler : MonoBehaviour
    {
        private float _baseScale = 1f;
        /// <summary>
        /// Starts at 0 until SetBaseScale runs, so in mode 2 an instance that never had it called
        /// grows from zero.
        /// </summary>
        private float _currentScale;
        private bool _onBridge;
        private const float BRIDGE_SCALE = 0.7f;
        private const float BRIDGE_HEIGHT_THRESHOLD = 1.5f;
        private float _nextCheckTime;
        private const float GRADUAL_SPEED = 50f;
        /// <summary>
        /// Consecutive checks with no bridge hit; at one check per 0.1 s, five misses mean about
        /// half a second off the bridge before _onBridge clears.
        /// </summary>
        private int _offBridgeCount;
        private const int OFF_BRIDGE_DEBOUNCE = 5;
        private int _entityId = -1;
        private bool _isTerex;
        /// <summary>
        /// Shared by every instance; holds the ids of tracked instances currently counted as on a
        /// bridge, updated on transitions, in mode 0 and in OnDestroy.
        /// </summary>
        public static readonly HashSet<int> EntitiesOnBridge = new HashSet<int>();

        private static FieldInfo s_bridgeModeField;
        private static FieldInfo s_trussField;
        private static FieldInfo s_cableField;
        /// <summary>
        /// Set before searching so a missing assembly, type or field is looked for only once; the
        /// three fields then stay null.
        /// </summary>
        private static bool s_fieldLookedUp;

        private static string[] s_togglesCache;
        /// <summary>
        /// Expiry in Environment.TickCount milliseconds, compared by subtraction so the check still
        /// works when the tick counter wraps.
        /// </summary>
        private static int s_togglesCacheExpires;
        private static bool s_togglesCacheInit;

        /// <summary>
        /// Setting the current scale too avoids a gradual transition from the old value.
        /// </summary>
        public void SetBaseScale(float scale)
        {
            _baseScale = scale;
            _currentScale = scale;
        }

        public void SetEntityId(int id, bool isTerex) { _entityId = id; _isTerex = isTerex; }

        public float GetCurrentScale() { return _currentScale; }
        public bool IsOnBridge() { return _onBridge; }

        /// <summary>
        /// Only the field lookup is cached; the value is read on every call, and 1 is returned when
        /// the field is absent or the read throws.
        /// </summary>
        public static int GetBridgeMode()
        {
            if (!s_fieldLookedUp)
            {
                s_fieldLookedUp = true;
                try
                {
                    Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
                    for (int i = 0; i < assemblies.Length; i++)
                    {
                        Assembly asm = assemblies[i];
                        if (asm.GetName().Name == "Tweaks++")
                        {
                            Type managerType = asm.GetType("TweaksPP.TweaksPPManager");
                            if (managerType == null) break;
                            s_bridgeModeField = managerType.GetField("BridgeScaleMode", BindingFlags.Public | BindingFlags.Static);
                            s_trussField = managerType.GetField("BridgeTrussEnabled", BindingFlags.Public | BindingFlags.Static);
                            s_cableField = managerType.GetField("BridgeCableEnabled", BindingFlags.Public | BindingFlags.Static);
                            break;
                        }
                    }
                } catch (Exception) { }
            }
            if (s_bridgeModeField != null)
            {
                try
                {
                    return (int)s_bridgeModeField.GetValue(null);
                }
                catch (Exception) { }
            }
            return 1;
        }

        /// <summary>
        /// The file value wins: when the reflected field differs, it is overwritten with the file
        /// value. The default is true when the file or line is missing.
        /// </summary>
        public static bool IsTrussEnabled()
        {
            GetBridgeMode(); // ensure reflected fields are looked up
            bool fromFile = GetToggleFromFile(24, true);
            if (s_trussField != null)
            {
                try
                {
                    bool val = (bool)s_trussField.GetValue(null);
                    if (val != fromFile) s_trussField.SetValue(null, fromFile);
                }
                catch (Exception) { }
            }
            return fromFile;
        }

        public static bool IsCableEnabled()
        {
            GetBridgeMode(); // ensure reflected fields are looked up
            bool fromFile = GetToggleFromFile(25, true);
            if (s_cableField != null)
            {
                try
                {
                    bool val = (bool)s_cableField.GetValue(null);
                    if (val != fromFile) s_cableField.SetValue(null, fromFile);
                }
                catch (Exception) { }
            }
            return fromFile;
        }

        /// <summary>
        /// Has no reflected field to sync and defaults to false.
        /// </summary>
        public static bool IsCenterDrivingEnabled()
        {
            return GetToggleFromFile(28, false);
        }

        /// <summary>
        /// lineIndex is zero-based, so index 24 needs at least 25 lines, and that line must parse
        /// with bool.TryParse. Any exception returns defaultValue.
        /// </summary>
        private static bool GetToggleFromFile(int lineIndex, bool defaultValue)
        {
            try
            {
                int now = Environment.TickCount;
                // A load at tick 10000 sets the expiry to 12000; a call at 11999 gives -1 and
                // reuses the cache, while one at 12000 reloads. A missing file caches null for two
                // seconds as well.
                if (!s_togglesCacheInit || now - s_togglesCacheExpires >= 0)
                {
                    s_togglesCacheInit = true;
                    s_togglesCacheExpires = now + 2000;
                    string path = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "Captain of Industry", "Bradelin++ Saved settings", "Tweaks++ Saved settings", "toggles.txt");
                    s_togglesCache = File.Exists(path) ? File.ReadAllLines(path) : null;
                }
                string[] arr = s_togglesCache;
                if (arr != null && arr.Length > lineIndex && bool.TryParse(arr[lineIndex], out bool result))
                    return result;
            }
            catch (Exception) { }
            return defaultValue;
        }

        void LateUpdate()
        {
            int bridgeMode = GetBridgeMode();

            if (bridgeMode == 0)
            {
                // Disabled: instantly reset to base scale and remove from registry
                if (_currentScale != _baseScale)
                {
                    _currentScale = _baseScale;
                    transform.localScale = new Vector3(_currentScale, _currentScale, _currentScale);
                }
                // Removing the id here keeps the set from listing entities while scaling is off.
                if (_onBridge && _entityId >= 0 && _isTerex)
                {
                    _onBridge = false;
                    EntitiesOnBridge.Remove(_entityId);
                }
                return;
            }

            float now = Time.unscaledTime;
            if (now < _nextCheckTime) return;
            // Gradual scaling advances by the time since the last check: the interval plus how
            // late this check runs, a gap (the first check, or after mode 0) counting as one more.
            float elapsed = 0.1f + Mathf.Min(now - _nextCheckTime, 0.1f);
            // Scheduling is based on now: a check due at 5.00 that runs at 5.03 gets elapsed 0.13,
            // and the next check is due at 5.13.
            _nextCheckTime = now + 0.1f;

            Vector3 pos = transform.position;
            bool onBridge = false;

            // --- Raycast down to find bridge ground ---
            Vector3 origin = new Vector3(pos.x, pos.y + 1f, pos.z);
            RaycastHit hit;
            // The ray starts 1 unit above the pivot and reaches 5 units, so it finds ground up to
            // 4 units below. A hit counts when the collider's root object name contains "Bridge"
            // or "bridge".
            if (Physics.Raycast(origin, Vector3.down, out hit, 5f))
            {
                Transform t = hit.collider.transform.root;
                onBridge = t.name.Contains("Bridge") || t.name.Contains("bridge");
            }

            // --- Debounce and update registry ---
            if (onBridge)
            {
                // Clearing the misses means brief gaps between hits never add up to a departure.
                _offBridgeCount = 0;
                if (!_onBridge)
                {
                    _onBridge = true;
                    if (_entityId >= 0 && _isTerex)
                        EntitiesOnBridge.Add(_entityId);
                }
            }
            else if (_onBridge)
            {
                _offBridgeCount++;
                if (_offBridgeCount >= OFF_BRIDGE_DEBOUNCE)
                {
                    _onBridge = false;
                    _offBridgeCount = 0;
                    if (_entityId >= 0 && _isTerex)
                        EntitiesOnBridge.Remove(_entityId);
                }
            }

            // --- Target scale ---
            float targetScale = _onBridge ? _baseScale * BRIDGE_SCALE : _baseScale;

            // The step is 50 × elapsed × 0.01, which is 0.05 per 0.1 s check, so going from 1 to
            // 0.7 takes six checks.
            if (bridgeMode == 2)
            {
                // Gradual: move toward target
                _currentScale = Mathf.MoveTowards(_currentScale, targetScale, GRADUAL_SPEED * elapsed * 0.01f);
            }
            else
            {
                // Instant: jump directly
                _currentScale = targetScale;
            }

            transform.localScale = new Vector3(_currentScale, _currentScale, _currentScale);
        }

        /// <summary>
        /// HashSet.Remove ignores ids that are absent, so this is harmless when the entity was
        /// never on a bridge.
        /// </summary>
        void OnDestroy()
        {
            if (_entityId >= 0 && _isTerex)
                EntitiesOnBridge.Remove(_entityId);
        }
    }
}
