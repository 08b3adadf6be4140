/*
 * Speeds up health recovery for the local state-authority player who has learned the skill. A
 * prefix on PlayerHealth checks eligibility and records the damage before the game's own recovery
 * runs. A postfix then lowers the damage further by a fraction of the maximum. A postfix on the
 * armour-damage RPC stores, per runner, a time before which the extra recovery is skipped. Damage
 * counts upward from zero, so lower is healthier.
 */
using System;
using System.Runtime.CompilerServices;
using Fusion;
using HarmonyLib;
using UnityEngine;

namespace CoolStuffMod;

/// <summary>
/// Leaflet: Second Wind.  Adds 0.5 percent of the maximum health per second
/// to the game's natural recovery, paused for five seconds after armour
/// damage.  Only the local state authority applies it.
/// </summary>
internal static class SecondWind
{
    internal const string SkillId = "com.brilarix.coolstuffmod.second-wind";
    internal const float HealthFractionPerSecond = 0.005f;
    internal const float DamageCooldown = 5f;

    /// <summary>
    /// Keeps whichever reduction is larger, the game's or this one, and never goes below zero. For
    /// example, before 40, max 100 and elapsed 0.02 gives 39.9; if the game already reached 39.5,
    /// that lower value stays.
    /// </summary>
    internal static float RemainingDamage(float damageBefore, float damageAfter,
        float maxHealth, float elapsed) =>
        Math.Max(0f, Math.Min(damageAfter,
            damageBefore - maxHealth * HealthFractionPerSecond * elapsed));

    private sealed class ArmorCooldown
    {
        internal double HealAfter;
    }

    /// <summary>
    /// One cooldown per runner, written only where the player has state authority.
    /// </summary>
    private static readonly ConditionalWeakTable<NetworkRunner, ArmorCooldown>
        ArmorCooldowns = new ConditionalWeakTable<NetworkRunner, ArmorCooldown>();

    [HarmonyPatch(typeof(FPP_Player), nameof(FPP_Player.PlayerHealth))]
    internal static class HealPatch
    {
        /// <summary>
        /// A __state of 0 tells the postfix to do nothing. Damage is captured only when it is
        /// strictly between 0 and maxDamage, the player is alive, not resurrecting and not on the
        /// game's regeneration cooldown, and the skill is learned with the armour cooldown over.
        /// </summary>
        private static void Prefix(FPP_Player __instance,
            bool ___healthRegenerationCooldown, bool ___ressurecting,
            out float __state)
        {
            __state = 0f;
            if (___healthRegenerationCooldown || ___ressurecting ||
                __instance.isDead || __instance.damage <= 0f ||
                __instance.damage >= __instance.maxDamage ||
                !__instance.HasStateAuthority) return;

            var runner = __instance.Runner;
            if (!ModSessions.AllowsContent(runner) ||
                __instance.skillManager == null ||
                !__instance.skillManager.CheckIfSkillLearned(SkillId))
                return;
            if (ArmorCooldowns.TryGetValue(runner, out var cooldown) &&
                Time.timeAsDouble < cooldown.HealAfter) return;
            __state = __instance.damage;
        }

        private static void Postfix(FPP_Player __instance,
            bool ___healthRegenerationCooldown, float __state)
        {
            // Rechecked after the original ran, because PlayerHealth may have started the game's
            // cooldown or killed the player during the call.
            if (__state <= 0f || ___healthRegenerationCooldown ||
                __instance.isDead) return;
            // Restore only the supplemental share on the state authority.
            __instance.damage = RemainingDamage(__state, __instance.damage,
                __instance.maxDamage, Time.deltaTime);
        }
    }

    // Armour damage pauses Second Wind for the cooldown.
    [HarmonyPatch(typeof(FPP_Player), nameof(FPP_Player.RPC_DealDamageToArmor))]
    internal static class ArmorDamagePatch
    {
        private static void Prefix(FPP_Player __instance, out float __state)
        {
            // Armour before the RPC, so the postfix can tell whether it actually fell.
            __state = __instance.armorHealth;
        }

        private static void Postfix(FPP_Player __instance, float __state)
        {
            // Only a real drop in armour, on the state authority, restarts the pause; unchanged or
            // raised armour leaves it alone.
            if (__instance.armorHealth >= __state ||
                !__instance.HasStateAuthority ||
                !ModSessions.AllowsContent(__instance.Runner)) return;
            ArmorCooldowns.GetValue(__instance.Runner,
                _ => new ArmorCooldown()).HealAfter =
                Time.timeAsDouble + DamageCooldown;
        }
    }
}
