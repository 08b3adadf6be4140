/*
 * Builds the mod's content templates (skill leaflets, hideout furniture and golden cards) under a
 * hidden, inactive root during Awake, then leaves a runner component that installs the Harmony
 * patches on Start and calls Tick every frame. The patches route session start-up through
 * PrepareSession so content is registered before Fusion connects, register the mod skills when a
 * save loads, add mod items to loot rolls, answer localization lookups for the mod's terms and
 * serve held props that Resources.Load cannot find. Patches and Cards reach the content through
 * the static instance, which is set only after every template was built and is cleared again by
 * RemovePatches. Tick does nothing until the local player is fully spawned with state authority;
 * solo and shared-mode master clients then maintain the store and devices, while other co-op
 * clients only refresh their slot capacity. The file ends with the cube-based model builder used
 * for the Field Gear Rack.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using BepInEx;
using Fusion;
using HarmonyLib;
using I2.Loc;
using UnityEngine;

namespace CoolStuffMod
{
    /// <summary>
    /// Entry point loaded by BepInEx; it owns every template and the Harmony instance, and each
    /// nested patch class reads them through the static instance.
    /// </summary>
    [BepInPlugin(PluginId, PluginName, PluginVersion)]
    public sealed class FieldConditioningPlugin : BaseUnityPlugin
    {
        private const string PluginId = "com.brilarix.coolstuffmod";
        internal const string PluginName = "BetterCrime";
        private const string PluginVersion = "0.10.1";
        /// <summary>
        /// Skill ids are made by appending a suffix to PluginId, so they share the plugin's own
        /// prefix.
        /// </summary>
        internal const string FieldConditioningSkillId = PluginId + ".field-conditioning";
        internal const string BackpackerSkillId = PluginId + ".backpacker-ii";
        /// <summary>
        /// Passed as the prerequisiteId of the Backpacker II leaflet.
        /// </summary>
        internal const string BackpackerPrerequisite = "backpackerSkill";
        /// <summary>
        /// Used both in the leaflet's description text and as the stamina amount handed to the
        /// leaflet, so the two cannot drift apart.
        /// </summary>
        internal const int FieldConditioningStamina = 5;
        internal const int BackpackerSlotBonus = 1;
        /// <summary>
        /// Assigned only at the end of a successful Awake; every patch and the Cards property
        /// dereference it.
        /// </summary>
        private static FieldConditioningPlugin instance;

        private SkillLeaflet[] leaflets;
        private HideoutFurniture[] furnishings;
        private GoldenCard[] cards;
        /// <summary>
        /// Reads through the static instance, so it can only be used after Awake has completed.
        /// </summary>
        internal static IReadOnlyList<GoldenCard> Cards => instance.cards;
        private Harmony harmony;
        /// <summary>
        /// Remembers the last local player so the "player is ready" message is logged once per
        /// player object instead of every frame.
        /// </summary>
        private FPP_Player lastObservedPlayer;
        /// <summary>
        /// This field and the next cache the last guest refresh, letting RefreshGuestSlots skip
        /// work until the player or the furniture slot bonus changes.
        /// </summary>
        private FPP_Player lastRefreshedGuest;
        private int lastFurnitureSlotBonus;
        /// <summary>
        /// Unscaled time before which RefreshStore will not search for the store again.
        /// </summary>
        private float nextStoreCheck;

        private void Awake()
        {
            try
            {
                // The runner root is hidden and survives scene loads, so Tick and OnDestroy follow
                // the whole game session rather than one scene.
                var root = new GameObject("BetterCrime runner") { hideFlags = HideFlags.HideAndDontSave };
                DontDestroyOnLoad(root);
                var prefabRoot = new GameObject("BetterCrime prefab templates");
                // The templates root is deactivated before any template is parented under it, so
                // every template stays inactive in the hierarchy and never appears as a live scene
                // object.
                prefabRoot.SetActive(false);
                prefabRoot.transform.SetParent(root.transform, false);
                var fieldConditioning = new SkillLeaflet(prefabRoot.transform, Logger,
                    FieldConditioningSkillId, "Field Conditioning",
                    $"+{FieldConditioningStamina} maximum stamina", "CoolStuffMod.FieldConditioning.png",
                    "CoolStuffMod_FieldConditioningLeaflet", 6697382455916195841L,
                    "58a4ef02-94bb-4646-a700-642c3eeeca05", FieldConditioningStamina);
                var backpacker = new SkillLeaflet(prefabRoot.transform, Logger,
                    BackpackerSkillId, "Backpacker II",
                    $"+{BackpackerSlotBonus} inventory slot", "CoolStuffMod.BackpackerII.png",
                    "CoolStuffMod_BackpackerIILeaflet", 6697382455916195842L,
                    "ecfc94ab-95aa-4a86-8747-52ad620ed655", slots: BackpackerSlotBonus,
                    prerequisiteId: BackpackerPrerequisite);
                var secondWind = new SkillLeaflet(prefabRoot.transform, Logger,
                    SecondWind.SkillId, "Second Wind",
                    "Recover 0.5% of maximum health per second after 5 seconds without taking damage.",
                    "CoolStuffMod.SecondWind.png", "CoolStuffMod_SecondWindLeaflet",
                    6697382455916195847L, "d1060fd0-408f-4804-9e42-523d7ba0c7e5");
                var steadyHands = new SkillLeaflet(prefabRoot.transform, Logger,
                    SteadyHands.SkillId, "Steady Hands",
                    "Shows a rough zone when picking locks and gives earlier audio and visual cues on mechanical safes.",
                    "CoolStuffMod.SteadyHands.png", "CoolStuffMod_SteadyHandsLeaflet",
                    6697382455916195848L, "9cf32851-6f61-4e7a-a8bc-4f8e0c82dd97");
                // All four leaflets are registered into each save by LoadSkillsPatch and offered
                // by SkillMagazineLootPatch; the array order is also the order EnglishTextPatch
                // and LoadHandProp search.
                leaflets = new[] { fieldConditioning, backpacker, secondWind, steadyHands };
                // The first entry is the probe InstallPatches uses to test the text hook.
                furnishings = new[]
                {
                    FieldGearRack.Create(prefabRoot.transform),
                    ArmorDispenser.Create(prefabRoot.transform),
                    SupplyCabinet.Create(prefabRoot.transform),
                    MaintenanceLocker.Create(prefabRoot.transform)
                };
                cards = new[]
                {
                    new GoldenCard(prefabRoot.transform, RunCardBonus.ToolCare,
                        "Tool Care Golden Card", "25% less tool durability loss",
                        "CoolStuffMod.ToolCareCard.png", "CoolStuffMod_ToolCareCard",
                        6697382455916195845L, "6e6366b0-bc3e-4297-b07a-87a7c0ab49dc"),
                    new GoldenCard(prefabRoot.transform, RunCardBonus.CircuitBreaker,
                        "Circuit Breaker Golden Card",
                        "+1 electronic lock attempt and a first-fuse hint",
                        "CoolStuffMod.CircuitBreakerCard.png", "CoolStuffMod_CircuitBreakerCard",
                        6697382455916195849L, "d7461ee8-0b79-4e98-b294-de0dc3684575")
                };
                // Set only after all templates were built, so an exception above leaves instance
                // null and no runner is created.
                instance = this;
                // Adding the runner last means InstallPatches and Tick can never run on half-built
                // content.
                root.AddComponent<CoolStuffRunner>().Plugin = this;
            }
            catch (Exception error)
            {
                Logger.LogError($"Could not start {PluginName}: {error}");
                // Disabling the plugin here is the only failure handling; no runner exists, so no
                // patches are installed.
                enabled = false;
            }
        }

        /// <summary>
        /// Called once from the runner's Start; its result becomes the runner's enabled flag, so a
        /// false return also stops Tick.
        /// </summary>
        internal bool InstallPatches()
        {
            try
            {
                harmony = new Harmony(PluginId);
                // Each patch class is processed on its own; the first one that throws jumps to the
                // catch, which unpatches everything already applied.
                foreach (Type patch in new[]
                {
                    typeof(GameStartupPatch),
                    typeof(FusionStartupPatch), typeof(LoadSkillsPatch), typeof(LearnSkillPatch),
                    typeof(SkillMagazineLootPatch), typeof(EnglishTextPatch),
                    typeof(HeldLeafletPatch), typeof(InventoryCapacity),
                    typeof(HideoutFurniture.PurchaseCountPatch),
                    typeof(HideoutFurniture.OrderPatch),
                    typeof(MissionDeployment.MissionDeparturePatch),
                    typeof(MissionDeployment.MissionLoadPatch),
                    typeof(MissionDeployment.GrantBenefitsPatch),
                    typeof(RunCardBonus.ActivatePatch),
                    typeof(RunCardBonus.CheckActivePatch),
                    typeof(RunCardBonus.RestorePatch),
                    typeof(RunCardBonus.RunEndPatch),
                    typeof(RunCardBonus.ResetPatch),
                    typeof(ToolCareBonus), typeof(GoldenCardBonusesPanel.SpawnPatch),
                    typeof(GoldenCardBonusesPanel.RefreshPatch),
                    typeof(CircuitBreaker.SetAttemptsPatch),
                    typeof(CircuitBreaker.FailedAttemptPatch),
                    typeof(CircuitBreaker.FirstFusePatch),
                    typeof(SecondWind.HealPatch), typeof(SecondWind.ArmorDamagePatch),
                    typeof(SteadyHands.BasicLockPatch), typeof(SteadyHands.AdvancedLockPatch),
                    typeof(SteadyHands.SafeStartPatch), typeof(SteadyHands.SafeVisualPatch),
                    typeof(SteadyHands.SafeAudioPatch)
                })
                {
                    harmony.CreateClassProcessor(patch).Patch();
                }
                // Confirms the start-up transpiler really attached to each of the three menu
                // coroutines; a missing owner throws and rolls back every patch.
                foreach (MethodBase method in GameStartupPatch.TargetMethods())
                {
                    if (Harmony.GetPatchInfo(method)?.Owners.Contains(PluginId) != true)
                    {
                        throw new InvalidOperationException("The session hook did not attach to " + method.DeclaringType?.Name + ".");
                    }
                }
                // Calls GetTranslation through reflection with the first furniture's name term;
                // when EnglishTextPatch is active the prefix answers with the furniture's display
                // name.
                var translationMethod = typeof(LocalizationManager).GetMethod("GetTranslation");
                var testFurniture = furnishings[0];
                var testTranslation = translationMethod?.Invoke(null,
                    new object[] { testFurniture.NameTerm, true, 0, true, false, null, null, true });
                // A mismatch only logs a warning: the session hooks stay installed and the method
                // still returns true.
                if (Equals(testTranslation, testFurniture.DisplayName))
                {
                    Logger.LogInfo(PluginName + " " + PluginVersion + " verified its live text hook and attached the session hooks.");
                }
                else
                {
                    Logger.LogWarning(PluginName + " " + PluginVersion + " attached the session hooks, but the live text hook did not run.");
                }
                return true;
            }
            catch (Exception error)
            {
                // Rolls back any partial patching and clears instance before reporting failure, so
                // the runner disables itself.
                RemovePatches();
                Logger.LogError($"Could not install {PluginName} patches: {error}");
                return false;
            }
        }

        /// <summary>
        /// Runs every frame from the runner's Update; most of the work below is gated to one role
        /// of the session.
        /// </summary>
        internal void Tick()
        {
            var world = WorldManager.Instance;
            // Unity's bool conversion also treats destroyed objects as missing.
            if (!world) return;
            var player = world.localPlayer;
            // Waits until the local player has initialized managers, is spawned and ready, and
            // holds state authority.
            if (!player || !player.initializedManagers || !player.spawnedAndReady || !player.HasStateAuthority)
            {
                return;
            }
            // Checked every tick, so the mod's per-frame work stops as soon as the session no
            // longer allows the content.
            bool allowed = ModSessions.AllowsContent(player.Runner);
            if (lastObservedPlayer != player)
            {
                lastObservedPlayer = player;
                Logger.LogInfo($"Local {player.Runner.GameMode} player is ready. Mod prefabs registered: {allowed}.");
            }
            if (!allowed) return;

            // Runs on every client in an allowed session, before the split by role.
            RunCardBonus.RefreshRoom(player.Runner);
            // Co-op clients that are neither solo nor the shared-mode master client only keep
            // their slot capacity in sync and stop here.
            if (!player.Runner.IsSinglePlayer && !player.Runner.IsSharedModeMasterClient)
            {
                RefreshGuestSlots(player, world.furnitureManager);
                return;
            }
            // Reached only in solo or as the shared-mode master client; the store is skipped while
            // the player is dead, but devices are still boosted.
            CircuitBreaker.BoostInitializedDevices(world);
            if (player.isDead) return;
            RefreshStore(player.Runner);
        }

        /// <summary>
        /// Works even if InstallPatches never created harmony, and clears instance only when it
        /// still refers to this plugin.
        /// </summary>
        internal void RemovePatches()
        {
            harmony?.UnpatchAll(harmony.Id);
            if (instance == this) instance = null;
        }

        private void RefreshStore(NetworkRunner runner)
        {
            // Searches for the store at most once per second of unscaled time, so pausing through
            // timeScale does not stop it; a check at 10.2 s sets the next one to 11.2 s.
            if (Time.unscaledTime < nextStoreCheck) return;
            nextStoreCheck = Time.unscaledTime + 1f;
            var store = FindObjectOfType<FurnitureWebsite>();
            if (!store) return;
            // Each furniture has its own try block, so one failing entry does not keep the others
            // out of the store; AddStoreEntry returns true only when it added an entry, which is
            // what gets logged.
            foreach (var furniture in furnishings)
            {
                try
                {
                    if (furniture.AddStoreEntry(store, runner))
                        Logger.LogInfo("Added the " + furniture.DisplayName + " to the furniture store.");
                }
                catch (Exception error)
                {
                    Logger.LogError($"Could not add the {furniture.DisplayName} store entry: {error}");
                }
            }
        }

        private void RefreshGuestSlots(FPP_Player player, FurnitureManager manager)
        {
            // Waits until the furniture manager's network object is valid and its bonuses have
            // loaded, so the slot bonus read below is final.
            if (!manager || !manager.Object || !manager.Object.IsValid || !manager.loadedBonuses) return;
            int expected = manager.extraItemSlots;
            // Skips the work while both the player object and the furniture slot bonus are
            // unchanged since the last refresh.
            if (lastRefreshedGuest == player && lastFurnitureSlotBonus == expected) return;

            // Calls CheckSlots only when the capacity InventoryCapacity computes for this bonus
            // exceeds the current slot list; a smaller capacity never triggers it here.
            if (InventoryCapacity.CurrentCapacity(player.inventory, expected) > player.inventory.itemSlots.Count)
                player.inventory.CheckSlots(false);
            lastRefreshedGuest = player;
            lastFurnitureSlotBonus = expected;
        }

        /// <summary>
        /// Shared by GameStartupPatch and FusionStartupPatch; a non-null error tells the caller to
        /// return that failed task instead of starting Fusion.
        /// </summary>
        private static void PrepareSession(NetworkRunner runner, ref StartGameArgs args, out Task<StartGameResult> error)
        {
            error = null;
            // Only Single and Shared starts are prepared, and a runner that ModSessions already
            // reports as prepared is left alone.
            if ((args.GameMode != GameMode.Single && args.GameMode != GameMode.Shared) || ModSessions.IsPrepared(runner))
            {
                return;
            }
            instance.Logger.LogInfo($"Preparing {PluginName} content before Fusion starts {args.GameMode}.");
            try
            {
                // Prepare may rewrite args through the ref; a null session name is logged as Solo,
                // otherwise it is the compatibility ID of a private co-op room.
                string sessionName = ModSessions.Prepare(runner, ref args, instance.leaflets,
                    instance.furnishings, instance.cards);
                instance.Logger.LogInfo(sessionName == null
                    ? "Registered all BetterCrime prefabs for Solo."
                    : "Registered all BetterCrime prefabs for a private co-op room. Compatibility ID: " + sessionName + ".");
            }
            catch (Exception failure)
            {
                instance.Logger.LogError($"Could not prepare {PluginName}'s prefabs before connecting: {failure}");
                // StartGameResult's failure constructor is non-public, so reflection builds a
                // result with IncompatibleConfiguration and the exception message, wrapped in an
                // already-completed task.
                var startFailed = typeof(StartGameResult).GetConstructor(
                    BindingFlags.Instance | BindingFlags.NonPublic, null,
                    new[] { typeof(ShutdownReason), typeof(string), typeof(string) }, null);
                error = Task.FromResult((StartGameResult)startFailed.Invoke(
                    new object[] { ShutdownReason.IncompatibleConfiguration, failure.Message, null }));
            }
        }

        /// <summary>
        /// Redirects the NetworkRunner.StartGame call inside the MainMenu
        /// start coroutines so that Solo and Shared starts register the
        /// mod prefabs before Fusion connects.
        /// </summary>
        [HarmonyPatch]
        private static class GameStartupPatch
        {
            /// <summary>
            /// Each coroutine body lives in its iterator's state machine, so the patch targets that
            /// type's MoveNext; a missing method throws, which aborts InstallPatches and rolls it
            /// back. InstallPatches also calls this again to verify ownership.
            /// </summary>
            [HarmonyTargetMethods]
            internal static IEnumerable<MethodBase> TargetMethods()
            {
                foreach (string methodName in new[]
                {
                    "PlaySinglePlayer", "PlayOnline", "JoinSession"
                })
                {
                    var method = typeof(MainMenu).GetMethod(methodName);
                    var stateMachine = method?.GetCustomAttribute<IteratorStateMachineAttribute>();
                    var moveNext = stateMachine?.StateMachineType.GetMethod("MoveNext",
                        BindingFlags.Instance | BindingFlags.NonPublic);
                    if (moveNext == null)
                        throw new InvalidOperationException($"Could not locate the game startup coroutine {methodName}.");
                    yield return moveNext;
                }
            }

            /// <summary>
            /// Single throws unless exactly one callvirt to StartGame(StartGameArgs) exists in the
            /// coroutine, so an unexpected layout fails the install instead of patching the wrong
            /// call.
            /// </summary>
            [HarmonyTranspiler]
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                var original = typeof(NetworkRunner).GetMethod("StartGame",
                    new[] { typeof(StartGameArgs) });
                var replacement = typeof(GameStartupPatch).GetMethod(nameof(StartSession),
                    BindingFlags.NonPublic | BindingFlags.Static);
                var result = instructions.ToList();
                var call = result.Single(instruction =>
                    instruction.opcode == OpCodes.Callvirt &&
                    Equals(instruction.operand, original));
                // The runner and args already on the stack become StartSession's two parameters;
                // the opcode changes to call because the replacement is static.
                call.opcode = OpCodes.Call;
                call.operand = replacement;
                return result;
            }

            /// <summary>
            /// PrepareSession may modify this local copy of args, and the modified copy is what
            /// reaches StartGame. StartGame is also prefixed by FusionStartupPatch, so
            /// PrepareSession can be entered twice for one start and relies on its IsPrepared check
            /// there.
            /// </summary>
            private static Task<StartGameResult> StartSession(NetworkRunner runner, StartGameArgs args)
            {
                PrepareSession(runner, ref args, out var preparationError);
                return preparationError ?? runner.StartGame(args);
            }
        }

        /// <summary>
        /// Prepares the session before Fusion starts it, and returns the
        /// preparation failure instead of starting when it fails.
        /// </summary>
        [HarmonyPatch(typeof(NetworkRunner), nameof(NetworkRunner.StartGame))]
        private static class FusionStartupPatch
        {
            /// <summary>
            /// __0 binds StartGame's first argument by position; returning false skips the original
            /// and hands the preparation failure back as the result.
            /// </summary>
            private static bool Prefix(NetworkRunner __instance, ref StartGameArgs __0,
                ref Task<StartGameResult> __result)
            {
                PrepareSession(__instance, ref __0, out var preparationError);
                if (preparationError == null) return true;
                __result = preparationError;
                return false;
            }
        }

        [HarmonyPatch(typeof(PlayerSkills), nameof(PlayerSkills.LoadSkills))]
        private static class LoadSkillsPatch
        {
            /// <summary>
            /// Before the save's skills load, each mod leaflet registers its skill, but only for
            /// the state-authority player in a session that allows the content; each leaflet has
            /// its own try block, so one failure does not block the rest.
            /// </summary>
            private static void Prefix(PlayerSkills __instance)
            {
                var player = __instance.player;
                if (!player || !ModSessions.AllowsContent(player.Runner) ||
                    !player.HasStateAuthority)
                    return;

                foreach (var leaflet in instance.leaflets)
                {
                    try { leaflet.RegisterSkill(__instance); }
                    catch (Exception error)
                    {
                        instance.Logger.LogError($"Could not register {leaflet.DisplayName} for this save: {error}");
                    }
                }
            }
        }

        [HarmonyPatch(typeof(PlayerSkills), nameof(PlayerSkills.LearnSkill))]
        private static class LearnSkillPatch
        {
            /// <summary>
            /// Captures maximum stamina before learning only for Field Conditioning, so the postfix
            /// can log the before and after values; for other skills the state stays null.
            /// </summary>
            private static void Prefix(PlayerSkills __instance, string __0, out float? __state)
            {
                __state = __0 == FieldConditioningSkillId ? __instance.player.maxStamina : (float?)null;
            }

            private static void Postfix(PlayerSkills __instance, string __0, float? __state)
            {
                if (__state.HasValue)
                {
                    instance.Logger.LogInfo(
                        $"Learned Field Conditioning. Maximum stamina: {__state.Value} -> {__instance.player.maxStamina}.");
                }
                if (__0 == BackpackerSkillId)
                {
                    instance.Logger.LogInfo(
                        $"Learned Backpacker II. Inventory slots: {__instance.inventory.itemSlots.Count}.");
                }
            }
        }

        [HarmonyPatch(typeof(ExtraItemSpawner), nameof(ExtraItemSpawner.SpawnItem))]
        private static class SkillMagazineLootPatch
        {
            /// <summary>
            /// Temporarily widens randomItems for this one spawn: the original list is kept in
            /// __state and a copy is made on the first addition, so the original list itself is
            /// never modified. A null __state means nothing was changed.
            /// </summary>
            private static void Prefix(ExtraItemSpawner __instance,
                out List<NetworkObject> __state)
            {
                __state = null;
                if ((!__instance.isSkillMagazine && !__instance.isGoldenCard) ||
                    !__instance.HasStateAuthority ||
                    !ModSessions.AllowsContent(__instance.Runner) ||
                    __instance.randomItems == null)
                {
                    return;
                }
                // Golden-card spawners get each registered card whose bonus is not already active
                // in this runner and that is not already in the list; the magazine branch is
                // skipped.
                if (__instance.isGoldenCard)
                {
                    foreach (var card in instance.cards)
                    {
                        var registeredCard = card.GetRegistered(__instance.Runner);
                        if (registeredCard && !card.Bonus.IsActive(__instance.Runner) &&
                            !__instance.randomItems.Contains(registeredCard))
                        {
                            if (__state == null)
                            {
                                __state = __instance.randomItems;
                                __instance.randomItems =
                                    new List<NetworkObject>(__state);
                            }
                            __instance.randomItems.Add(registeredCard);
                        }
                    }
                    return;
                }
                var world = WorldManager.Instance;
                if (!world || !world.localPlayer || !world.localPlayer.skillManager) return;
                var skillManager = world.localPlayer.skillManager;
                // True when any active player other than the local one is in the session.
                bool sharedWorld = __instance.Runner.ActivePlayers.Any(player => player !=
                    __instance.Runner.LocalPlayer);
                foreach (var leaflet in instance.leaflets)
                {
                    // Alone, the local player's learned skills are excluded from the roll; with
                    // other players present every mod leaflet is offered, because the learned
                    // check only covers the local player.
                    if (sharedWorld || !skillManager.CheckIfSkillLearned(leaflet.SkillId))
                    {
                        var knowledge = leaflet.GetRegisteredLeaflet(__instance.Runner);
                        if (knowledge && !__instance.randomItems.Contains(knowledge))
                        {
                            if (__state == null)
                            {
                                __state = __instance.randomItems;
                                __instance.randomItems = new List<NetworkObject>(__state);
                            }
                            __instance.randomItems.Add(knowledge);
                        }
                    }
                }
            }

            /// <summary>
            /// As a finalizer it runs even when SpawnItem throws, so the spawner always gets its
            /// original list back.
            /// </summary>
            private static void Finalizer(ExtraItemSpawner __instance,
                List<NetworkObject> __state)
            {
                if (__state != null)
                {
                    __instance.randomItems = __state;
                }
            }
        }

        /// <summary>
        /// Supplies the English text for this mod's terms directly,
        /// without adding them to I2's language sources.
        /// </summary>
        [HarmonyPatch(typeof(LocalizationManager), nameof(LocalizationManager.GetTranslation))]
        private static class EnglishTextPatch
        {
            /// <summary>
            /// Returning false skips I2's own lookup. Terms are matched in order, cards first, then
            /// furniture, then leaflets, and the first match wins; anything unmatched returns true
            /// and runs the normal translation.
            /// </summary>
            private static bool Prefix(string __0, ref string __result)
            {
                foreach (var card in instance.cards)
                {
                    if (__0 == card.Bonus.NameTerm)
                    {
                        __result = card.DisplayName;
                        return false;
                    }
                }
                foreach (var furniture in instance.furnishings)
                {
                    if (__0 == furniture.NameTerm)
                    {
                        __result = furniture.DisplayName;
                        return false;
                    }
                    if (__0 == furniture.DescriptionTerm)
                    {
                        __result = furniture.Description;
                        return false;
                    }
                }
                foreach (var leaflet in instance.leaflets)
                {
                    if (__0 == leaflet.SkillNameTerm)
                    {
                        __result = leaflet.DisplayName;
                        return false;
                    }
                    if (__0 == leaflet.BonusTerm)
                    {
                        __result = leaflet.BonusDescription;
                        return false;
                    }
                    if (__0 == leaflet.LeafletNameTerm)
                    {
                        // The held item's name is the skill name plus " Leaflet", so "Second Wind"
                        // becomes "Second Wind Leaflet".
                        __result = leaflet.DisplayName + " Leaflet";
                        return false;
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// SpawnHandLoot loads held props through Resources.Load, which
        /// cannot find this mod's templates, so the call is redirected to
        /// return the mod's held objects first.
        /// </summary>
        [HarmonyPatch(typeof(WeaponManager), "SpawnHandLoot")]
        private static class HeldLeafletPatch
        {
            private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            {
                // Selects the generic Resources.Load<T>(string) definition and closes it over
                // GameObject, matching the exact call SpawnHandLoot makes.
                var original = typeof(Resources).GetMethods(BindingFlags.Public | BindingFlags.Static)
                    .Single(method => method.Name == nameof(Resources.Load) &&
                        method.IsGenericMethodDefinition && method.GetParameters().Length == 1)
                    .MakeGenericMethod(typeof(GameObject));
                var replacement = typeof(HeldLeafletPatch)
                    .GetMethod(nameof(LoadHandProp), BindingFlags.NonPublic | BindingFlags.Static);
                var result = instructions.ToList();
                var call = result.Single(instruction =>
                    instruction.opcode == OpCodes.Call &&
                    Equals(instruction.operand, original));
                // Only the operand changes, because both the original and LoadHandProp are static
                // calls taking the path string.
                call.operand = replacement;
                return result;
            }

            /// <summary>
            /// Returns a mod held object when the path matches a card's or leaflet's held path, and
            /// otherwise defers to the normal Resources.Load.
            /// </summary>
            private static GameObject LoadHandProp(string path)
            {
                foreach (var card in instance.cards)
                {
                    if (path == card.HeldPrefabPath) return card.HeldCard;
                }
                foreach (var leaflet in instance.leaflets)
                {
                    if (path == leaflet.HeldPrefabPath) return leaflet.HeldLeaflet;
                }
                return Resources.Load<GameObject>(path);
            }
        }
    }

    /// <summary>
    /// Lives on the hidden root created in Awake, which gives the plugin its patch install,
    /// per-frame tick and teardown.
    /// </summary>
    internal sealed class CoolStuffRunner : MonoBehaviour
    {
        internal FieldConditioningPlugin Plugin { get; set; }

        /// <summary>
        /// Start runs after Awake has assigned Plugin; a failed install disables the component,
        /// which stops Update from calling Tick.
        /// </summary>
        private void Start() => enabled = Plugin.InstallPatches();
        private void Update() => Plugin.Tick();
        /// <summary>
        /// Plugin can be null if the component is destroyed before Awake assigns it.
        /// </summary>
        private void OnDestroy() => Plugin?.RemovePatches();
    }

    internal static class FieldGearRack
    {
        internal const int SlotBonus = 1;
        internal const int PurchaseLimit = 1;

        /// <summary>
        /// Builds the rack's furniture with its purchase limit, GearRackModel.Apply as the model
        /// builder and SlotBonus as its itemSlots bonus.
        /// </summary>
        internal static HideoutFurniture Create(Transform templates) => new HideoutFurniture(
            templates, "com.brilarix.coolstuffmod.field-gear-rack", "Field Gear Rack",
            "+1 inventory slot while this rack is in your hideout. Applies when furniture bonuses are loaded.",
            1500, PurchaseLimit, 6697382455916195843L,
            "8a680657-3a62-4bc6-8cec-1dde9fe1046a", "CoolStuffMod.FieldGearRack.png",
            GearRackModel.Apply, itemSlots: SlotBonus);
    }

    /// <summary>
    /// Replaces a source furniture's look with cube parts, keeping the real model and its placement
    /// shadow in step, with the shadow drawn in a private copy of its preview material.
    /// </summary>
    internal sealed class FurnitureModel
    {
        private readonly GameObject model, shadow;
        private readonly Material originalMaterial, previewMaterial;
        private readonly Mesh cube;

        internal FurnitureModel(GameObject model, GameObject shadow)
        {
            this.model = model;
            this.shadow = shadow;
            var renderers = model.GetComponentsInChildren<MeshRenderer>(true);
            // Takes the first renderer that has a material; if none has one, originalMaterial
            // stays null and the check below throws.
            originalMaterial = Array.Find(renderers, renderer => renderer.sharedMaterial)?.sharedMaterial;
            var sourceShadow = shadow.GetComponent<FurnitureShadow>();
            if (!sourceShadow || !sourceShadow.shadowMat || !originalMaterial)
            {
                throw new InvalidOperationException(model.name + " has no compatible model or preview material.");
            }
            // These colliders and renderers are source scaffolding. Only
            // the deliberately added visual/collider objects are live.
            foreach (var collider in model.GetComponentsInChildren<Collider>(true)) collider.enabled = false;
            // The source renderers are forced off rather than destroyed, so only the parts added
            // later are visible.
            foreach (var renderer in renderers) renderer.forceRenderingOff = true;
            foreach (var renderer in shadow.GetComponentsInChildren<Renderer>(true)) renderer.forceRenderingOff = true;
            // The shadow's material is copied and reassigned, so the preview parts use a private
            // material rather than the source's shared one.
            previewMaterial = new Material(sourceShadow.shadowMat);
            sourceShadow.shadowMat = previewMaterial;
            // A temporary primitive supplies Unity's built-in unit cube mesh; it is deactivated so
            // it never shows or collides before Destroy removes it, while the shared mesh stays
            // usable.
            var primitive = GameObject.CreatePrimitive(PrimitiveType.Cube);
            primitive.SetActive(false);
            cube = primitive.GetComponent<MeshFilter>().sharedMesh;
            UnityEngine.Object.Destroy(primitive);
        }

        /// <summary>
        /// The shadow's BoxCollider is used as the footprint for placement, and its absence is an
        /// error.
        /// </summary>
        internal void SetPlacementBounds(Vector3 center, Vector3 size)
        {
            var box = shadow.GetComponent<BoxCollider>();
            if (!box) throw new InvalidOperationException(shadow.name + " has no placement bounds.");
            box.center = center;
            box.size = size;
        }

        /// <summary>
        /// Each part is drawn twice, on the model in its own material and on the shadow in the
        /// preview material. Unless collides is false, a box collider with the same center and size
        /// is added to the model root, matching the visual because the cube mesh is unit-sized.
        /// </summary>
        internal void AddPart(string name, Vector3 center, Vector3 size, Material material,
            bool collides = true)
        {
            AddVisual(model.transform, name, center, size, material);
            AddVisual(shadow.transform, name, center, size, previewMaterial);
            if (!collides) return;
            var collider = model.AddComponent<BoxCollider>();
            collider.center = center;
            collider.size = size;
        }

        /// <summary>
        /// Prefers the Standard shader and falls back to copying the source material; the texture
        /// is cleared and both _Color and _BaseColor are set when present, so either naming
        /// convention picks up the tint.
        /// </summary>
        internal Material Solid(Color color)
        {
            var standard = Shader.Find("Standard");
            var material = standard ? new Material(standard) : new Material(originalMaterial);
            material.mainTexture = null;
            if (material.HasProperty("_Color")) material.SetColor("_Color", color);
            if (material.HasProperty("_BaseColor")) material.SetColor("_BaseColor", color);
            return material;
        }

        /// <summary>
        /// Copies the parent's layer; the unit cube is scaled by size, so in the parent's space
        /// each part measures exactly size and is centered at center.
        /// </summary>
        private void AddVisual(Transform parent, string name, Vector3 center,
            Vector3 size, Material material)
        {
            var part = new GameObject(name) { layer = parent.gameObject.layer };
            part.transform.SetParent(parent, false);
            part.transform.localPosition = center;
            part.transform.localScale = size;
            part.AddComponent<MeshFilter>().sharedMesh = cube;
            part.AddComponent<MeshRenderer>().sharedMaterial = material;
        }
    }

    internal static class GearRackModel
    {
        /// <summary>
        /// Builds a rack of four uprights, five shelves and eight gear bins; every part collides
        /// except the pulls.
        /// </summary>
        internal static void Apply(GameObject model, GameObject shadow)
        {
            var furniture = new FurnitureModel(model, shadow);
            var darkMetal = furniture.Solid(new Color32(31, 55, 62, 255));
            var shelfMetal = furniture.Solid(new Color32(57, 89, 94, 255));
            var orangeGear = furniture.Solid(new Color32(216, 153, 56, 255));
            var shadowMetal = furniture.Solid(new Color32(35, 45, 47, 255));
            // Two x positions times two z positions give four uprights; each is centered at 0.99
            // with height 1.98, so it reaches from the floor to 1.98.
            foreach (float x in new[] { -0.465f, 0.465f })
            {
                foreach (float z in new[] { -0.111f, 0.111f })
                    furniture.AddPart("Upright", new Vector3(x, 0.99f, z), new Vector3(0.055f, 1.98f, 0.055f), darkMetal);
            }
            // The 0.980-wide shelves span ±0.49, inside the uprights' outer faces at ±0.4925.
            foreach (float y in new[] { 0.07f, 0.50f, 0.94f, 1.38f, 1.82f })
                furniture.AddPart("Shelf", new Vector3(0f, y, 0f), new Vector3(0.980f, 0.058f, 0.275f), shelfMetal);
            // Four bin heights times two columns make eight bins; each bin's bottom (y − 0.136)
            // lands on the shelf top below, for example 0.235 − 0.136 = 0.099 = 0.07 + 0.029.
            foreach (float y in new[] { 0.235f, 0.665f, 1.105f, 1.545f })
            {
                foreach (float x in new[] { -0.218f, 0.218f })
                {
                    furniture.AddPart("Gear bin", new Vector3(x, y, 0.003f), new Vector3(0.391f, 0.272f, 0.234f), orangeGear);
                    // The bin's front face is at 0.003 + 0.117 = 0.120, so the 0.012-deep pull
                    // centered at 0.123 spans 0.117 to 0.129 and sits on that face without a
                    // collider.
                    furniture.AddPart("Recessed pull", new Vector3(x, y + 0.052f, 0.123f), new Vector3(0.138f, 0.035f, 0.012f), shadowMetal, collides: false);
                }
            }
        }
    }
}
