/*
 * Takes over the game's bonus handling for two mod bonuses, picked out by their name terms.
 * Harmony prefixes on activate and check skip the original method for those terms and let every
 * other term through. The host keeps each bonus's state per runner, saves it to the ES3 cache and
 * publishes it as a boolean session property. Peers read that property instead. Loading bonuses
 * restores the saved values, and victory or a bonus reset clears them. RefreshRoom retries any
 * publication that has not yet reached the room.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Logging;
using ES3Internal;
using Fusion;
using HarmonyLib;
using UnityEngine;

namespace CoolStuffMod;

/// <summary>
/// One host-owned BonusesScreen perk.  These entries are cleared on victory
/// and travel in the room's custom properties so every participant can read
/// them.
/// </summary>
internal sealed class RunCardBonus
{
    private sealed class HostState
    {
        internal bool Active;
        internal bool LastPublished;
        internal float NextPublishTime;

        /// <summary>
        /// True when the local value differs from the last accepted publish or from what the room
        /// now shows. For example, Active and LastPublished both true while the room reads false
        /// still triggers a republish.
        /// </summary>
        internal bool NeedsPublication(bool roomActive) =>
            Active != LastPublished || Active != roomActive;
    }

    private readonly string saveKey;
    private readonly string roomKey;

    private RunCardBonus(string name, string saveKey)
    {
        NameTerm = "com.brilarix.coolstuffmod." + name + ".name";
        roomKey = $"csm.{name}";
        this.saveKey = saveKey;
    }

    internal string NameTerm { get; }
    /// <summary>
    /// Keyed weakly by runner, so each session gets its own state and the table does not keep a
    /// runner alive.
    /// </summary>
    private readonly ConditionalWeakTable<NetworkRunner, HostState> hostStates =
        new ConditionalWeakTable<NetworkRunner, HostState>();

    private static bool IsHost(NetworkRunner runner) =>
        runner.IsSinglePlayer || runner.IsSharedModeMasterClient;

    /// <summary>
    /// Gives true only when the property exists and holds the boolean true. A null dictionary, a
    /// missing key or a non-bool value all read as false.
    /// </summary>
    private bool ReadRoom(NetworkRunner runner)
    {
        var properties = runner.SessionInfo.Properties;
        return properties != null
            && properties.TryGetValue(roomKey, out var property)
            && property.PropertyValue is bool value && value;
    }

    /// <summary>
    /// The ternary binds after the &amp;&amp;. A host with stored state uses that state. A peer, or
    /// a host that has no state yet, falls back to the room property, which single-player never
    /// reads, so single-player without state reports false.
    /// </summary>
    internal bool IsActive(NetworkRunner runner) =>
        ModSessions.AllowsContent(runner)
        && (IsHost(runner) && hostStates.TryGetValue(runner, out var state)
            ? state.Active
            : !runner.IsSinglePlayer && ReadRoom(runner));

    /// <summary>
    /// Each call is throttled per bonus by NextPublishTime. While the room disagrees, at most one
    /// update per second is sent for each bonus.
    /// </summary>
    internal static void RefreshRoom(NetworkRunner runner)
    {
        foreach (var bonus in Bonuses)
            bonus.Publish(runner);
    }

    private void Publish(NetworkRunner runner)
    {
        // Publishes only as shared-mode master client, only once state exists, and only after the
        // throttle time has passed and the room or last publish differs.
        if (!runner.IsSharedModeMasterClient ||
            !hostStates.TryGetValue(runner, out var state) ||
            Time.unscaledTime < state.NextPublishTime ||
            !state.NeedsPublication(ReadRoom(runner))) return;

        // If the room rejects the update, try again a second later.
        state.NextPublishTime = Time.unscaledTime + 1f;
        // LastPublished is recorded only when UpdateCustomProperties reports success. A rejected
        // update leaves NeedsPublication true for the retry.
        if (runner.SessionInfo.UpdateCustomProperties(new Dictionary<string, SessionProperty>
            {
                [roomKey] = state.Active
            })) state.LastPublished = state.Active;
    }

    private void SetHostState(NetworkRunner runner, bool active)
    {
        var state = hostStates.GetValue(runner, _ => new HostState());
        state.Active = active;
        // Zeroing the throttle lets a fresh change publish at once instead of waiting out a
        // pending retry.
        state.NextPublishTime = 0f;
        Publish(runner);
    }

    private void SaveHostState(NetworkRunner runner, bool active)
    {
        // Written under saveKey in the ES3 cache location, which is the same key and location
        // RestorePatch loads from.
        ES3.Save(saveKey, active, new ES3Settings(ES3.Location.Cache));
        SetHostState(runner, active);
    }

    private static void ClearHostState(NetworkRunner runner)
    {
        // Only inactive-to-active entries are rewritten, so bonuses that are already off are
        // neither saved nor republished.
        if (!ModSessions.AllowsContent(runner) || !IsHost(runner)) return;
        foreach (var bonus in Bonuses)
            if (bonus.IsActive(runner))
                bonus.SaveHostState(runner, false);
    }

    private static RunCardBonus Find(string nameTerm)
    {
        foreach (var bonus in Bonuses)
            if (bonus.NameTerm == nameTerm) return bonus;
        return null;
    }

    /// <summary>
    /// Room keys become "csm.tool-care" and "csm.circuit-breaker"; name terms follow the same
    /// pattern under the mod prefix.
    /// </summary>
    internal static readonly RunCardBonus ToolCare =
        new RunCardBonus("tool-care", "CoolStuffMod.ToolCare");
    internal static readonly RunCardBonus CircuitBreaker =
        new RunCardBonus("circuit-breaker", "CoolStuffMod.CircuitBreaker");
    private static readonly RunCardBonus[] Bonuses = { ToolCare, CircuitBreaker };

    [HarmonyPatch(typeof(BonusesManager), nameof(BonusesManager.ActivateBonus))]
    internal static class ActivatePatch
    {
        /// <summary>
        /// For a matching term the original is always skipped, even on peers or when the bonus is
        /// already active. When __1 is true and the host activates a bonus, 10 world XP is added
        /// once.
        /// </summary>
        private static bool Prefix(BonusesManager __instance, string __0,
            ref bool __1)
        {
            var bonus = Find(__0);
            if (bonus == null) return true;
            var runner = __instance.Runner;
            // Only the host activates these entries; peers grant no XP.
            if (ModSessions.AllowsContent(runner) && IsHost(runner) &&
                __instance.HasStateAuthority && !bonus.IsActive(runner))
            {
                bonus.SaveHostState(runner, true);
                if (__1) WorldManager.Instance.gainedWorldXP += 10f;
            }
            return false;
        }
    }

    [HarmonyPatch(typeof(BonusesManager), nameof(BonusesManager.CheckIfBonusActive))]
    internal static class CheckActivePatch
    {
        /// <summary>
        /// Matching terms answer from IsActive; all other terms run the game's own check.
        /// </summary>
        private static bool Prefix(BonusesManager __instance, string __0,
            ref bool __result)
        {
            var bonus = Find(__0);
            if (bonus == null) return true;
            __result = bonus.IsActive(__instance.Runner);
            return false;
        }
    }

    [HarmonyPatch(typeof(BonusesManager), nameof(BonusesManager.LoadBonuses))]
    internal static class RestorePatch
    {
        private static void Postfix(BonusesManager __instance)
        {
            var runner = __instance.Runner;
            if (!ModSessions.AllowsContent(runner) || !IsHost(runner) ||
                !__instance.HasStateAuthority) return;
            var settings = new ES3Settings(ES3.Location.Cache);
            // Each bonus is loaded with a default of false, so a missing key switches the bonus
            // off rather than leaving older state in place.
            foreach (var bonus in Bonuses)
                bonus.SetHostState(runner,
                    ES3.Load(bonus.saveKey, false, settings));
        }
    }

    [HarmonyPatch(typeof(VictoryManager), nameof(VictoryManager.Activate))]
    internal static class RunEndPatch
    {
        private static void Postfix(VictoryManager __instance) =>
            ClearHostState(__instance.Runner);
    }

    [HarmonyPatch(typeof(BonusesManager), nameof(BonusesManager.ResetBonuses))]
    internal static class ResetPatch
    {
        private static void Postfix(BonusesManager __instance) =>
            ClearHostState(__instance.Runner);
    }
}
