/*
 * Gives players who learned the skill extra hints in three minigames. Each BeginMinigame postfix
 * removes the previous guide and attaches a new one only when CanUse passes. The lock guide draws
 * an overlay bar every frame from the minigame's state. The safe guide tints the number text and
 * gives the warmth value that the transpiled Turn uses to sharpen the dial click. RoughZone and
 * SafeWarmth hold the shared maths.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using BepInEx.Logging;
using Fusion;
using HarmonyLib;
using UnityEngine;

namespace CoolStuffMod;

/// <summary>
/// Leaflet: Steady Hands. Shows the lockpick's position and a suggested zone
/// around the target on a small overlay bar.
/// </summary>
internal sealed class SteadyHandsLockGuide : MonoBehaviour
{
    /// <summary>
    /// Reads the private scaleYOri field, used below as the pin spring's resting Y scale.
    /// </summary>
    private static readonly AccessTools.FieldRef<AdvancedPin, float> RestingSpringScale =
        AccessTools.FieldRefAccess<AdvancedPin, float>("scaleYOri");

    private BasicLockpickMinigame basic;
    private AdvancedLockpickMinigame advanced;
    private FPP_Player player;
    private Canvas canvas;
    private RectTransform band;
    private RectTransform needle;

    internal void Bind(BasicLockpickMinigame basic, AdvancedLockpickMinigame advanced,
        FPP_Player player, Camera camera)
    {
        this.basic = basic;
        this.advanced = advanced;
        this.player = player;
        // A separate root object, not a child of the minigame, so OnDestroy has to remove it
        // explicitly.
        var root = new GameObject("Steady Hands lock guide", typeof(RectTransform),
            typeof(Canvas), typeof(UnityEngine.UI.CanvasScaler));
        canvas = root.GetComponent<Canvas>();
        canvas.renderMode = RenderMode.ScreenSpaceOverlay;
        // Sort order 100 draws the bar above overlay canvases with a lower order.
        canvas.sortingOrder = 100;
        if (camera) canvas.targetDisplay = camera.targetDisplay;
        var scaler = root.GetComponent<UnityEngine.UI.CanvasScaler>();
        scaler.uiScaleMode = UnityEngine.UI.CanvasScaler.ScaleMode.ScaleWithScreenSize;
        scaler.referenceResolution = new Vector2(1920f, 1080f);
        scaler.matchWidthOrHeight = 0.5f;

        // A small bar with the suggested zone and the tool position.
        var track = AddImage("Track", root.transform,
            new Color32(19, 27, 29, 185));
        // Centred horizontally and 27 percent up the screen, 260 by 7 reference units at 1920 by
        // 1080.
        track.anchorMin = track.anchorMax = new Vector2(.5f, .27f);
        track.anchoredPosition = Vector2.zero;
        track.sizeDelta = new Vector2(260f, 7f);
        band = AddImage("Suggested zone", track,
            new Color32(222, 161, 79, 205));
        needle = AddImage("Tool position", track,
            new Color32(246, 231, 198, 245));
        // Hidden until LateUpdate can read a position.
        canvas.enabled = false;
    }

    private void LateUpdate()
    {
        // With no canvas, Bind has not run and there is nothing to draw.
        if (!canvas) return;
        if (!player || player.isDead ||
            !TryReadPosition(out var current, out var target))
        {
            canvas.enabled = false;
            return;
        }

        canvas.enabled = true;
        // Band anchors span the zone as fractions of the track width. The needle is 4 units wide
        // and reaches 4 units above and below the track.
        var zone = SteadyHands.RoughZone(target);
        band.anchorMin = new Vector2(zone.Low, 0f);
        band.anchorMax = new Vector2(zone.High, 1f);
        band.offsetMin = band.offsetMax = Vector2.zero;
        float x = Mathf.Clamp01(current);
        needle.anchorMin = new Vector2(x, 0f);
        needle.anchorMax = new Vector2(x, 1f);
        needle.offsetMin = new Vector2(-2f, -4f);
        needle.offsetMax = new Vector2(2f, 4f);
    }

    private bool TryReadPosition(out float current, out float target)
    {
        current = target = 0f;
        if (basic && basic.minigameActive && basic.lockpick)
        {
            // Maps angles from -90 to 90 onto 0 to 1; rotY 0 gives 0.5 and an unlockAngle of 45
            // gives 0.75.
            current = (basic.lockpick.rotY + 90f) / 180f;
            target = (basic.unlockAngle + 90f) / 180f;
            return true;
        }

        // Only the current pin is read, and an index outside the pin list hides the bar.
        if (!advanced || advanced.pins == null || advanced.pinIndex < 0 ||
            advanced.pinIndex >= advanced.pins.Count) return false;
        var pin = advanced.pins[advanced.pinIndex];
        if (!pin || !pin.isActive || pin.isUnlocked || !pin.spring) return false;
        var resting = RestingSpringScale(pin);
        // A non-positive resting scale would make the divisions below meaningless, so the bar is
        // hidden.
        if (resting <= 0f) return false;

        // The target lies halfway between the shake and break thresholds,
        // both measured as spring compression.
        var displacement = pin.spring.localScale.y / resting;
        // The divisor is floored at 0.01. With break 0.6, start-shake 0.8 and fiddle 0.2, break
        // over 0.8 gives 0.75, so shakeScale is 0.75 and roughScale is 0.675.
        var shakeScale = Mathf.Min(pin.springScaleToStartShake,
            pin.springScaleToBreak / Mathf.Max(0.01f, 1f - pin.fiddleAmount));
        var roughScale = (pin.springScaleToBreak + shakeScale) * .5f;
        // A compression of 0.37 of the resting scale maps to the far end of the track. With
        // resting 1, the example target is about 0.878. Current is not clamped here; LateUpdate
        // clamps the needle and RoughZone clamps the target.
        current = (1f - displacement) / .37f;
        target = (1f - roughScale / resting) / .37f;
        return true;
    }

    private static RectTransform AddImage(string name, Transform parent, Color tint)
    {
        var part = new GameObject(name, typeof(RectTransform), typeof(UnityEngine.UI.Image));
        var rect = (RectTransform)part.transform;
        rect.SetParent(parent, false);
        var image = part.GetComponent<UnityEngine.UI.Image>();
        image.color = tint;
        // Turning off raycasts keeps the bar from catching mouse input.
        image.raycastTarget = false;
        return rect;
    }

    private void OnDisable() { if (canvas) canvas.enabled = false; }
    private void OnDestroy() { if (canvas) Destroy(canvas.gameObject); }
}

/// <summary>Tints the safe's number toward a warm colour as the dial nears the current digit.</summary>
internal sealed class SteadyHandsSafeGuide : MonoBehaviour
{
    private static readonly Color WarmColor =
        new Color32(248, 187, 101, 255);

    private SafeMinigame minigame;
    private Safe dial;
    private Color baseColor;

    internal void Bind(SafeMinigame minigame, Safe dial)
    {
        this.minigame = minigame;
        this.dial = dial;
        // Captured at bind time so UpdateColor can return the text to this colour.
        if (minigame.numberTxt) baseColor = minigame.numberTxt.color;
    }

    internal float Warmth()
    {
        var values = dial ? dial.values : null;
        int index = minigame.currentValueIndex;
        // An index outside the safe's values gives zero warmth.
        if (values == null || index < 0 || index >= values.Count) return 0f;
        return SteadyHands.SafeWarmth(minigame.currentNumber, values[index],
            minigame.usingStetho);
    }

    internal void UpdateColor(bool show)
    {
        if (!minigame.numberTxt) return;
        float warmth = show ? Warmth() : 0f;
        var warm = new Color(WarmColor.r, WarmColor.g, WarmColor.b,
            baseColor.a);
        // Zero warmth restores the base colour exactly. Otherwise the blend runs from 0.18 up to
        // 0.66 at full warmth; warmth 0.5 gives 0.42.
        minigame.numberTxt.color = Color.Lerp(baseColor, warm,
            warmth > 0f ? 0.18f + 0.48f * warmth : 0f);
    }
}

/// <summary>
/// Leaflet: Steady Hands. Lockpicking shows a suggested zone; safes tint the
/// number and sharpen the dial click as the dial nears the current digit.
/// </summary>
internal static class SteadyHands
{
    internal const string SkillId = "com.brilarix.coolstuffmod.steady-hands";

    /// <summary>
    /// All four conditions must hold: a live player with state authority, allowed mod content and
    /// the learned skill.
    /// </summary>
    private static bool CanUse(FPP_Player player) =>
        player && player.HasStateAuthority &&
        ModSessions.AllowsContent(player.Runner) &&
        player.skillManager && player.skillManager.CheckIfSkillLearned(SkillId);

    internal static (float Low, float High) RoughZone(float position)
    {
        // The quarter of the track holding the position, widened slightly on
        // each side.
        int zone = Math.Min(3, (int)(Math.Clamp(position, 0f, 1f) / .25f));
        return (Math.Max(0f, zone * .25f - .045f),
            Math.Min(1f, (zone + 1) * .25f + .045f));
    }

    // Warmth fades over 9 dial steps with a stethoscope and 5 without one.
    internal static float SafeWarmth(float number, int target,
        bool usingStethoscope)
    {
        float range = usingStethoscope ? 9f : 5f;
        // Number 12 against target 15 gives 1 - 3/9, about 0.67, with a stethoscope and 1 - 3/5 =
        // 0.4 without.
        return Math.Max(0f, 1f - Math.Abs(number - target) / range);
    }

    [HarmonyPatch(typeof(BasicLockpickMinigame), nameof(BasicLockpickMinigame.BeginMinigame))]
    internal static class BasicLockPatch
    {
        private static void Postfix(BasicLockpickMinigame __instance, FPP_Player __0)
        {
            // A new start replaces the last start's guide, whose OnDestroy removes its overlay.
            if (__instance.TryGetComponent(out SteadyHandsLockGuide old)) UnityEngine.Object.Destroy(old);
            // The old guide is removed even when the new player cannot use the skill.
            if (!CanUse(__0)) return;
            __instance.gameObject.AddComponent<SteadyHandsLockGuide>()
                .Bind(__instance, null, __0, __instance.mainCam);
        }
    }

    [HarmonyPatch(typeof(AdvancedLockpickMinigame), nameof(AdvancedLockpickMinigame.BeginMinigame))]
    internal static class AdvancedLockPatch
    {
        private static void Postfix(AdvancedLockpickMinigame __instance, FPP_Player __0)
        {
            // A new start replaces the last start's guide, whose OnDestroy removes its overlay.
            if (__instance.TryGetComponent(out SteadyHandsLockGuide old)) UnityEngine.Object.Destroy(old);
            if (!CanUse(__0)) return;
            __instance.gameObject.AddComponent<SteadyHandsLockGuide>()
                .Bind(null, __instance, __0, __instance.mainCam);
        }
    }

    [HarmonyPatch(typeof(SafeMinigame), nameof(SafeMinigame.BeginMinigame))]
    internal static class SafeStartPatch
    {
        private static void Postfix(SafeMinigame __instance, FPP_Player __0,
            Safe ___assignedSafe)
        {
            // A new start replaces the last start's guide, restoring the number's colour first.
            if (__instance.TryGetComponent(out SteadyHandsSafeGuide old))
            { old.UpdateColor(false); UnityEngine.Object.Destroy(old); }
            if (CanUse(__0))
                __instance.gameObject.AddComponent<SteadyHandsSafeGuide>()
                    .Bind(__instance, ___assignedSafe);
        }
    }

    [HarmonyPatch(typeof(SafeMinigame), nameof(SafeMinigame.Update))]
    internal static class SafeVisualPatch
    {
        private static void Postfix(SafeMinigame __instance, FPP_Player ___player,
            bool ___resetting, bool ___won)
        {
            // Text is tinted only while the player is alive and the dial is neither resetting nor
            // won. Otherwise it goes back to the base colour.
            if (__instance.TryGetComponent(out SteadyHandsSafeGuide guide))
                guide.UpdateColor(___player && !___player.isDead &&
                    !___resetting && !___won);
        }
    }

    [HarmonyPatch(typeof(SafeMinigame), nameof(SafeMinigame.Turn))]
    internal static class SafeAudioPatch
    {
        /// <summary>
        /// Before the matched call the stack already holds the source, clip and volume. The call
        /// instruction itself is reused as ldarg.0, so any labels on it still apply, then the
        /// resetting field is loaded.
        /// </summary>
        private static IEnumerable<CodeInstruction> Transpiler(
            IEnumerable<CodeInstruction> instructions)
        {
            var original = typeof(AudioSource).GetMethod("PlayOneShot",
                new[] { typeof(AudioClip), typeof(float) });
            var replacement = typeof(SafeAudioPatch).GetMethod(
                nameof(PlayDialClick), BindingFlags.NonPublic |
                BindingFlags.Static);
            var resetting = typeof(SafeMinigame).GetField("resetting",
                BindingFlags.NonPublic | BindingFlags.Instance);
            int replacements = 0;
            foreach (var instruction in instructions)
            {
                if ((instruction.opcode == OpCodes.Call ||
                     instruction.opcode == OpCodes.Callvirt) &&
                    Equals(instruction.operand, original))
                {
                    instruction.opcode = OpCodes.Ldarg_0;
                    instruction.operand = null;
                    yield return instruction;
                    yield return new CodeInstruction(OpCodes.Ldarg_0);
                    yield return new CodeInstruction(OpCodes.Ldfld, resetting);
                    // Static call with source, clip, volume, the minigame and
                    // its resetting state.
                    yield return new CodeInstruction(OpCodes.Call, replacement);
                    replacements++;
                }
                else yield return instruction;
            }
            // This check runs only after every instruction has been yielded. The patch fails
            // unless exactly one PlayOneShot(AudioClip, float) call matched and the resetting
            // field exists.
            if (replacements != 1 || resetting == null)
                throw new InvalidOperationException(
                    "Could not match the game's mechanical safe click for Steady Hands.");
        }

        private static void PlayDialClick(AudioSource source, AudioClip clip,
            float volume, SafeMinigame safe, bool resetting)
        {
            // Without a guide, or while resetting, the click plays unchanged.
            if (!resetting && safe.TryGetComponent(out SteadyHandsSafeGuide guide))
            {
                float warmth = guide.Warmth();
                if (warmth > 0f)
                {
                    // Raise pitch and volume with the warmth.
                    float emphasis = .25f + .75f * warmth;
                    // Pitch and volume are only ever raised here. At full warmth, emphasis is 1,
                    // giving pitch of at least 1.06 and volume of at least 0.36 with a stethoscope
                    // or 0.21 without.
                    source.pitch = Math.Max(source.pitch,
                        1f + .06f * emphasis);
                    float baseline = safe.usingStetho ? .30f : .15f;
                    volume = Math.Max(volume, baseline + .06f * emphasis);
                }
            }
            // The click is always played.
            source.PlayOneShot(clip, volume);
        }
    }
}
