/*
 * Runs a multiplayer pass that gathers nearby chests the local player may sort and, for chests
 * held by another peer, asks that peer to hand them over before sorting. Install patches the
 * container's open-response and interact methods. Begin splits chests into approved, skipped or
 * queued, and Tick then runs each frame, sending one open request at a time and waiting for its
 * answer, a re-check or a timeout. When the queue empties or 15 seconds pass, the approved set
 * goes to Sorter.SortOnce. Cancel drops the pass when the player moves, opens a menu or interacts
 * with a chest.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace PackRat
{
    // This object owns nothing until it is started by a deliberate primary sort.
    internal sealed class Ownership
    {
        /// <summary>
        /// One outstanding ownership request; Manual records that the player also opened the chest
        /// by hand, so its answer is let through to the game.
        /// </summary>
        private sealed class Request
        {
            internal Container Chest;
            internal long Owner;
            internal float Sent;
            internal bool Answered, Granted, Manual;
            internal float AnswerTime;
        }
        /// <summary>
        /// Static handle for the static Harmony patch methods; it is null when patching failed or
        /// after Dispose, and then the patches do nothing.
        /// </summary>
        private static Ownership _instance;
        private readonly ModConfig _cfg;
        private readonly Sorter _sorter;
        private readonly ManualLogSource _log;
        private Harmony _harmony;
        /// <summary>
        /// _pending outlives a pass: entries go when an answer arrives or Begin purges destroyed
        /// chests and requests older than OwnershipTimeout, so late answers can still be matched.
        /// _manual holds the time of each hand interaction with a chest.
        /// </summary>
        private readonly Dictionary<Container, Request> _pending = new Dictionary<Container, Request>();
        private readonly Dictionary<Container, float> _manual = new Dictionary<Container, float>();
        private readonly Queue<Container> _queue = new Queue<Container>();
        private readonly HashSet<Container> _approved = new HashSet<Container>();
        private Request _current;
        private Player _player;
        private Dictionary<string, int> _limits;
        internal bool Available { get; private set; }
        internal bool Busy { get; private set; }
        private Vector3 _origin;
        private float _started;
        private int _requested, _granted, _skipped;
        internal Ownership(ModConfig cfg, Sorter sorter, ManualLogSource log) { _cfg = cfg; _sorter = sorter; _log = log; }
        internal void Install()
        {
            try
            {
                // Both signatures are resolved first, so a mismatch aborts before anything is
                // patched.
                var open = typeof(Container).GetMethod("RPC_OpenResponse", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(long), typeof(bool) }, null);
                var interact = typeof(Container).GetMethod("Interact", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic, null, new[] { typeof(Humanoid), typeof(bool), typeof(bool) }, null);
                if (open == null || interact == null) throw new MissingMethodException("Container open handshake signature changed");
                _harmony = new Harmony("Packrat.ownership");
                _instance = this;
                _harmony.Patch(open, new HarmonyMethod(typeof(Ownership), "OpenResponse"));
                _harmony.Patch(interact, new HarmonyMethod(typeof(Ownership), "ManualInteract"));
                Available = true;
            }
            catch (Exception e)
            {
                Available = false;
                // Any patch already applied is removed, and the add-on runs in the mode the log
                // calls local-owner.
                try { _harmony?.UnpatchSelf(); } catch { }
                _instance = null;
                _log.LogWarning("PackRat automatic ownership unavailable; using local-owner mode: " + e);
            }
        }
        /// <summary>
        /// Harmony prefix, where returning false suppresses the game's own handling. An answer from
        /// the peer this pass asked is recorded and swallowed, so the chest does not open on
        /// screen, unless the player had also opened it by hand. Untracked chests and answers from
        /// other peers pass through.
        /// </summary>
        private static bool OpenResponse(Container __instance, long __0, bool __1)
        {
            var self = _instance; Request r;
            if (self == null || !self._pending.TryGetValue(__instance, out r)) return true;
            if (r.Owner != __0) return true;
            r.Answered = true; r.Granted = __1; r.AnswerTime = Time.unscaledTime; self._pending.Remove(__instance);
            return r.Manual;
        }
        private static void ManualInteract(Container __instance, Humanoid __0, bool __1)
        {
            var self = _instance;
            // Calls with the bool argument set, or from any character other than the local player,
            // are ignored.
            if (self == null || __1 || __0 != Player.m_localPlayer) return;
            self._manual[__instance] = Time.unscaledTime;
            Request r; if (self._pending.TryGetValue(__instance, out r)) r.Manual = true;
            // Opening any chest by hand during a pass cancels it.
            if (self.Busy) self.Cancel("player interacted with a chest");
        }
        internal void Begin(Player player, Dictionary<string, int> limits = null)
        {
            // Destroyed Unity objects compare equal to null, so their stale entries are purged, as
            // are requests left unanswered past OwnershipTimeout; hand-interaction records older
            // than 10 seconds are dropped too.
            foreach (var key in _pending.Keys.Where(k => k == null || Time.unscaledTime - _pending[k].Sent >= _cfg.OwnershipTimeout.Value).ToList()) _pending.Remove(key);
            foreach (var key in _manual.Keys.Where(k => k == null || Time.unscaledTime - _manual[k] > 10f).ToList()) _manual.Remove(key);
            _queue.Clear(); _approved.Clear(); _current = null;
            // The limits are copied, so later changes by the caller do not affect this pass.
            _limits = limits == null ? null : new Dictionary<string, int>(limits, StringComparer.Ordinal);
            _player = player; _origin = player.transform.position; _started = Time.unscaledTime; _requested = _granted = _skipped = 0;
            foreach (var c in GameApi.Nearby(player, _cfg.Radius.Value))
            {
                if (!GameApi.IsChest(_cfg, c)) continue;
                // An outstanding ownership answer may still arrive. It is safer to skip an
                // opening/recovering chest than allow a second owner/peer to move its contents.
                if (_pending.ContainsKey(c)) { Skip(c, "earlier ownership request unanswered"); continue; }
                // A chest passing the full check, ownership and snapshot included, is approved
                // without asking anyone.
                if (GameApi.CheckChest(_cfg, c, player, _cfg.Radius.Value, true) == null) { _approved.Add(c); continue; }
                // Require read access before ownership. Without it, or while it is in use, the normal
                // short opening handshake is left undisturbed and the chest is skipped.
                var reason = GameApi.CheckChest(_cfg, c, player, _cfg.Radius.Value, true, false);
                if (reason != null) { Skip(c, reason); continue; }
                var view = GameApi.View(c);
                // A chest held by another peer is queued only when the sorter finds stock worth
                // moving into it.
                if (!view.IsOwner()) { if (_sorter.HasUsefulStock(player, c, _limits)) _queue.Enqueue(c); continue; }
            }
            // Tick runs at once, so a pass with nothing queued sorts in this same frame.
            Busy = true; Tick(player);
        }
        internal void Tick(Player player)
        {
            if (!Busy) return;
            // Moving more than 4 units from the starting spot (squared distance above 16) cancels,
            // as do turning the setting off or a shared-chest add-on appearing.
            if (player == null || player != _player || !_cfg.AutoOwnership.Value ||
                Sorter.SharedChestModInstalled() || !GameApi.CanTakeInput(player) ||
                (player.transform.position - _origin).sqrMagnitude > 16f) { Cancel("player moved, opened a menu or became unavailable"); return; }
            var now = Time.unscaledTime;
            if (_current != null)
            {
                var r = _current;
                // A destroyed chest, a hand interaction or a refusal ends the request with a skip.
                // A grant is accepted only 0.25 seconds or more after the answer. A request times
                // out after OwnershipTimeout seconds or once the pass reaches 15 seconds; until
                // then Tick returns without sending anything else.
                if (r.Chest == null || r.Manual || (r.Answered && !r.Granted)) { Skip(r.Chest, "ownership denied or chest unavailable"); _current = null; }
                // After an explicit and synchronised grant, perform one fresh availability check
                // rather than spending the entire request cycle waiting for the timeout.
                else if (r.Answered && r.Granted && now - r.AnswerTime >= 0.25f && GameApi.CheckChest(_cfg, r.Chest, player, _cfg.Radius.Value, true) == null)
                { _approved.Add(r.Chest); _granted++; _current = null; }
                else if (now - r.Sent >= _cfg.OwnershipTimeout.Value || now - _started >= 15f)
                { Skip(r.Chest, "ownership/snapshot timeout"); _current = null; }
                else return;
            }
            // At most one request is sent per Tick; chests that need no request are settled within
            // the same loop.
            while (_queue.Count > 0 && now - _started < 15f)
            {
                var c = _queue.Dequeue();
                if (c == null || _pending.ContainsKey(c)) { Skip(c, "unavailable or outstanding request"); continue; }
                // A chest the player opened within the last 3 seconds is not requested.
                float manualAt; if (_manual.TryGetValue(c, out manualAt) && now - manualAt < 3f) { Skip(c, "recent manual interaction"); continue; }
                // Revalidate immediately before asking the owner; queued chests may have moved or opened.
                var reason = GameApi.CheckChest(_cfg, c, player, _cfg.Radius.Value, true, false);
                if (reason != null) { Skip(c, reason); continue; }
                if (!_sorter.HasUsefulStock(player, c, _limits)) continue;
                var v = GameApi.View(c);
                if (v.IsOwner()) { _approved.Add(c); continue; }
                // An owner id of 0 leaves no peer to ask.
                var owner = v.GetZDO().GetOwner(); if (owner == 0) { Skip(c, "no current owner"); continue; }
                var req = new Request { Chest = c, Owner = owner, Sent = now };
                _pending[c] = req; _current = req; _requested++;
                if (_cfg.VerboseLog.Value) _log.LogInfo("PackRat ownership: requesting " + c.transform.position + " from peer " + owner);
                // Carries the player's id to the owner; the reply is matched in OpenResponse on
                // this owner.
                v.InvokeRPC(owner, "RPC_RequestOpen", new object[] { player.GetPlayerID() });
                return;
            }
            // Chests still queued when 15 seconds run out count as skipped.
            if (_queue.Count > 0) _skipped += _queue.Count;
            _log.LogInfo("PackRat ownership: requested=" + _requested + ", granted and synchronized=" + _granted + ", skipped=" + _skipped);
            // The approved set is copied and all pass state cleared before sorting, so the pass is
            // already finished if SortOnce throws.
            var approved = new HashSet<Container>(_approved);
            Busy = false; _queue.Clear(); _approved.Clear(); _player = null;
            var limits = _limits; _limits = null;
            _sorter.SortOnce(player, approved, limits);
        }
        private void Skip(Container c, string reason)
        {
            _skipped++;
            if (_cfg.VerboseLog.Value) _log.LogInfo("PackRat ownership skipped: " + (c != null ? c.transform.position.ToString() : "missing chest") + " - " + reason);
        }
        /// <summary>
        /// Does nothing when no pass is running; _pending is kept, so answers still on their way
        /// are caught and swallowed.
        /// </summary>
        internal void Cancel(string reason)
        { if (!Busy) return; Busy = false; _current = null; _queue.Clear(); _approved.Clear(); _player = null; _limits = null; _log.LogInfo("PackRat ownership pass cancelled: " + reason); }
        /// <summary>
        /// Clears the static handle only if it still points to this object, then removes the
        /// patches.
        /// </summary>
        internal void Dispose()
        { Cancel("plugin shutdown"); Available = false; if (_instance == this) _instance = null; _harmony?.UnpatchSelf(); }
    }
}
