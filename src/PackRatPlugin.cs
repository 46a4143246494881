/*
 * Plugin entry point that builds configuration, sorter, ownership handler and quantity preview,
 * and drives them from Unity's frame callbacks. Update gives priority in turn to an open preview,
 * a confirmed preview, a blocking preview and a running ownership pass, and only then polls the
 * sort key, at most once per second. An exception ends the current pass and pauses key polling for
 * five seconds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BepInEx;

namespace PackRat
{
    [BepInPlugin("Packrat", "PackRat", "1.0.8")]
    public sealed class PackRatPlugin : BaseUnityPlugin
    {
        private ModConfig _cfg; private Sorter _sorter; private Ownership _ownership; private DepositPreview _preview; private float _next;
        private void Awake()
        {
            // A failed migration disables the component, so Update and OnGUI never run without
            // configuration.
            if (!MigrateLegacyConfig()) { enabled = false; return; }
            _cfg = new ModConfig(Config, Logger);
            Logger.LogInfo("PackRat configuration: " + Config.ConfigFilePath);
            _sorter = new Sorter(_cfg, Logger); _ownership = new Ownership(_cfg, _sorter, Logger);
            _ownership.Install();
            _preview = new DepositPreview(_cfg, _sorter, Logger); _preview.Install();
            Logger.LogInfo("PackRat 1.0.8 ready (" + (_ownership.Available && _cfg.AutoOwnership.Value ? "automatic ownership test mode" : "local-owner mode") + "). Key: " + _cfg.Key.Value);
            Logger.LogInfo("PackRat editable deposit quantities revision; DepositProtectedItems=" + _cfg.DepositProtectedItems.Value);
        }
        // Copies the legacy configuration file once when no current one exists; the original is kept.
        private bool MigrateLegacyConfig()
        {
            try
            {
                string newPath = Config.ConfigFilePath;
                string dir = Path.GetDirectoryName(newPath);
                string oldPath = Path.Combine(dir, "com.yourname.packrat.cfg");
                if (!File.Exists(newPath) && File.Exists(oldPath))
                {
                    // Copies only when no current file exists and without overwriting, so present
                    // settings are never replaced; Reload then reads the copied values.
                    File.Copy(oldPath, newPath, false);
                    Config.Reload();
                    Logger.LogInfo("PackRat migrated settings to " + newPath + "; original configuration retained as a backup.");
                }
                return true;
            }
            catch (Exception e) { Logger.LogError("PackRat configuration migration failed; sorting disabled. " + e); return false; }
        }
        private void Update()
        {
            var player = Player.m_localPlayer;
            try
            {
                if (_preview != null && _preview.Open) { _preview.Tick(player); return; }
                Dictionary<string, int> confirmedLimits;
                if (_preview != null && _preview.TryTakeConfirmation(player, out confirmedLimits))
                {
                    // A confirmation sets the one-second cooldown too, so the key cannot start
                    // another pass right away.
                    _next = UnityEngine.Time.unscaledTime + 1f;
                    if (player != null && GameApi.CanTakeInput(player)) StartSort(player, confirmedLimits);
                    else Logger.LogInfo("PackRat preview confirmation cancelled: player input unavailable.");
                    return;
                }
                if (_preview != null && _preview.Blocking) return;
                if (_ownership != null && _ownership.Busy) { _ownership.Tick(player); return; }
                if (player == null || UnityEngine.Time.unscaledTime < _next) return;
                if (!GameApi.CanTakeInput(player) || !GameApi.KeyDown(_cfg.Key.Value)) return;
                _next = UnityEngine.Time.unscaledTime + 1f;
                // Holding the preview modifier opens the preview instead of sorting; when the
                // modifier is left Shift, right Shift works as well.
                if (_cfg.EnablePreview.Value && (GameApi.KeyHeld(_cfg.PreviewModifier.Value) ||
                    (_cfg.PreviewModifier.Value == UnityEngine.KeyCode.LeftShift && GameApi.KeyHeld(UnityEngine.KeyCode.RightShift)))) _preview.Show(player, _ownership.Available && _cfg.AutoOwnership.Value);
                else StartSort(player, null);
            }
            catch (Exception e) { _preview?.Close(); _ownership?.Cancel("exception"); _next = UnityEngine.Time.unscaledTime + 5f; Logger.LogError("PackRat stopped this pass: " + e); }
        }
        private void StartSort(Player player, Dictionary<string, int> limits)
        {
            // The ownership pass is used only when its patches installed, the setting is on and no
            // shared-chest add-on is detected; otherwise the sorter runs at once with no approved
            // chest set.
            if (_ownership.Available && _cfg.AutoOwnership.Value && !Sorter.SharedChestModInstalled()) _ownership.Begin(player, limits);
            else _sorter.SortOnce(player, null, limits);
        }
        private void OnGUI()
        {
            try { _preview?.Draw(); }
            catch (Exception e) { _preview?.Close(); Logger.LogError("PackRat preview closed: " + e); }
        }
        private void OnDestroy() { _preview?.Dispose(); _ownership?.Dispose(); }
    }
}
