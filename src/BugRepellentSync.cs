/*
 * Publishes which creatures the local player's pheromone-flee stat effects apply to, so that
 * monster AI on other peers can honour them for that player. Harmony finalizers on the
 * status-effect mutation methods call Reconcile. Reconcile gathers the flee targets' names, sorts
 * them, encodes them into a length-prefixed string and writes it to the local player's ZDO only
 * when the stored value differs. On other peers, the postfix on PheromoneFleeCheck reads that
 * string from a remote player's ZDO and turns a false result true when the monster's name is
 * listed. Destroy hooks and any failure clear the published value and drop the tracked player,
 * manager, view and ZDO.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BlastedSwimmingTarredBugFix {
internal static class BugRepellentSync {
  /// <summary>
  /// The ZDO key is hashed with GetStableHashCode, so every peer derives the same StateHash from
  /// it.
  /// </summary>
  internal const string StateKey = "zenritor.blastedswimmingtarredbugfix.PheromoneFlee.v1";
  internal static readonly int StateHash = StateKey.GetStableHashCode();
  /// <summary>
  /// Encoded state is the version prefix followed by one length:name entry per target. MaxTargets
  /// bounds both the name count and the prefab cache, and MaxPayload bounds the encoded length.
  /// </summary>
  private const string Format = "1;"; private const int MaxTargets = 64; private const int MaxPayload = 8192;
  /// <summary>
  /// Current holds the names found in the present pass. Published holds the sorted list last
  /// encoded into _payload, so an unchanged set skips re-encoding.
  /// </summary>
  private static readonly List<string> Current = new List<string>(), Published = new List<string>();
  /// <summary>
  /// Cache of flee-target prefabs and their Character, reused across passes. The Used flag marks
  /// entries touched in the present pass so the rest can be pruned.
  /// </summary>
  private static readonly List<TargetEntry> Targets = new List<TargetEntry>();
  private static readonly StringBuilder Builder = new StringBuilder();
  private static readonly Comparison<string> CompareNames = string.CompareOrdinal;
  /// <summary>
  /// The player, effects manager, view, ZDO and ZDO id whose state was last published. A change in
  /// any of them makes Reconcile clear the old value before adopting the new source.
  /// </summary>
  private static Player _player; private static SEMan _seman; private static ZNetView _view;
  private static ZDO _zdo; private static ZDOID _uid; private static AccessTools.FieldRef<Character, ZNetView> _characterView;
  /// <summary>
  /// _reconciling blocks nested passes while one runs. _warned limits the failure warning to one
  /// per session.
  /// </summary>
  private static bool _enabled, _reconciling, _warned;
  private static string _payload = string.Empty;
  /// <summary>
  /// Prefab-to-Character lookup used by TargetFor, defaulting to ResolveTarget.
  /// </summary>
  private static Func<GameObject, Character> _targetCharacter = ResolveTarget;
  /// <summary>
  /// Checks the shape of each private field and method the patches rely on, then patches. A
  /// mismatch throws, and the catch resets state, unpatches this Harmony instance and returns
  /// false. A call while already enabled returns true at once.
  /// </summary>
  internal static bool TryInstall(Harmony harmony) {
    if (_enabled) return true;
    try {
      RequireField(typeof(SEMan), "m_character", typeof(Character));
      RequireField(typeof(SEMan), "m_nview", typeof(ZNetView));
      RequireField(typeof(Character), "m_nview", typeof(ZNetView));
      RequireField(typeof(BaseAI), "m_character", typeof(Character));
      RequireField(typeof(SE_Stats), "m_pheromoneTarget", typeof(GameObject));
      RequireField(typeof(SE_Stats), "m_pheromoneFlee", typeof(bool));
      RequireMethod(typeof(SEMan), "GetStatusEffects", typeof(List<StatusEffect>), new Type[0]);
      _characterView = AccessTools.FieldRefAccess<Character, ZNetView>("m_nview");
      MethodInfo afterMutation = AccessTools.DeclaredMethod(typeof(BugRepellentSync), "AfterMutation");
      // The same finalizer goes on the update method and on every add and remove overload, so each
      // change to the effect list triggers a reconcile pass.
      HarmonyMethod finalizer = new HarmonyMethod(afterMutation) { priority = Priority.Normal };
      MethodInfo[] exposed = new[]{
        RequireMethod(typeof(SEMan), "Update", typeof(void), new[]{typeof(ZDO), typeof(float)}),
        RequireMethod(typeof(SEMan), "AddStatusEffect", typeof(StatusEffect), new[]{typeof(StatusEffect), typeof(bool), typeof(int), typeof(float), typeof(short)}),
        RequireMethod(typeof(SEMan), "AddStatusEffect", typeof(StatusEffect), new[]{typeof(int), typeof(bool), typeof(int), typeof(float), typeof(short)}),
        RequireMethod(typeof(SEMan), "RemoveStatusEffect", typeof(bool), new[]{typeof(int), typeof(bool)}),
        RequireMethod(typeof(SEMan), "RemoveAllStatusEffects", typeof(void), new[]{typeof(bool)}) };
      foreach (MethodInfo method in exposed) harmony.Patch(method, finalizer: finalizer);
      // Destroying the effects manager, the player or the scene clears the published value before
      // those objects go away.
      harmony.Patch(RequireMethod(typeof(SEMan), "OnDestroy", typeof(void), new Type[0]),
        prefix: new HarmonyMethod(typeof(BugRepellentSync), "BeforeEffectsDestroyed"));
      harmony.Patch(RequireMethod(typeof(Player), "OnDestroy", typeof(void), new Type[0]),
        prefix: new HarmonyMethod(typeof(BugRepellentSync), "BeforePlayerDestroyed"));
      harmony.Patch(RequireMethod(typeof(ZNetScene), "OnDestroy", typeof(void), new Type[0]),
        prefix: new HarmonyMethod(typeof(BugRepellentSync), "BeforeSceneDestroyed"));
      harmony.Patch(RequireMethod(typeof(MonsterAI), "PheromoneFleeCheck", typeof(bool), new[]{typeof(Character)}),
        postfix: new HarmonyMethod(typeof(BugRepellentSync), "AfterFleeCheck") { priority = Priority.Normal });
      _warned = false; _enabled = true;
      LiquidStuckFixPlugin.Log.LogInfo("Installed remote bug-repellent state correction (local-player authority, change-only ZDO writes).");
      return true;
    } catch (Exception ex) {
      Stop();
      try { harmony.UnpatchSelf(); } catch (Exception rollback) {
        LiquidStuckFixPlugin.Log.LogWarning("Bug repellent rollback failed: " + rollback.Message);
      }
      LiquidStuckFixPlugin.Log.LogWarning("Skipped bug repellent correction: " + ex.Message);
      return false;
    }
  }

  /// <summary>
  /// Disables the hooks, clears the published value if its source is still valid, and always drops
  /// the tracked state. A clearing error is logged once, not rethrown.
  /// </summary>
  internal static void Stop() {
    _enabled = false;
    try { ClearPublishedSource(); } catch (Exception ex) { WarnOnce(ex); }
    finally { ResetSource(); }
  }

  /// <summary>
  /// Accepts only an instance method declared on the type with exactly these parameter types and
  /// this return type; anything else throws.
  /// </summary>
  private static MethodInfo RequireMethod(Type type, string name, Type result, params Type[] arguments) {
    MethodInfo method = AccessTools.DeclaredMethod(type, name, arguments);
    if (method == null || method.IsStatic || method.ReturnType != result) {
      throw new InvalidOperationException(type.Name + "." + name + " contract is unavailable.");
    }
    return method;
  }

  private static void RequireField(Type type, string name, Type value) {
    FieldInfo field = AccessTools.DeclaredField(type, name);
    if (field == null || field.IsStatic || field.FieldType != value) {
      throw new InvalidOperationException(type.Name + "." + name + " contract is unavailable.");
    }
  }

  /// <summary>
  /// Returning __exception unchanged keeps whatever the patched method threw, so reconciling
  /// neither hides nor adds an exception. Only changes to the local player's effects are
  /// reconciled, and any failure disables the feature.
  /// </summary>
  private static Exception AfterMutation(SEMan __instance, Character ___m_character,
    ZNetView ___m_nview, Exception __exception) {
    if (!_enabled || _reconciling || !ReferenceEquals(___m_character, Player.m_localPlayer)) return __exception;
    try { Reconcile(__instance, ___m_character, ___m_nview); } catch (Exception ex) { DisableAfterFailure(ex); }
    return __exception;
  }

  private static void BeforeEffectsDestroyed(SEMan __instance) {
    if (_enabled && ReferenceEquals(__instance, _seman)) ClearAndForget();
  }

  private static void BeforePlayerDestroyed(Player __instance) {
    if (_enabled && ReferenceEquals(__instance, _player)) ClearAndForget();
  }

  private static void BeforeSceneDestroyed() { if (_enabled) ClearAndForget(); }

  private static void ClearAndForget() {
    try { ClearPublishedSource(); } catch (Exception ex) { DisableAfterFailure(ex); }
    finally { ResetSource(); }
  }

  /// <summary>
  /// Rebuilds the local player's sorted flee-target names and keeps the ZDO string equal to their
  /// encoding. It does nothing unless the player object is alive, its view is valid and owned by
  /// this peer, and the ZDO has a real id.
  /// </summary>
  private static void Reconcile(SEMan seman, Character character, ZNetView view) {
    Player player = character as Player;
    if (player == null || !ReferenceEquals(player, Player.m_localPlayer) || !player
      || !view || !view.IsValid() || !view.IsOwner()) return;
    ZDO zdo = view.GetZDO();
    if (zdo == null || zdo.m_uid == ZDOID.None) return;
    // Set before any work, so effect changes made during the pass do not start another pass.
    _reconciling = true;
    try {
      // A respawn or a new view or ZDO replaces the source. The previous ZDO's value is cleared
      // first, then every cache is reset and the new identity recorded.
      if (!ReferenceEquals(player, _player) || !ReferenceEquals(seman, _seman) || !ReferenceEquals(view, _view)
        || !ReferenceEquals(zdo, _zdo) || zdo.m_uid != _uid) {
        ClearPublishedSource(); ResetSource(); _player = player; _seman = seman; _view = view; _zdo = zdo; _uid = zdo.m_uid;
      }
      Current.Clear(); foreach (TargetEntry target in Targets) target.Used = false;
      List<StatusEffect> effects = seman.GetStatusEffects();
      for (int i = 0; i < effects.Count; ++i) {
        SE_Stats effect = effects[i] as SE_Stats;
        // Only SE_Stats with flee on and a live target prefab count. A prefab with no Character,
        // or a repeated name, adds nothing.
        if (effect == null || !effect.m_pheromoneFlee || !effect.m_pheromoneTarget) continue;
        Character target = TargetFor(effect.m_pheromoneTarget);
        string name = target ? target.m_name : null;
        if (name == null || Current.Contains(name)) continue;
        // A 65th distinct name, or one longer than the payload limit, aborts the pass, and
        // AfterMutation then disables the feature.
        if (Current.Count == MaxTargets || name.Length > MaxPayload) {
          throw new InvalidOperationException("Bug repellent target set exceeds the bounded wire format.");
        }
        Current.Add(name);
      }
      // Drops cache entries no flee effect referenced this pass. The loop runs backwards so
      // removals do not shift entries not yet visited.
      for (int i = Targets.Count - 1; i >= 0; --i) if (!Targets[i].Used) Targets.RemoveAt(i);
      // Ordinal sorting makes the encoding independent of effect order, so the same set always
      // yields the same string.
      Current.Sort(CompareNames);
      if (!SameTargets()) { _payload = Encode(Current); Published.Clear(); Published.AddRange(Current); }
      // Writing only on a mismatch also restores a value changed elsewhere. With no targets the
      // payload is the empty string.
      if (!zdo.GetString(StateHash, "").Equals(_payload, StringComparison.Ordinal)) zdo.Set(StateHash, _payload);
    } finally { _reconciling = false; }
  }

  private static bool SameTargets() {
    if (Current.Count != Published.Count) return false;
    for (int i = 0; i < Current.Count; ++i) {
      if (!Current[i].Equals(Published[i], StringComparison.Ordinal)) return false;
    }
    return true;
  }
  private static Character ResolveTarget(GameObject prefab) { return prefab.GetComponent<Character>(); }

  /// <summary>
  /// Returns the cached Character for the prefab, looking it up again if the cached one was
  /// destroyed. A new prefab evicts the first unused entry when the cache holds 64. If all 64 were
  /// used this pass, it throws.
  /// </summary>
  private static Character TargetFor(GameObject prefab) {
    foreach (TargetEntry target in Targets) if (ReferenceEquals(target.Prefab, prefab)) {
      target.Used = true; if (!target.Character) target.Character = _targetCharacter(prefab); return target.Character;
    }
    if (Targets.Count >= MaxTargets) {
      int unused = Targets.FindIndex(cached => !cached.Used);
      if (unused < 0) throw new InvalidOperationException("Bug repellent prefab cache exceeds its bound.");
      Targets.RemoveAt(unused);
    }
    TargetEntry entry = new TargetEntry { Prefab = prefab, Character = _targetCharacter(prefab), Used = true };
    Targets.Add(entry); return entry.Character;
  }

  /// <summary>
  /// Example: names "ab" and "c" encode to "1;2:ab1:c". The length check runs after each append, so
  /// an oversized set throws rather than being truncated.
  /// </summary>
  private static string Encode(List<string> names) {
    if (names.Count == 0) return string.Empty;
    Builder.Clear(); Builder.Append(Format);
    foreach (string name in names) {
      Builder.Append(name.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(name);
      if (Builder.Length > MaxPayload) throw new InvalidOperationException("Bug repellent state exceeds the bounded wire format.");
    }
    return Builder.ToString();
  }

  /// <summary>
  /// Reports whether name exactly matches any entry, by ordinal comparison. Malformed input returns
  /// false: a wrong prefix, an over-long payload, more than 64 entries, a fifth length digit, a
  /// missing colon, or a length running past the end. For "c" in "1;2:ab1:c", the first entry reads
  /// 2, compares "ab" and skips it; the second reads 1 and matches. A bare "1;" returns false.
  /// </summary>
  internal static bool ContainsTarget(string payload, string name) {
    if (payload == null || name == null || payload.Length < Format.Length || payload.Length > MaxPayload
      || !payload.StartsWith(Format, StringComparison.Ordinal)) return false;
    bool found = false; int index = Format.Length, entries = 0;
    while (index < payload.Length) {
      if (++entries > MaxTargets) return false;
      int length = 0, digits = 0;
      while (index < payload.Length && payload[index] >= '0' && payload[index] <= '9') {
        if (++digits > 4) return false;
        length = length * 10 + payload[index++] - '0';
      }
      // The check itself steps index past the colon, and at least length characters must remain
      // after it.
      if (digits == 0 || index == payload.Length || payload[index++] != ':' || length > payload.Length - index) return false;
      if (name.Length == length && string.CompareOrdinal(payload, index, name, 0, length) == 0) found = true;
      index += length;
    }
    return found;
  }

  /// <summary>
  /// Only turns a false result true, for a remote player, and only when the original check ran. The
  /// monster flees when its own name is in the list that player's owner published.
  /// </summary>
  private static void AfterFleeCheck(Character target, Character ___m_character, bool __runOriginal, ref bool __result) {
    if (!_enabled || !__runOriginal || __result || !(target is Player player) || ReferenceEquals(player, Player.m_localPlayer)) return;
    try {
      if (!player || !___m_character) return;
      ZNetView view = _characterView(player);
      if (!view || !view.IsValid()) return;
      ZDO zdo = view.GetZDO();
      if (zdo != null && zdo.m_uid != ZDOID.None) __result = ContainsTarget(zdo.GetString(StateHash, ""), ___m_character.m_name);
    } catch (Exception ex) { DisableAfterFailure(ex); }
  }

  /// <summary>
  /// Writes an empty string only while the tracked player still holds the tracked view, that view
  /// still maps to the tracked ZDO with the same id, this peer owns it, and the value is not
  /// already empty.
  /// </summary>
  private static void ClearPublishedSource() {
    if (_player && _view && _zdo != null && _zdo.m_uid == _uid && _uid != ZDOID.None
      && ReferenceEquals(_characterView(_player), _view) && ReferenceEquals(_view.GetZDO(), _zdo)
      && _view.IsValid() && _view.IsOwner() && _zdo.GetString(StateHash, "").Length != 0) _zdo.Set(StateHash, string.Empty);
  }

  /// <summary>
  /// Forgets the source and empties every buffer without touching the ZDO.
  /// </summary>
  private static void ResetSource() {
    _player = null; _seman = null; _view = null; _zdo = null; _uid = ZDOID.None; _payload = string.Empty;
    Current.Clear(); Published.Clear(); Targets.Clear(); Builder.Clear();
  }

  /// <summary>
  /// Turns the feature off for the session: a clear whose own errors are swallowed, a full reset,
  /// then one warning.
  /// </summary>
  private static void DisableAfterFailure(Exception ex) {
    _enabled = false; try { ClearPublishedSource(); } catch {} finally { ResetSource(); } WarnOnce(ex);
  }

  private static void WarnOnce(Exception ex) {
    if (_warned) return;
    _warned = true; LiquidStuckFixPlugin.Log.LogWarning("Bug repellent correction stopped for this session: " + ex.Message);
  }

  private sealed class TargetEntry { internal GameObject Prefab; internal Character Character; internal bool Used; }
}
}
