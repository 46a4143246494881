/*
 * Previews a deposit of carried items into nearby chests as an IMGUI window, and hands the chosen
 * amounts back as a per-item limit map. Install patches game input, mouse and cursor methods so
 * that they do nothing while the window is open, and for a short time after it closes. Show runs
 * Plan, which simulates stacking on copies of chest counts, and then opens the window. Tick checks
 * each call that the window should stay open and replans when asked to. Confirm stores the
 * selection, and TryTakeConfirmation returns it once, after blocking ends.
 */
using BepInEx.Logging;
using HarmonyLib;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace PackRat
{
    /// <summary>
    /// Owns the preview window state, the Harmony patches and the last confirmed plan; Dispose
    /// removes the patches.
    /// </summary>
    internal sealed class DepositPreview : IDisposable
    {
        private readonly ModConfig _cfg;
        private readonly Sorter _sorter;
        private readonly ManualLogSource _log;
        /// <summary>
        /// The Harmony patch methods are static, so they reach the live instance through this
        /// field; while it is null every patch lets the game run normally.
        /// </summary>
        private static DepositPreview _current;
        private Harmony _harmony;
        private Player _player;
        private Vector3 _origin;
        private Vector2 _scroll;
        /// <summary>
        /// The confirmed key-to-amount plan, set only by Confirm and cleared by Close, Show and
        /// TryTakeConfirmation.
        /// </summary>
        private Dictionary<string, int> _confirmed;
        /// <summary>
        /// Input stays blocked until this time, so the click or key that closed the window does not
        /// also reach the game.
        /// </summary>
        private float _releaseAt;
        private int _candidates;
        private bool _available;
        private bool _refreshRequested;
        private bool _autoOwnership;
        /// <summary>
        /// The protected-items setting that the current rows were planned with; when the live
        /// setting differs, the rows are stale.
        /// </summary>
        private bool _plannedOverride;
        private CursorLockMode _oldLock;
        private bool _oldVisible;
        private GUIStyle _header, _body, _number, _muted, _quantity;

        internal bool Open { get; private set; }
        /// <summary>
        /// True while open and for 0.2 seconds of unscaled time after Close.
        /// </summary>
        internal bool Blocking => Open || Time.unscaledTime < _releaseAt;

        internal DepositPreview(ModConfig cfg, Sorter sorter, ManualLogSource log)
        {
            _cfg = cfg; _sorter = sorter; _log = log;
        }

        /// <summary>
        /// Patches the three required hooks first and throws if any is missing; the menu, mouse
        /// delta and scroll wheel hooks are applied only when found with the expected signature.
        /// </summary>
        internal void Install()
        {
            try
            {
                _current = this;
                _harmony = new Harmony("Packrat.preview");
                MethodInfo take = typeof(Player).GetMethod("TakeInput", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                MethodInfo cursor = typeof(GameCamera).GetMethod("UpdateMouseCapture", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                // Every bool-returning TakeInput overload on PlayerController gets the same
                // blocking postfix.
                MethodInfo[] relock = typeof(PlayerController).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(m => m.Name == "TakeInput" && m.ReturnType == typeof(bool)).ToArray();
                if (take == null || take.ReturnType != typeof(bool) || cursor == null || relock.Length == 0) throw new MissingMethodException("Preview input/cursor hooks unavailable");
                var block = new HarmonyMethod(typeof(DepositPreview), "BlockInput");
                _harmony.Patch(take, postfix: block);
                foreach (var m in relock) _harmony.Patch(m, postfix: block);
                _harmony.Patch(cursor, prefix: new HarmonyMethod(typeof(DepositPreview), "MouseCapture"));
                MethodInfo menu = typeof(Menu).GetMethod("Update", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (menu != null) _harmony.Patch(menu, prefix: new HarmonyMethod(typeof(DepositPreview), "MenuUpdate"));
                MethodInfo mouse = typeof(ZInput).GetMethod("GetMouseDelta", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (mouse != null && mouse.ReturnType == typeof(Vector2)) _harmony.Patch(mouse, postfix: new HarmonyMethod(typeof(DepositPreview), "MouseDelta"));
                MethodInfo wheel = typeof(ZInput).GetMethod("GetMouseScrollWheel", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null, Type.EmptyTypes, null);
                if (wheel != null && wheel.ReturnType == typeof(float)) _harmony.Patch(wheel, postfix: new HarmonyMethod(typeof(DepositPreview), "MouseWheel"));
                _available = true;
                _log.LogInfo("PackRat preview hooks ready.");
            }
            catch (Exception e)
            {
                // Removes any patches already applied before the failure, so no partial hook set
                // stays active.
                try { _harmony?.UnpatchSelf(); } catch { }
                _current = null; _log.LogWarning("PackRat preview unavailable; normal sorting still works: " + e);
            }
        }
        /// <summary>
        /// These postfixes overwrite the game's result with "no input" after the original has run,
        /// while blocking lasts.
        /// </summary>
        private static void BlockInput(ref bool __result) { if (_current != null && _current.Blocking) __result = false; }
        private static void MouseDelta(ref Vector2 __result) { if (_current != null && _current.Blocking) __result = Vector2.zero; }
        private static void MouseWheel(ref float __result) { if (_current != null && _current.Blocking) __result = 0f; }
        /// <summary>
        /// Returning false skips the camera's own mouse capture while open, so the game does not
        /// lock the cursor again.
        /// </summary>
        private static bool MouseCapture() { if (_current == null || !_current.Open) return true; UnlockCursor(); return false; }
        /// <summary>
        /// Escape closes the preview and skips Menu.Update for that frame, so the same key press
        /// does not also open the menu.
        /// </summary>
        private static bool MenuUpdate() { if (_current == null || !_current.Open || !GameApi.KeyDown(KeyCode.Escape)) return true; _current.Close(); return false; }
        private static void UnlockCursor() { ZCursor.LockState = CursorLockMode.None; ZCursor.Show(); Cursor.lockState = CursorLockMode.None; Cursor.visible = true; }

        internal void Show(Player player, bool autoOwnership)
        {
            // Refuses to open if the hooks failed or if Sorter reports a shared chest mod.
            if (!_available || Sorter.SharedChestModInstalled()) { player.Message(MessageHud.MessageType.Center, "PackRat: preview unavailable"); return; }
            _confirmed = null; _refreshRequested = false;
            _autoOwnership = autoOwnership;
            // Plans before opening; if the player has no inventory, the window stays closed.
            if (!Plan(player, false)) return;
            _player = player; _origin = player.transform.position; _scroll = Vector2.zero;
            // Saves the cursor state that Close restores.
            _oldLock = Cursor.lockState; _oldVisible = Cursor.visible;
            Open = true; UnlockCursor();
        }

        /// <summary>
        /// The rows being shown, rebuilt by each Plan call.
        /// </summary>
        private readonly List<Row> _rows = new List<Row>();
        /// <summary>
        /// Simulates a deposit without changing any real inventory. It first tops up compatible
        /// partial stacks, then optionally fills empty slots in chests that already hold the type,
        /// and records the amount that fits for each item key.
        /// </summary>
        private bool Plan(Player player, bool preserveSelection)
        {
            Inventory inv = player.GetInventory(); if (inv == null) return false;
            // Only rows that could take items carry their selection and edits over to a replan.
            Dictionary<string, Row> previous = preserveSelection ? _rows.Where(r => r.Fit > 0).ToDictionary(r => r.Key, r => r, StringComparer.Ordinal) : new Dictionary<string, Row>(StringComparer.Ordinal);
            _rows.Clear();
            _plannedOverride = _cfg.DepositProtectedItems.Value;
            HashSet<string> active = GameApi.ActiveFoodKeys(player);
            // Items are ordered by grid row and then by column, so earlier slots claim chest space
            // first.
            List<ItemDrop.ItemData> items = inv.GetAllItems().Where(i => GameApi.Matches(_cfg, i, active)).OrderBy(i => i.m_gridPos.y).ThenBy(i => i.m_gridPos.x).ToList();
            List<ShadowChest> chests = new List<ShadowChest>();
            foreach (Container c in GameApi.Nearby(player, _cfg.Radius.Value))
            {
                // A non-null result from CheckChest rejects the chest. Owner checks are relaxed
                // only when auto-ownership is both requested and enabled.
                if (GameApi.CheckChest(_cfg, c, player, _cfg.Radius.Value, true, !(_autoOwnership && _cfg.AutoOwnership.Value)) != null) continue;
                Inventory ci = c.GetInventory(); if (ci == null) continue;
                // Copies the counts into shadow stacks; only these copies are changed below.
                var stock = ci.GetAllItems().Select(i => new ShadowStack { Item = i, Count = i.m_stack }).ToList();
                // Free slots are capacity minus occupied stacks, for example 8×4 − 20 = 12.
                chests.Add(new ShadowChest { Stock = stock, Empty = Math.Max(0, ci.GetWidth() * ci.GetHeight() - stock.Count) });
            }
            _candidates = chests.Count;
            var rows = new Dictionary<string, Row>(StringComparer.Ordinal); var keepLeft = new Dictionary<string, int>(StringComparer.Ordinal);
            foreach (var g in items.GroupBy(GameApi.Key)) {
                ItemDrop.ItemData f = g.First(); int carry = g.Sum(i => i.m_stack); int keep = GameApi.EffectiveKeep(_cfg, f);
                // keepLeft is how much of a key may move across all its stacks, for example carry
                // 50 and keep 20 leave 30.
                keepLeft[g.Key] = Math.Max(0, carry - keep); rows[g.Key] = new Row { Key=g.Key, Name=GameApi.Display(f), Carry=carry };
            }
            foreach (var item in items) {
                // Items in protected slots never move and add nothing to Fit.
                if (GameApi.IsProtectedSlot(_cfg, item, inv.GetWidth())) continue;
                string key = GameApi.Key(item); int remaining = Math.Min(item.m_stack, keepLeft[key]); int originalRemaining = remaining;
                foreach (var chest in chests) {
                    foreach (var stack in chest.Stock) {
                        if (remaining<=0) break; if (!GameApi.MergeCompatible(item, stack.Item)) continue;
                        // Fills up to the cap reported by Sorter. With cap 50, count 42 and
                        // remaining 20, take is 8 and 12 stay remaining.
                        int take = Math.Min(remaining, Math.Max(0, _sorter.Cap(item, stack.Item)-stack.Count)); stack.Count += take; remaining -= take;
                    }
                    if (remaining<=0) break;
                }
                // New slots are opened only in chests that already contain the same type, each up
                // to one full stack.
                if (_cfg.AllowNewSlots.Value && remaining>0) foreach (var chest in chests) {
                    if (!chest.Stock.Any(s=>GameApi.SameType(item,s.Item))) continue;
                    while (chest.Empty>0 && remaining>0) {
                        // A cap of zero or less would otherwise loop without progress.
                        int take = Math.Min(remaining, _sorter.Cap(item,item)); if (take<=0) break;
                        chest.Stock.Add(new ShadowStack { Item=item, Count=take }); chest.Empty--; remaining-=take;
                    }
                }
                // Deducting the fit from keepLeft makes later stacks of the same key see a smaller
                // allowance.
                int fit = originalRemaining-remaining; rows[key].Fit += fit; keepLeft[key]-=fit;
            }
            // Rows that can take items come first, then rows are sorted by name ignoring case.
            _rows.AddRange(rows.Values.OrderByDescending(r => r.Fit>0).ThenBy(r => r.Name, StringComparer.CurrentCultureIgnoreCase));
            foreach (Row row in _rows) {
                // A new row starts selected when anything fits; a kept row keeps its choice, and a
                // row with Fit 0 is never selected.
                Row old; previous.TryGetValue(row.Key, out old); row.Selected = row.Fit > 0 && (old == null || old.Selected);
                row.QuantityEdited = old != null && old.QuantityEdited;
                // An edited amount is clamped to the new Fit; otherwise the field defaults to the
                // full Fit.
                row.QuantityText = (row.QuantityEdited ? Math.Min(row.Fit, old.Quantity) : row.Fit).ToString();
            }
            _log.LogInfo("PackRat preview: " + _rows.Sum(r=>r.Fit) + " estimated item(s), " + _candidates + " candidate chest(s); deposit protected=" + _plannedOverride);
            return true;
        }

        /// <summary>
        /// Closes on a changed or dead player, an open inventory or menu, a disabled preview, lost
        /// focus, Escape, or moving more than 4 units (16 is the squared distance).
        /// </summary>
        internal void Tick(Player player)
        {
            if (player == null || player != _player || player.IsDead() || InventoryGui.IsVisible() || Menu.IsVisible() || !_cfg.EnablePreview.Value || !Application.isFocused || (player.transform.position-_origin).sqrMagnitude>16f || GameApi.KeyDown(KeyCode.Escape)) { Close(); return; }
            // The request flag is cleared before replanning, so a failed Plan does not loop.
            if (_refreshRequested || _plannedOverride != _cfg.DepositProtectedItems.Value) { _refreshRequested=false; if (!Plan(player, true)) { Close(); return; } }
            UnlockCursor();
        }

        /// <summary>
        /// Returns the plan only once blocking has ended. The plan is consumed even when the checks
        /// that follow reject it.
        /// </summary>
        internal bool TryTakeConfirmation(Player player, out Dictionary<string, int> limits)
        {
            limits = null;
            if (Blocking || _confirmed == null) return false;
            Dictionary<string, int> plan = _confirmed; _confirmed = null;
            if (player == null || player != _player || player.IsDead() || !Application.isFocused || (player.transform.position - _origin).sqrMagnitude > 16f || !_cfg.EnablePreview.Value) return false;
            limits = plan; return true;
        }

        /// <summary>
        /// Clearing _confirmed happens even when the window is already closed, so a stale plan
        /// cannot survive.
        /// </summary>
        internal void Close()
        {
            _confirmed = null; _refreshRequested = false;
            if (!Open) return; Open = false; _releaseAt = Time.unscaledTime + .2f;
            Cursor.lockState = _oldLock; Cursor.visible = _oldVisible;
        }
        private void Confirm()
        {
            // Unselected rows request 0 and are left out, so the map holds only positive amounts.
            Dictionary<string, int> plan = _rows.Where(r => r.Requested > 0).ToDictionary(r=>r.Key, r=>r.Requested, StringComparer.Ordinal);
            // Close clears _confirmed, so the plan must be assigned after it.
            Close(); if (plan.Count > 0) _confirmed = plan;
        }
        /// <summary>
        /// Builds the styles once; a non-null _header marks all of them as built.
        /// </summary>
        private void Styles()
        {
            if (_header!=null) return;
            _header = new GUIStyle(GUI.skin.label) { fontSize=26, fontStyle=FontStyle.Bold, alignment=TextAnchor.MiddleCenter }; _header.normal.textColor=new Color(.90f,.75f,.46f);
            _body = new GUIStyle(GUI.skin.label) { fontSize=16, alignment=TextAnchor.MiddleLeft }; _body.normal.textColor=new Color(.94f,.90f,.81f);
            _number = new GUIStyle(_body) { alignment=TextAnchor.MiddleRight }; _quantity = new GUIStyle(GUI.skin.textField) { fontSize=16, alignment=TextAnchor.MiddleRight };
            _muted = new GUIStyle(_body) { fontSize=13, wordWrap=true }; _muted.normal.textColor=new Color(.78f,.72f,.61f);
        }
        internal void Draw()
        {
            if (!Open) return; Styles();
            // The GUI state changed below is restored in finally, even if drawing throws.
            bool oldEnabled = GUI.enabled; Color oldColor=GUI.color, oldBackground=GUI.backgroundColor; Matrix4x4 oldMatrix=GUI.matrix; int oldDepth=GUI.depth;
            try {
                GUI.depth=-100;
                // Shrinks the window and never enlarges it: 640×480 gives min(1, 0.842, 0.738) =
                // 0.738.
                float scale = Mathf.Min(1f, Screen.width/760f, Screen.height/650f);
                GUI.matrix=Matrix4x4.TRS(Vector3.zero, Quaternion.identity, new Vector3(scale,scale,1f));
                // Layout uses unscaled virtual pixels, which the matrix then scales to the screen.
                float vw=Screen.width/scale, vh=Screen.height/scale;
                const float w=710f; float h=Mathf.Min(650f, vh-36f); var r=new Rect((vw-w)*.5f,(vh-h)*.5f,w,h);
                GUI.color=new Color(0,0,0,.55f); GUI.DrawTexture(new Rect(0,0,vw,vh),Texture2D.whiteTexture);
                GUI.color=new Color(.12f,.105f,.085f,.99f); GUI.DrawTexture(r,Texture2D.whiteTexture);
                GUI.color=new Color(.55f,.40f,.22f); GUI.DrawTexture(new Rect(r.x,r.y,r.width,2),Texture2D.whiteTexture);
                GUI.color=Color.white; GUI.backgroundColor=new Color(.76f,.60f,.38f);
                GUILayout.BeginArea(new Rect(r.x+20,r.y+12,w-40,h-24));
                GUILayout.Label("PACKRAT",_header,GUILayout.Height(35));
                GUILayout.Label("Deposit preview  |  "+_candidates+" candidate chest(s)",_muted,GUILayout.Height(25));
                GUILayout.BeginHorizontal();
                // Select all skips rows where nothing fits.
                if(GUILayout.Button("Select all",GUILayout.Width(100))) foreach(var row in _rows) row.Selected=row.Fit>0;
                if(GUILayout.Button("Select none",GUILayout.Width(100))) foreach(var row in _rows) row.Selected=false;
                GUILayout.FlexibleSpace(); GUILayout.EndHorizontal();
                GUILayout.BeginHorizontal(); GUILayout.Space(26); GUILayout.Label("ITEM",_muted); GUILayout.FlexibleSpace();
                GUILayout.Label("HAVE",_number,GUILayout.Width(72)); GUILayout.Label("KEEP",_number,GUILayout.Width(82)); GUILayout.Label("DEPOSIT",_number,GUILayout.Width(90)); GUILayout.Space(18);
                GUILayout.EndHorizontal();
                _scroll=GUILayout.BeginScrollView(_scroll,GUILayout.ExpandHeight(true));
                if(_rows.Count==0) GUILayout.Label("No eligible items in your inventory.",_body);
                foreach(var row in _rows){
                    GUILayout.BeginHorizontal(GUI.skin.box,GUILayout.Height(29));
                    GUI.enabled=row.Fit>0; row.Selected=GUILayout.Toggle(row.Selected,"",GUILayout.Width(24)); GUI.enabled=true;
                    GUILayout.Label(row.Name,_body); GUILayout.FlexibleSpace();
                    GUILayout.Label(row.Carry.ToString(),_number,GUILayout.Width(72));
                    // The KEEP column shows what stays with the player, which is carried minus
                    // requested.
                    GUILayout.Label((row.Carry-row.Requested).ToString(),_number,GUILayout.Width(72));
                    GUI.enabled = row.Selected && row.Fit>0; // No blank/no-op field for quantity zero.
                    // The name is unique per item key, so each quantity field keeps its own
                    // identity.
                    string controlName = "PackRatQuantity:" + row.Key;
                    GUI.SetNextControlName(controlName);
                    // An unselected row shows "0" in a disabled field; input is capped at 10
                    // characters.
                    string edited = GUILayout.TextField(row.Selected ? row.QuantityText : "0", 10, _quantity, GUILayout.Width(82));
                    // Edits are applied only while the field is enabled.
                    if(GUI.enabled) row.EditQuantity(edited);
                    GUI.enabled=true; GUILayout.EndHorizontal();
                }
                GUILayout.EndScrollView();
                bool oldDepositProtected=_cfg.DepositProtectedItems.Value;
                // The toggle writes the config setting at once, not on Confirm.
                bool newDepositProtected=GUILayout.Toggle(oldDepositProtected," Disable Portal Material Protection (Applies to Pressing K)",GUILayout.Height(26));
                if(newDepositProtected!=oldDepositProtected) {
                    // Drops keyboard focus from any quantity field before the rows are rebuilt.
                    GUI.FocusControl(null);
                    _cfg.SetDepositProtectedItems(newDepositProtected);
                    // Tick performs the replan; until then the Deposit button stays disabled.
                    _refreshRequested=true;
                }
                GUILayout.Label(newDepositProtected ? "Keep amounts and protected slots are overridden until unchecked. Portal supplies may be stored. Active food and gear remain protected. Setting is saved even if you cancel." : "Keep amounts and protected slots are retained. Active food and gear remain protected. Setting applies to both shortcuts and is saved even if you cancel.",_muted,GUILayout.Height(46));
                GUILayout.Label("Estimates may change with chest space or ownership. The world is not paused.",_muted,GUILayout.Height(32));
                int total=_rows.Sum(r=>r.Requested);
                GUILayout.Label("Estimated deposit: "+total+" items",_body,GUILayout.Height(26));
                GUILayout.BeginHorizontal();
                if(GUILayout.Button("Cancel  (Esc)",GUILayout.Height(36))) Close();
                // Deposit needs a positive total and rows planned with the current protection
                // setting.
                GUI.enabled=total>0 && Open && !_refreshRequested && _plannedOverride==_cfg.DepositProtectedItems.Value;
                if(GUILayout.Button("Deposit selected",GUILayout.Height(36))) Confirm();
                GUI.enabled=true; GUILayout.EndHorizontal();
                GUILayout.EndArea();
            } finally { GUI.enabled=oldEnabled; GUI.color=oldColor; GUI.backgroundColor=oldBackground; GUI.matrix=oldMatrix; GUI.depth=oldDepth; }
        }
        /// <summary>
        /// Unlike Close, resets the release time so blocking stops at once, then removes every
        /// patch.
        /// </summary>
        public void Dispose() { Close(); _releaseAt=0; _available=false; if(ReferenceEquals(_current,this)) _current=null; _harmony?.UnpatchSelf(); }
        /// <summary>
        /// Quantity parses the text and clamps it to 0..Fit, treating unparsable text as 0.
        /// EditQuantity ignores text with any non-digit, allows empty text, and replaces values
        /// above Fit or too large for a long with Fit; for example, typing 45 with Fit 30 stores
        /// "30".
        /// </summary>
        private sealed class Row { public string Key, Name; public int Carry, Fit; public bool Selected=true, QuantityEdited; public string QuantityText="0"; public int Requested=>Selected?Quantity:0; public int Quantity { get { int value; return int.TryParse(QuantityText,out value)?Math.Max(0,Math.Min(Fit,value)):0; } } public void EditQuantity(string text){ if(text==QuantityText || text.Any(c=>c<'0'||c>'9')) return; QuantityEdited=true; if(text.Length==0) QuantityText=""; else { long n; QuantityText=!long.TryParse(text,out n) || n>Fit ? Fit.ToString() : text; } } }
        /// <summary>
        /// A simulated chest stack: the item it holds and its planned count.
        /// </summary>
        private sealed class ShadowStack { public ItemDrop.ItemData Item; public int Count; }
        /// <summary>
        /// A simulated chest: copied stacks plus the number of free slots left.
        /// </summary>
        private sealed class ShadowChest { public List<ShadowStack> Stock; public int Empty; }
    }
}
