/*
 * Gives the electronic locks (keypads and electronic safes) one reserve attempt while the Circuit
 * Breaker run bonus is active. The state authority's RPC_SetAttempts call is rewritten to raise
 * both counters by one and to tag the code count with ReserveTag. A transpiler sends the receiving
 * side's store of attemptsLeft through SetCodeAttempts, which strips the tag and records a
 * DeviceBudget. When a failed attempt first takes a counter from two to one, the budget takes one
 * off the other counter. BoostInitializedDevices re-sends counts for locks that were coded before
 * the bonus applied. A fuse guide marks the first fuse in the minigame.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Fusion;
using UnityEngine;

namespace CoolStuffMod
{
    internal static class CircuitBreaker
    {
        // Circuit Breaker adds exactly one reserve attempt.
        internal const int ExtraAttempts = 1;

        /// <summary>
        /// Zero and negative counts stay as they are, and 3 becomes 4.
        /// </summary>
        internal static int AddReserve(int remaining)
        {
            return remaining <= 0 ? remaining : remaining + ExtraAttempts;
        }

        /// <summary>
        /// One budget per device, held weakly so destroyed devices drop out. Having an entry means
        /// the reserve has already been received, and both CanUpdate and the Prefix skip such
        /// devices.
        /// </summary>
        private static readonly ConditionalWeakTable<NetworkBehaviour, DeviceBudget>
            Budgets = new ConditionalWeakTable<NetworkBehaviour, DeviceBudget>();
        /// <summary>
        /// Marks worlds that BoostInitializedDevices has already handled.
        /// </summary>
        private static readonly ConditionalWeakTable<WorldManager, object>
            CheckedWorlds = new ConditionalWeakTable<WorldManager, object>();
        /// <summary>
        /// Reads a private keypad field so its current value can be sent back unchanged through
        /// RPC_SetAttempts.
        /// </summary>
        private static readonly FieldInfo PoliceCount = typeof(Keypad).GetField(
            "copsAmount",
            BindingFlags.Instance | BindingFlags.NonPublic);

        /// <summary>
        /// Once per world, re-sends the attempt counts of locks that already have a code
        /// so that the reserve is added to them.
        /// </summary>
        internal static void BoostInitializedDevices(WorldManager world)
        {
            NetworkRunner runner = world.Runner;
            // A world is marked only once the bonus is active, so calls made while it is inactive
            // leave the world open for a later call.
            if (!RunCardBonus.CircuitBreaker.IsActive(runner) || CheckedWorlds.TryGetValue(world, out _))
            {
                return;
            }
            CheckedWorlds.Add(world, new object());

            foreach (Keypad keypad in UnityEngine.Object.FindObjectsOfType<Keypad>())
            {
                if (!CanUpdate(keypad, runner) || !keypad.codeGenerated || keypad.isUnlocked)
                {
                    continue;
                }
                // The counts are sent unchanged. SetAttemptsPatch's Prefix adds the reserve and
                // the tag on the way out.
                keypad.RPC_SetAttempts(
                    keypad.attemptsLeft,
                    keypad.attemptsLeftForFuse,
                    (int)PoliceCount.GetValue(keypad));
            }

            foreach (ElectronicSafe safe in UnityEngine.Object.FindObjectsOfType<ElectronicSafe>())
            {
                if (!CanUpdate(safe, runner) || !safe.codeGenerated)
                {
                    continue;
                }
                // A safe with both minigames blocked gets nothing re-sent.
                if (!safe.blockCodeMinigame || !safe.blockFuseMinigame)
                {
                    safe.RPC_SetAttempts(safe.attemptsLeft, safe.attemptsLeftForFuse);
                }
            }
        }

        /// <summary>
        /// Requires a valid network object on this runner with state authority, and no budget yet,
        /// so no device is boosted twice.
        /// </summary>
        private static bool CanUpdate(NetworkBehaviour device, NetworkRunner runner)
        {
            return device.Object && device.Object.IsValid
                && device.Runner == runner && device.HasStateAuthority
                && !Budgets.TryGetValue(device, out _);
        }

        // Transmitted code counts in [ReserveTag, 2 * ReserveTag) carry the reserve.
        private const int ReserveTag = 1 << 24;

        private static bool CarriesReserve(int transmitted)
        {
            // ReserveTag is 16777216, so a tagged count of 16777220 carries a raw count of 4.
            return transmitted >= ReserveTag && transmitted < ReserveTag * 2;
        }

        /// <summary>
        /// Replaces the attemptsLeft store inside RPC_SetAttempts. The tag is stripped only when
        /// the session allows mod content; otherwise the transmitted value is stored as is.
        /// GetValue keeps an existing budget and its Spent state, and only creates a new one when
        /// none exists.
        /// </summary>
        private static void SetCodeAttempts(NetworkBehaviour device, int transmitted)
        {
            int raw = transmitted;
            if (CarriesReserve(transmitted) &&
                ModSessions.AllowsContent(device.Runner))
            {
                raw = transmitted - ReserveTag;
                Budgets.GetValue(
                    device,
                    _ => new DeviceBudget());
            }

            // Only Keypad and ElectronicSafe methods are patched, so any other device reaching
            // here is treated as a safe.
            if (device is Keypad keypad)
            {
                keypad.attemptsLeft = raw;
            }
            else
            {
                ((ElectronicSafe)device).attemptsLeft = raw;
            }
        }

        private sealed class DeviceBudget
        {
            internal bool Spent { get; private set; }

            /// <summary>
            /// Example: before 2, after 1, other 3 gives Spent true and other 2. An other counter
            /// of 1 is left at 1.
            /// </summary>
            internal bool TrySpend(int before, int after, ref int other)
            {
                // Only a two-to-one step consumes the reserve, and only once.
                if (Spent || before != 2 || after != 1)
                {
                    return false;
                }
                Spent = true;
                if (other > 1)
                {
                    other--;
                }
                return true;
            }
        }

        // The state authority tags the code count with the reserve before it is sent;
        // every receiver strips the tag and records a budget for the device.
        [HarmonyPatch]
        internal static class SetAttemptsPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return typeof(Keypad).GetMethod("RPC_SetAttempts");
                yield return typeof(ElectronicSafe).GetMethod("RPC_SetAttempts");
            }

            private static void Prefix(
                NetworkBehaviour __instance,
                bool ___InvokeRpc,
                ref int __0,
                ref int __1)
            {
                // Skips calls already tagged, calls where both counts are zero or below, and
                // devices that already hold a budget. It also skips calls made with ___InvokeRpc
                // set, without the bonus active, or without state authority.
                if (___InvokeRpc || CarriesReserve(__0) ||
                    (__0 <= 0 && __1 <= 0) ||
                    Budgets.TryGetValue(__instance, out _) ||
                    !RunCardBonus.CircuitBreaker.IsActive(__instance.Runner) ||
                    !__instance.HasStateAuthority)
                {
                    return;
                }

                // Example: counts (3, 2) become (16777220, 3). A code count of -1 stays -1 through
                // AddReserve and is clamped to 0, so it is sent as exactly ReserveTag.
                __0 = ReserveTag + Math.Max(0, AddReserve(__0));
                __1 = AddReserve(__1);
            }

            private static IEnumerable<CodeInstruction> Transpiler(
                IEnumerable<CodeInstruction> instructions)
            {
                // An instance stfld pops the object and then the value, the same stack order as a
                // static call taking (NetworkBehaviour, int), so the swap needs no other
                // instructions.
                MethodInfo replacement = typeof(CircuitBreaker).GetMethod(
                    "SetCodeAttempts",
                    BindingFlags.Static | BindingFlags.NonPublic);
                int replacements = 0;
                foreach (CodeInstruction instruction in instructions)
                {
                    if (instruction.opcode == OpCodes.Stfld &&
                        instruction.operand is FieldInfo field &&
                        field.Name == "attemptsLeft" &&
                        (field.DeclaringType == typeof(Keypad) ||
                         field.DeclaringType == typeof(ElectronicSafe)))
                    {
                        instruction.opcode = OpCodes.Call;
                        instruction.operand = replacement;
                        replacements++;
                    }
                    yield return instruction;
                }
                // Harmony runs this once per target method, so each RPC_SetAttempts must hold
                // exactly one such store, or patching stops with an error.
                if (replacements != 1)
                {
                    throw new InvalidOperationException(
                        $"Expected one electronic lock counter store for Circuit Breaker, found {replacements}.");
                }
            }
        }

        // A failed attempt that drops a counter from two to one spends the reserve.
        [HarmonyPatch]
        internal static class FailedAttemptPatch
        {
            private static IEnumerable<MethodBase> TargetMethods()
            {
                yield return typeof(Keypad).GetMethod("RPC_AttemptsLower");
                yield return typeof(Keypad).GetMethod("RPC_AttemptsLowerFuse");
                yield return typeof(ElectronicSafe).GetMethod("RPC_AttemptsLower");
                yield return typeof(ElectronicSafe).GetMethod("RPC_AttemptsLowerFuse");
            }

            private static void Prefix(
                NetworkBehaviour __instance,
                MethodBase __originalMethod,
                out int __state)
            {
                bool fuse = __originalMethod.Name == "RPC_AttemptsLowerFuse";
                // The counter that the chosen RPC lowers is saved before the original runs.
                __state = __instance is Keypad keypad
                    ? fuse ? keypad.attemptsLeftForFuse : keypad.attemptsLeft
                    : fuse
                        ? ((ElectronicSafe)__instance).attemptsLeftForFuse
                        : ((ElectronicSafe)__instance).attemptsLeft;
            }

            private static void Postfix(
                NetworkBehaviour __instance,
                MethodBase __originalMethod,
                int __state)
            {
                // Devices without a budget, or whose budget is spent, are left alone.
                if (!Budgets.TryGetValue(__instance, out DeviceBudget budget) || budget.Spent)
                {
                    return;
                }
                bool fuse = __originalMethod.Name == "RPC_AttemptsLowerFuse";
                if (__instance is Keypad keypad)
                {
                    Spend(budget, fuse, __state, ref keypad.attemptsLeft,
                        ref keypad.attemptsLeftForFuse);
                }
                else if (__instance is ElectronicSafe safe)
                {
                    Spend(budget, fuse, __state, ref safe.attemptsLeft,
                        ref safe.attemptsLeftForFuse);
                }
            }

            /// <summary>
            /// Passes the saved value and the lowered counter's new value, and lets TrySpend trim
            /// the other counter by reference.
            /// </summary>
            private static void Spend(
                DeviceBudget budget,
                bool fuse,
                int before,
                ref int code,
                ref int fuseAttempts)
            {
                if (fuse)
                {
                    budget.TrySpend(before, fuseAttempts, ref code);
                }
                else
                {
                    budget.TrySpend(before, code, ref fuseAttempts);
                }
            }
        }

        // Marks only the first fuse of a keypad or safe minigame.
        [HarmonyPatch(typeof(FuseMinigame), "BeginMinigame")]
        internal static class FirstFusePatch
        {
            private static void Postfix(FuseMinigame __instance, FPP_Player __0, GameObject __1)
            {
                // Only the local state-authority player with the bonus active, on an object
                // carrying a Keypad or ElectronicSafe, gets a guide.
                if (!__0 || !__0.HasStateAuthority ||
                    !RunCardBonus.CircuitBreaker.IsActive(__0.Runner) ||
                    (!__1.GetComponent<Keypad>() && !__1.GetComponent<ElectronicSafe>()))
                {
                    return;
                }
                // A missing or destroyed first fuse means no guide is added.
                if (__instance.fuses != null && __instance.fuses.Count > 0 && __instance.fuses[0])
                {
                    __instance.gameObject.AddComponent<CircuitBreakerFuseGuide>()
                        .Bind(__instance, __instance.fuses[0]);
                }
            }
        }
    }

    /// <summary>Screen-space arrow for the first fuse of an eligible lock.</summary>
    internal sealed class CircuitBreakerFuseGuide : MonoBehaviour
    {
        private FuseMinigame minigame;
        private Fuse first;
        private Canvas canvas;
        private RectTransform marker;

        /// <summary>
        /// The overlay canvas is a separate root object, not a child of this component, and it uses
        /// the minigame camera's display. The arrow is a 45-degree rotated image with an outline,
        /// and it ignores raycasts so it does not block clicks.
        /// </summary>
        internal void Bind(FuseMinigame minigame, Fuse first)
        {
            this.minigame = minigame;
            this.first = first;

            GameObject root = new GameObject(
                "Circuit Breaker fuse marker",
                typeof(RectTransform),
                typeof(Canvas));
            canvas = root.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 100;
            canvas.targetDisplay = minigame.mainCam.targetDisplay;

            GameObject arrow = new GameObject(
                "First fuse",
                typeof(RectTransform),
                typeof(UnityEngine.UI.Image),
                typeof(UnityEngine.UI.Outline));
            marker = (RectTransform)arrow.transform;
            marker.SetParent(root.transform, false);
            marker.localRotation = Quaternion.Euler(0f, 0f, 45f);
            var image = arrow.GetComponent<UnityEngine.UI.Image>();
            image.raycastTarget = false;
            image.color = new Color32(252, 186, 74, 255);
            var outline = arrow.GetComponent<UnityEngine.UI.Outline>();
            outline.effectColor = new Color32(25, 22, 17, 235);
            outline.effectDistance = new Vector2(1f, -1f);
            // Starts hidden until LateUpdate finds the first fuse on screen.
            canvas.enabled = false;
        }

        private void LateUpdate()
        {
            if (!canvas)
            {
                return;
            }
            // Shown only while the player is alive, the first fuse is still in place and the
            // minigame is on fuse index 0.
            bool show = minigame && minigame.player && !minigame.player.isDead &&
                minigame.mainCam && first && !first.isTakenOff &&
                minigame.currentFuseIndex == 0;
            if (!show)
            {
                canvas.enabled = false;
                return;
            }

            Camera camera = minigame.mainCam;
            Vector3 screen = camera.WorldToScreenPoint(first.transform.position);
            // At 1080 pixels high the size is 11.88. At 2160 it clamps to 22, and at 600 it rises
            // to 8.
            float size = Mathf.Clamp(camera.pixelHeight * 0.011f, 8f, 22f);
            Vector2 point = new Vector2(screen.x, screen.y + size * 1.5f);
            // Hidden when the point is behind the camera or outside its pixel rectangle.
            canvas.enabled = screen.z > 0f && camera.pixelRect.Contains(point);
            if (!canvas.enabled)
            {
                return;
            }
            // A null camera is what screen-space overlay canvases expect.
            RectTransformUtility.ScreenPointToLocalPointInRectangle(
                (RectTransform)canvas.transform, point, null, out Vector2 local);
            marker.anchoredPosition = local;
            marker.sizeDelta = new Vector2(size, size);
        }

        private void OnDisable()
        {
            if (canvas)
            {
                canvas.enabled = false;
            }
        }

        /// <summary>
        /// The canvas root sits outside this object's hierarchy, so it is destroyed here
        /// explicitly.
        /// </summary>
        private void OnDestroy()
        {
            if (canvas)
            {
                UnityEngine.Object.Destroy(canvas.gameObject);
            }
        }
    }
}
