/*
 * Exercises the mod's rule helpers and session setup against the game's own types, using xunit's
 * theories and facts. Pure rules such as capacity, repair, reserve, healing, zones and warmth are
 * checked through worked values. Session tests build real Fusion runners through NewRunner, Room
 * and Prepare, with a fresh ES3PrefabDatabase instance first. Test parallelization is turned off
 * for the assembly because tests replace the shared ES3PrefabDatabase.Instance and start runners.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using CoolStuffMod;
using ES3Internal;
using Fusion;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public class RuleTests
{
    /// <summary>
    /// The expanded cap is the requested count only when the skill is held and the request is at
    /// least 11. A request of 10 stays at the native 10, and without the skill 12 also falls back
    /// to 10.
    /// </summary>
    [Theory]
    [InlineData(10, 11, true, 11)]
    [InlineData(10, 10, true, 10)]
    [InlineData(10, 12, false, 10)]
    public void BackpackerRaisesTheCapOnlyForARequestOfElevenOrMore(int native, int requested, bool skill, int expected)
        => Assert.Equal(expected, InventoryCapacity.ExpandedCapacity(native, requested, skill));

    [Fact]
    public void MaintenanceRepairsOnlyTheMostWornToolInItsStack()
    {
        // Only the first two wears count, so 30 is the highest and it becomes 15.
        var first = new List<float> { 5f, 30f, 90f };
        // The NaN and infinite wears never win, and the 30 here loses the tie to the earlier
        // stack, so it stays 30. The null stack is skipped without throwing.
        var second = new List<float> { float.NaN, 30f, float.PositiveInfinity };
        // The 90 lies past the stack's amount of 2, so the first 30 wins the tie.
        MaintenanceLocker.RepairMostWorn(new[] { (first, 2), (second, 3), ((List<float>)null, 1) });
        Assert.Equal(new List<float> { 5f, 15f, 90f }, first);
        Assert.Equal(30f, second[1]);

        // A lone wear of 10 is repaired all the way to 0, not to half as 30 was.
        var light = new List<float> { 10f };
        MaintenanceLocker.RepairMostWorn(new[] { (light, 1) });
        Assert.Equal(0f, light[0]);

        // Nothing is above zero here, so both values are left as they were.
        var repaired = new List<float> { 0f, -3f };
        MaintenanceLocker.RepairMostWorn(new[] { (repaired, 2) });
        Assert.Equal(new List<float> { 0f, -3f }, repaired);
    }

    [Fact]
    public void AppVersionIsAKeyOfTheGameTheModAndTheOrderedCatalogue()
    {
        var build = Guid.NewGuid();
        string key = ModSessions.CreateAppVersion("1.0", "game", build, new[] { "a", "b" });
        // The key is a fixed prefix followed by 32 lowercase hex digits.
        Assert.Matches("^coolstuff-[0-9a-f]{32}$", key);
        // The same inputs always give the same key.
        Assert.Equal(key, ModSessions.CreateAppVersion("1.0", "game", build, new[] { "a", "b" }));
        // Swapping the catalogue order changes the key, as do a new game version or a new build
        // Guid below.
        Assert.NotEqual(key, ModSessions.CreateAppVersion("1.0", "game", build, new[] { "b", "a" }));
        Assert.NotEqual(key, ModSessions.CreateAppVersion("1.1", "game", build, new[] { "a", "b" }));
        Assert.NotEqual(key, ModSessions.CreateAppVersion("1.0", "game", Guid.NewGuid(), new[] { "a", "b" }));
    }

    [Fact]
    public void RoomsArePrivateAndCreatedOnlyByAnOpenVersionedStart()
    {
        // A whitespace-only session name counts as no room code.
        var none = new StartGameArgs { GameMode = GameMode.Shared, SessionName = " " };
        var error = Assert.Throws<InvalidOperationException>(() => ModSessions.RestrictRoom(ref none));
        Assert.Contains("require a room code", error.Message);

        // Only a start that is open and carries a version session property may create the room.
        // The room is also made invisible.
        var host = new StartGameArgs
        {
            SessionName = "ABC", IsOpen = true, IsVisible = true,
            SessionProperties = new Dictionary<string, SessionProperty> { ["version"] = "1" }
        };
        ModSessions.RestrictRoom(ref host);
        Assert.True(host.EnableClientSessionCreation);
        Assert.False(host.IsVisible);

        // This differs from host only in IsOpen being null, which is enough to deny session
        // creation.
        var closed = host;
        closed.IsOpen = null;
        ModSessions.RestrictRoom(ref closed);
        Assert.False(closed.EnableClientSessionCreation);

        // A guest without session properties joins but never creates the room.
        var guest = new StartGameArgs { SessionName = "ABC", IsOpen = true };
        ModSessions.RestrictRoom(ref guest);
        Assert.False(guest.EnableClientSessionCreation);
    }

    [Fact]
    public void PrefabTableCopyKeepsEveryIdInOrder()
    {
        var original = new NetworkPrefabTable();
        // Two fresh ids are registered in order so the copy can be compared entry by entry.
        var guids = new[] { Guid.NewGuid(), Guid.NewGuid() }.Select(g => new NetworkObjectGuid(g.ToString())).ToArray();
        foreach (var guid in guids) original.AddSource(new NetworkPrefabSourceStatic { AssetGuid = guid });
        var copy = ModSessions.CopyPrefabTable(original);
        Assert.Equal(original.GetEntries().Select(e => (e.Item1, e.Item2.AssetGuid)), copy.GetEntries().Select(e => (e.Item1, e.Item2.AssetGuid)));
        // Adding to the copy must not reach the original, which keeps its two entries.
        copy.AddSource(new NetworkPrefabSourceStatic { AssetGuid = new NetworkObjectGuid(Guid.NewGuid().ToString()) });
        Assert.Equal(2, original.GetEntries().Count());
    }

    [Fact]
    public void ReserveAddsOneOnlyToACounterThatIsLeft()
    {
        // A counter of 3 gains one, while a spent counter of 0 stays at 0.
        Assert.Equal(4, CircuitBreaker.AddReserve(3));
        Assert.Equal(0, CircuitBreaker.AddReserve(0));
    }

    [Fact]
    public void SecondWindAddsItsShareWithoutUndoingTheGamesOwn()
    {
        // When the game left the damage unchanged at 40, the skill's share lowers it to 39.99.
        Assert.Equal(39.99f, SecondWind.RemainingDamage(40f, 40f, 100f, 0.02f), 4);
        // The game healed more than the skill's share: the game's value stays.
        Assert.Equal(30f, SecondWind.RemainingDamage(40f, 30f, 100f, 0.02f));
        // Damage this small is cleared completely rather than left as a fraction.
        Assert.Equal(0f, SecondWind.RemainingDamage(0.005f, 0.005f, 100f, 1f));
    }

    [Fact]
    public void RoughZoneIsTheQuarterHoldingTheTargetWidened()
    {
        // 0.6 lies in the quarter 0.5 to 0.75, and both asserted bounds sit 0.045 outside it.
        var (low, high) = SteadyHands.RoughZone(0.6f);
        Assert.Equal(0.455f, low, 4);
        Assert.Equal(0.795f, high, 4);
        // A target below the range falls into the first quarter, whose top 0.25 widens to 0.295.
        Assert.Equal(0.295f, SteadyHands.RoughZone(-2f).High, 4);
        // At the top the lower bound widens to 0.705 while the upper bound stays at 1.
        var top = SteadyHands.RoughZone(1f);
        Assert.Equal(0.705f, top.Low, 4);
        Assert.Equal(1f, top.High);
    }

    [Fact]
    public void SafeWarmthFadesFasterWithoutAStethoscope()
    {
        // Both cases are 3 away from 10. The expected values spread that distance over 9 units
        // with the stethoscope and over 5 without, so 1 - 3/9 and 1 - 3/5 = 0.4.
        Assert.Equal(1f - 3f / 9f, SteadyHands.SafeWarmth(13f, 10, true), 4);
        Assert.Equal(0.4f, SteadyHands.SafeWarmth(7f, 10, false), 4);
        // Far from the target the warmth never goes below 0.
        Assert.Equal(0f, SteadyHands.SafeWarmth(40f, 10, true));
    }

    /// <summary>
    /// Each runner lives on its own new GameObject, so runners never share state through a
    /// component.
    /// </summary>
    static NetworkRunner NewRunner() => new GameObject("runner").AddComponent<NetworkRunner>();

    /// <summary>
    /// The host carries the version property that lets it create the room, and the guest has none.
    /// </summary>
    static StartGameArgs Room(string code, bool host) => new()
    {
        GameMode = GameMode.Shared, SessionName = code, IsOpen = true,
        SessionProperties = host ? new Dictionary<string, SessionProperty> { ["version"] = "1" } : null
    };

    /// <summary>
    /// Empty catalogues keep preparation to the session setup alone.
    /// </summary>
    static void Prepare(NetworkRunner runner, ref StartGameArgs args)
        => ModSessions.Prepare(runner, ref args, Array.Empty<SkillLeaflet>(), Array.Empty<HideoutFurniture>(), Array.Empty<GoldenCard>());

    [Fact]
    public void ARunnerIsPreparedOnceAndOnlyBeforeItReachesTheCloud()
    {
        // A fresh database keeps prefab registrations from earlier tests out of this one.
        ES3PrefabDatabase.Instance = ScriptableObject.CreateInstance<ES3PrefabDatabase>();
        var solo = NewRunner();
        var single = new StartGameArgs { GameMode = GameMode.Single };
        Prepare(solo, ref single);
        Assert.True(ModSessions.IsPrepared(solo));
        // Preparing gives the args their own config instead of the global one.
        Assert.NotSame(NetworkProjectConfig.Global, single.Config);
        // A second Prepare on the same runner is refused.
        Assert.ThrowsAny<ArgumentException>(() => Prepare(solo, ref single));

        var online = NewRunner();
        var args = Room("CLOUD", true);
        // Once StartGame has been called the runner can no longer be prepared and stays
        // unprepared.
        online.StartGame(args);
        var error = Assert.Throws<InvalidOperationException>(() => Prepare(online, ref args));
        Assert.Contains("needs a new Fusion runner", error.Message);
        Assert.False(ModSessions.IsPrepared(online));
    }

    [Fact]
    public async System.Threading.Tasks.Task AGuestReadsTheCardBonusFromTheRoom()
    {
        ES3PrefabDatabase.Instance = ScriptableObject.CreateInstance<ES3PrefabDatabase>();
        var host = NewRunner();
        var guest = NewRunner();
        var hostArgs = Room("CARDS", true);
        var guestArgs = Room("CARDS", false);
        Prepare(host, ref hostArgs);
        Prepare(guest, ref guestArgs);
        Assert.True((await host.StartGame(hostArgs)).Ok);
        Assert.True((await guest.StartGame(guestArgs)).Ok);
        // Before the host sets the property, the guest sees no card bonus.
        Assert.False(RunCardBonus.ToolCare.IsActive(guest));
        // The guest reads the bonus from the host's session property, and unrelated bonuses stay
        // off.
        host.SessionInfo.UpdateCustomProperties(new Dictionary<string, SessionProperty> { ["csm.tool-care"] = true });
        Assert.True(RunCardBonus.ToolCare.IsActive(guest));
        Assert.False(RunCardBonus.CircuitBreaker.IsActive(guest));
        // Both runners are shut down so they do not linger into later tests.
        host.Shutdown();
        guest.Shutdown();
    }

    [Fact]
    public void RegisteringAgainIsHarmlessButAClashIsRefused()
    {
        var database = ScriptableObject.CreateInstance<ES3PrefabDatabase>();
        var table = new NetworkPrefabTable();
        // Each template carries a NetworkObject and an ES3Prefab so it can be registered in both
        // the table and the save database.
        RegisteredPrefab Prefab(long saveId, string guid)
        {
            var go = new GameObject("prefab");
            go.AddComponent<NetworkObject>();
            go.AddComponent<ES3Prefab>();
            var prefab = new RegisteredPrefab(saveId, guid);
            prefab.SetTemplate(go);
            return prefab;
        }
        var first = Prefab(41, "00000000-0000-4000-8000-000000000041");
        first.Register(table, database);
        // Registering the same prefab twice leaves one entry in each place.
        first.Register(table, database);
        Assert.Single(table.GetEntries());
        Assert.Single(database.prefabs);

        // Reusing save id 41 with another GUID is refused, even with a fresh table.
        Assert.Throws<InvalidOperationException>(() => Prefab(41, "00000000-0000-4000-8000-000000000042").Register(new NetworkPrefabTable(), database));
        // Reusing the GUID under save id 43 is refused with a message naming the GUID, and the
        // database still holds one prefab.
        var guidClash = Assert.Throws<InvalidOperationException>(() => Prefab(43, "00000000-0000-4000-8000-000000000041").Register(table, database));
        Assert.Contains("GUID", guidClash.Message);
        Assert.Single(database.prefabs);
    }

    [Fact]
    public void ALeafletSkillNeedsItsPrerequisiteAndIsAddedOnce()
    {
        var skills = new GameObject("skills").AddComponent<PlayerSkills>();
        var leaflet = new SkillLeaflet(new GameObject("templates").transform, new ManualLogSource("test"), "mod.skill", "Skill", "bonus",
            "CoolStuffMod.BackpackerII.png", "held", 1, "00000000-0000-4000-8000-000000000051", slots: 1, prerequisiteId: "base");
        // Without a skill whose id is base, registration throws and adds nothing.
        Assert.Throws<InvalidOperationException>(() => leaflet.RegisterSkill(skills));
        Assert.Empty(skills.skills);

        var prerequisite = new GameObject("base").AddComponent<Skill>();
        prerequisite.skillID = "base";
        skills.skills.Add(prerequisite);
        leaflet.RegisterSkill(skills);
        // The second call adds nothing, so the list holds the prerequisite and one new skill.
        leaflet.RegisterSkill(skills);
        Assert.Equal(2, skills.skills.Count);
        // The new skill links the existing prerequisite and takes its extra slot count from slots:
        // 1.
        Assert.Same(prerequisite, skills.skills[1].otherSkillRequired);
        Assert.Equal(1, skills.skills[1].extraItemSlots);
    }
}
