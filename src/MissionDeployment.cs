/*
 * Carries hideout furniture benefits from mission departure into the mission scene. Harmony
 * transpilers reroute the pinboard's load RPC through StartMission, which encodes the grants into
 * the scene name. They also reroute the RPC's loader call through BeginLoad, which decodes them on
 * each peer. BeginLoad stores a PendingDeployment per runner. The player InitManagers postfix
 * consumes it once the new scene is active.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using Fusion;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace CoolStuffMod;

internal static class MissionDeployment
{
    const string Hideout = "PlayerHideout";
    const string MissionScenePrefix = "csm-mission:";

    /// <summary>
    /// The host is the single-player runner or the shared-mode master client.
    /// </summary>
    static bool IsHost(NetworkRunner runner)
        => runner.IsSinglePlayer || runner.IsSharedModeMasterClient;

    /// <summary>
    /// Bit flags so that any combination fits in one decimal digit from 0 to 7.
    /// </summary>
    [Flags]
    enum Benefits
    {
        None = 0,
        Armor = 1 << 0,
        Supplies = 1 << 1,
        Maintenance = 1 << 2
    }

    /// <summary>
    /// Replaces the pinboard's call to RPC_TriggerLoad; the WorldManager instance arrives as the
    /// first argument.
    /// </summary>
    static void StartMission(WorldManager world, string scene, bool savePlayer)
    {
        var runner = world.Runner;
        var grants = Benefits.None;
        // Grants are only checked by the host, in the hideout, on a prepared runner; otherwise the
        // scene name goes out unchanged.
        if (ModSessions.AllowsContent(runner) && IsHost(runner) && world.loadedMapName == Hideout)
        {
            if (HideoutFurniture.IsPlacedIn(world, ArmorDispenser.NameTerm)) grants |= Benefits.Armor;
            if (HideoutFurniture.IsPlacedIn(world, SupplyCabinet.NameTerm)) grants |= Benefits.Supplies;
            if (HideoutFurniture.IsPlacedIn(world, MaintenanceLocker.NameTerm)) grants |= Benefits.Maintenance;
        }
        world.RPC_TriggerLoad(EncodeScene(scene, grants), savePlayer);
    }

    /// <summary>
    /// Remembers grants, destination and the departure scene's handle.
    /// </summary>
    sealed class PendingDeployment
    {
        internal PendingDeployment(Benefits grants, string destination, int departureHandle)
            => (Grants, this.destination, this.departureHandle) = (grants, destination, departureHandle);

        internal Benefits Grants { get; }

        /// <summary>
        /// The handle check ensures a player initialised while the departure scene is still active
        /// cannot claim the grants.
        /// </summary>
        internal bool Matches(string scene, int handle)
            => scene == destination && handle != departureHandle;

        readonly string destination;
        readonly int departureHandle;
    }

    static void BeginLoad(LoadManager loader, string scene, bool soloLoad)
    {
        // Runs on every peer that receives the load RPC.
        var grants = DecodeScene(scene, out var destination);
        var world = WorldManager.Instance;
        if (world && ModSessions.AllowsContent(world.Runner))
        {
            var runner = world.Runner;
            // Any stale pending deployment from an earlier load is discarded first.
            Deployments.Remove(runner);
            // Non-host peers drop the supply grant, so only the host dispatches supplies.
            if (!IsHost(runner)) grants &= ~Benefits.Supplies;
            if (grants != Benefits.None && world.loadedMapName == Hideout)
            {
                Deployments.Add(runner, new PendingDeployment(grants, destination,
                    SceneManager.GetActiveScene().handle));
            }
        }
        // The decoded destination is loaded even when content is disallowed, so the prefix never
        // reaches the loader.
        loader.TriggerLoad(destination, soloLoad);
    }

    /// <summary>
    /// Entries are keyed weakly by runner and disappear when the runner is collected.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<NetworkRunner, PendingDeployment> Deployments = new();

    /// <summary>
    /// Example: Armor | Maintenance (5) turns "Docks" into "csm-mission:5:Docks".
    /// </summary>
    static string EncodeScene(string scene, Benefits benefits)
        => benefits == Benefits.None ? scene : MissionScenePrefix + ((int)benefits).ToString() + ":" + scene;

    static Benefits DecodeScene(string scene, out string destination)
    {
        destination = scene;
        var prefixLength = MissionScenePrefix.Length;
        // Names too short to hold the prefix, a digit, a colon and a destination are returned
        // unchanged with no grants.
        if (scene == null || scene.Length <= prefixLength + 2 || scene[prefixLength + 1] != ':'
            || !scene.StartsWith(MissionScenePrefix, StringComparison.Ordinal))
            return Benefits.None;
        var grants = (Benefits)(scene[prefixLength] - '0');
        // Non-digit characters give values outside 1 to 7 and are rejected by the mask or None
        // checks, leaving the full string as the destination.
        if (grants == Benefits.None || (grants & ~(Benefits.Armor | Benefits.Supplies | Benefits.Maintenance)) != 0)
            return Benefits.None;
        destination = scene[(prefixLength + 2)..];
        return grants;
    }

    /// <summary>
    /// Lazily rewrites matching call or callvirt instructions into static calls to the named
    /// private method of this class.
    /// </summary>
    static IEnumerable<CodeInstruction> ReplaceCall(IEnumerable<CodeInstruction> instructions,
                                                    MethodInfo original, string replacementName)
    {
        var replacement = typeof(MissionDeployment).GetMethod(replacementName,
            BindingFlags.NonPublic | BindingFlags.Static);
        var replacements = 0;
        foreach (var instruction in instructions)
        {
            if ((instruction.opcode == OpCodes.Call || instruction.opcode == OpCodes.Callvirt)
                && Equals(instruction.operand, original))
            {
                // The replacement is static, so callvirt becomes call; the receiver already on the
                // stack becomes its first argument.
                instruction.opcode = OpCodes.Call;
                instruction.operand = replacement;
                replacements++;
            }
            yield return instruction;
        }
        // This check runs only after the whole stream has been enumerated; zero or several matches
        // throw instead of leaving a half-patched method.
        if (replacements != 1)
            throw new InvalidOperationException($"Expected one call to {original?.Name} for mission-start furniture, found {replacements}.");
    }

    [HarmonyPatch(typeof(Pinboard), "Update")]
    internal static class MissionDeparturePatch
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => ReplaceCall(instructions, typeof(WorldManager).GetMethod("RPC_TriggerLoad"), nameof(StartMission));
    }

    [HarmonyPatch(typeof(WorldManager), "RPC_TriggerLoad")]
    internal static class MissionLoadPatch
    {
        static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => ReplaceCall(instructions, typeof(LoadManager).GetMethod(nameof(LoadManager.TriggerLoad)), nameof(BeginLoad));
    }

    [HarmonyPatch(typeof(FPP_Player), "InitManagers")]
    internal static class GrantBenefitsPatch
    {
        /// <summary>
        /// Only the player with state authority on a prepared runner takes the grants.
        /// </summary>
        static void Postfix(FPP_Player __instance)
        {
            if (!__instance.HasStateAuthority || !ModSessions.AllowsContent(__instance.Runner)
                || !Deployments.TryGetValue(__instance.Runner, out var pending)) return;
            var scene = SceneManager.GetActiveScene();
            // Removing the entry before applying grants means a later InitManagers in the same
            // scene grants nothing.
            if (!pending.Matches(scene.name, scene.handle)
                || !Deployments.Remove(__instance.Runner)) return;
            if ((pending.Grants & Benefits.Armor) != 0) ArmorDispenser.ApplyTo(__instance);
            if ((pending.Grants & Benefits.Maintenance) != 0) MaintenanceLocker.ApplyTo(__instance);
            // Supply shipments are dispatched only by the host.
            if ((pending.Grants & Benefits.Supplies) != 0 && IsHost(__instance.Runner))
            {
                // A supply failure is logged so that the armour and maintenance grants already
                // applied remain in place.
                try
                {
                    SupplyCabinet.Dispatch(__instance.WM);
                }
                catch (Exception error)
                {
                    Debug.LogError($"BetterCrime could not dispatch the Supply Cabinet order: {error}");
                }
            }
        }
    }
}
