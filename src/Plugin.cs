/*
 * Registers the plugin with BepInEx and requires the toolkit plugin at or above the stated
 * version. Load wires the mod's parts together: settings, web page, load hooks, live re-apply, tab
 * handling and a Ticker component. Overflow results after a load and after a settings change both
 * go through Report, which logs counts and may show one in-game toast. Write sends each message to
 * the log as an error or an info line, depending on HookFailure.Is.
 */
using BepInEx;
using BepInEx.Unity.IL2CPP;
using ExiledToolkit;
using ExiledToolkit.Web;
using HarmonyLib;
using PackRat.Adapters;
using PackRat.Core;

namespace PackRat
{
    /// <summary>
    /// BepInEx 的入口。
    /// </summary>
    [BepInPlugin(Guid, "Pack Rat", Version)]
    [BepInDependency(ToolkitGuid, ToolkitVersion)]
    public sealed class Plugin : BasePlugin
    {
        const string Guid = "com.dev.survivallog.packrat";
        const string Version = "0.5.0";
        const string ToolkitGuid = "com.dev.survivallog.exiledtoolkit";
        const string ToolkitVersion = ">=0.19.0";

        /// <summary>
        /// Kept in a field so the LiveApply delegate and AfterLoad can reach the settings after
        /// Load returns.
        /// </summary>
        PackRat.Adapters.Settings? _settings;

        public override void Load()
        {
            var harmony = new Harmony(Guid);
            var settings = new PackRat.Adapters.Settings(Config, Paths.ConfigPath, Write);
            var web = new PackRat.Adapters.WebPage(Write);
            _settings = settings;
            Log.LogInfo("Pack Rat " + Version + " started" +
                        (settings.IsUninstallPrep ? ", Uninstall prep is on: the next load puts the game's own values back" : ""));
            // The hooks receive settings.Current as it stands at this point in Load.
            LoadHooks.Apply(new ExiledToolkit.Game.PatchKit(harmony, Write), settings.Current, Write);
            Overflow.Done += AfterLoad;
            // LiveApply gets a delegate rather than the object, so it reads _settings at each
            // call.
            LiveApply.Settings = () => _settings;
            LiveApply.Log = Write;
            LiveApply.Moved += AfterChange;
            LiveSettings.Watch(settings.ScrollBarsEntry, web.SetScrollBars);
            // The Ticker statics are all assigned before AddComponent, so they are already set
            // when the component is added.
            Ticker.Page    = web;
            Ticker.Inbox   = PageInbox.Listen("slmod|packrat|");
            Ticker.Tabs    = new global::PackRat.Adapters.Tabs(settings, web, Write);
            Ticker.Log     = Write;
            AddComponent<Ticker>();
        }

        /// <summary>
        /// 玩家改了設定之後，回報這一輪多出來的東西放到哪裡去了。
        /// </summary>
        void AfterChange(Overflow.Placed placed) => Report("after a change", isPrep: false, placed);

        /// <summary>
        /// 載入之後，回報這一輪多出來的東西放到哪裡去了。
        /// </summary>
        void AfterLoad(Overflow.Placed placed)
        {
            // Falls back to false, meaning not uninstall prep, when _settings is still null.
            Report("after the load", _settings?.IsUninstallPrep ?? false, placed);
        }

        /// <summary>
        /// 把這一輪有沒有多出來的東西寫到日誌，並依需要跳一次遊戲裡的通知。
        /// </summary>
        void Report(string when, bool isPrep, Overflow.Placed placed)
        {
            // Logs only when something was moved. The toast step runs regardless, and
            // Texts.AfterLoad decides whether there is anything to show.
            if (placed.Total > 0)
                Write(when + ": " + placed.ToShoppingBags + " items went into the shopping bags, " +
                      placed.ToFloor + " on the floor, " + placed.LeftInPlace + " stayed where they were");

            var isChinese = ExiledToolkit.Game.GameLanguage.IsChinese();
            // Returns early when Texts.AfterLoad yields no title and body pair.
            if (Texts.AfterLoad(isPrep, placed.ToShoppingBags, placed.ToFloor, placed.LeftInPlace,
                                isChinese) is not (var title, var body))
                return;

            // Uninstall prep is always a success. Otherwise, any item left in place or put on the
            // floor makes it a warning, while 3 items that all went to the shopping bags give
            // Info.
            var kind = isPrep ? ToastKind.Success
                     : placed.LeftInPlace > 0 || placed.ToFloor > 0 ? ToastKind.Warning
                     : ToastKind.Info;
            // Toast failures are only logged, never rethrown, so a failed notice cannot break the
            // load or change handler.
            try
            {
                if (Toasts.Show(new ToastRequest(Texts.Source(isChinese), title)
                    {
                        Body = body,
                        Kind = kind,
                    }).IsNone)
                    Write("a toast was not shown: " + title);
            }
            catch (System.Exception e) { Write("could not show a toast: " + e.Message); }
        }

        void Write(string message)
        {
            // Messages that HookFailure recognises are logged as errors, and all others as info.
            if (ExiledToolkit.Game.HookFailure.Is(message))
                Log.LogError(message);
            else
                Log.LogInfo(message);
        }
    }
}
