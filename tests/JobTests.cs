/*
 * Drives the game through the launcher's command lines and asserts on the text they print. Each Do
 * line is one of the commands that Commands.Run dispatches. Every test opens its own Launcher in a
 * using declaration, so it is disposed when the test ends. Most tests start with solo, which
 * starts a single-player runner and steps frames for up to three seconds until the local player is
 * ready. Many then chain menu and solo. Menu calls QuitToMenu, which saves the world and the
 * player before shutting the runner down, so this pair checks that learned skills, bought
 * furniture and carried items survive a reload.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace Tests;

/// <summary>The jobs of jobs.md, played through the launcher as the README starts it.</summary>
public class JobTests
{
    /// <summary>
    /// Prefix of the mod's text terms and skill IDs. Appending a slug, as in Mod + "second-wind",
    /// gives the ID that skills prints and learn takes.
    /// </summary>
    const string Mod = "com.brilarix.coolstuffmod.";

    [Fact]
    public void PluginLoadsAndVerifiesItsHooks()
    {
        using var game = new Launcher();
        Assert.Contains("BetterCrime 0.10.1 verified its live text hook and attached the session hooks.", game.Startup);
        // Any line beginning "[Error" in the start-up text fails the test, even when the hook
        // message above is present.
        Assert.DoesNotContain("[Error", game.Startup);
        // An unknown command falls to the default case of Commands.Run, which prints the Usage
        // line.
        Assert.Contains("Commands: solo,", game.Do("dance"));
    }

    [Fact]
    public void SoloRegistersThePrefabsOnceAndReadiesThePlayer()
    {
        using var game = new Launcher();
        // Solo runs PlaySinglePlayer in a coroutine and steps frames until the player is ready, so
        // the whole start-up log lands in this one result.
        var solo = game.Do("solo");
        Assert.Contains("Registered all BetterCrime prefabs for Solo.", solo);
        Assert.Contains("Mod prefabs registered: True", solo);
        // The menu coroutine's hook and Fusion's own hook both see the start; only one prepares it.
        Assert.Single(Regex.Matches(solo, "Preparing BetterCrime content"));
    }

    [Fact]
    public void CoopRoomsArePrivateAndShareTheCompatibilityId()
    {
        using var game = new Launcher();
        var online = game.Do("online ABC");
        // The regex takes a fixed prefix plus 32 lowercase hex digits. An empty group means no
        // such line was printed, which NotEmpty catches.
        var id = Regex.Match(online, "Compatibility ID: (coolstuff-[0-9a-f]{32})").Groups[1].Value;
        Assert.NotEmpty(id);
        // Start prints master as IsSinglePlayer or IsSharedModeMasterClient, and the room and
        // visibility from runner.SessionInfo. The online host must therefore be master of an
        // unlisted room.
        Assert.Contains("master: True, room: ABC, visible: False", online);
        game.Do("menu");
        // Friend starts a second runner in this process that hosts XYZ in Shared mode. Its output
        // must carry the same ID, so both games agree on it.
        Assert.Contains(id, game.Do("friend XYZ"));
        var join = game.Do("join XYZ");
        Assert.Contains(id, join);
        // The friend's runner holds the room, so the joining player is not master.
        Assert.Contains("master: False, room: XYZ", join);
        game.Do("menu");
        // Joining a code that nobody hosts fails. Started then logs the ShutdownReason, here
        // GameNotFound.
        Assert.Contains("GameNotFound", game.Do("join NOPE"));
        // With no code, arg is the empty join of the remaining words, so the session name is
        // empty. The start must be refused, after which Started destroys the runner and Start
        // finds no ready player.
        var unnamed = game.Do("online");
        Assert.Contains("require a room code", unnamed);
        Assert.Contains("IncompatibleConfiguration", unnamed);
        Assert.Contains("Still at the main menu.", unnamed);
    }

    [Fact]
    public void ModTermsReadInEnglishAndGameTermsStay()
    {
        using var game = new Launcher();
        // Say indents by two spaces, so the leading spaces pin each match to the start of the
        // translation. A term with no text prints "(no text)" instead.
        Assert.Contains("  Field Gear Rack", game.Do("text " + Mod + "field-gear-rack.name"));
        Assert.Contains("+1 inventory slot while this rack", game.Do("text " + Mod + "field-gear-rack.description"));
        Assert.Contains("  Second Wind", game.Do("text " + Mod + "second-wind.name"));
        Assert.Contains("  +5 maximum stamina", game.Do("text " + Mod + "field-conditioning.bonus"));
        Assert.Contains("  Steady Hands Leaflet", game.Do("text " + Mod + "steady-hands.leaflet"));
        Assert.Contains("  Tool Care Golden Card", game.Do("text " + Mod + "tool-care.name"));
        // A term of the game itself must still translate after the mod adds its own terms.
        Assert.Contains("  Geometric Shelf", game.Do("text geometric shelf"));
    }

    [Fact]
    public void SaveListsTheModSkillsOnceAfterTheGamesOwn()
    {
        using var game = new Launcher();
        game.Do("solo");
        var first = game.Do("skills");
        // Each skills row is two spaces, the ID and " |". Multiline lets ^ match at every row, so
        // ids keeps the skill manager's order.
        var ids = Regex.Matches(first, @"^  (\S+) \|", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToList();
        // The four mod skills must be the last four, in exactly this order.
        Assert.Equal(new[] { Mod + "field-conditioning", Mod + "backpacker-ii", Mod + "second-wind", Mod + "steady-hands" }, ids.TakeLast(4));
        Assert.Contains("backpackerSkill", ids.Take(ids.Count - 4));
        // The row appends " | needs " and the prerequisite's ID whenever otherSkillRequired is
        // set.
        Assert.Contains("Backpacker II | learned: False | needs backpackerSkill", first);
        game.Do("menu");
        game.Do("solo");
        // After a reload the listing must be identical, so the save neither drops nor repeats the
        // mod skills.
        Assert.Equal(first, game.Do("skills"));
    }

    [Fact]
    public void FieldConditioningRaisesMaximumStamina()
    {
        using var game = new Launcher();
        game.Do("solo");
        // The learn output must show maximum stamina going from 100 to 105, a gain of 5.
        Assert.Contains("Maximum stamina: 100 -> 105", game.Do("learn " + Mod + "field-conditioning"));
        game.Do("menu");
        game.Do("solo");
        // Status prints maxStamina, so the raised value must survive the save and reload.
        Assert.Contains("max stamina: 105", game.Do("status"));
    }

    [Fact]
    public void BackpackerTwoGivesAnEleventhSlotThatTheSaveKeeps()
    {
        using var game = new Launcher();
        game.Do("solo");
        // Backpacker II must be refused while its prerequisite backpackerSkill is not yet learned.
        Assert.Contains("learned: False", game.Do("learn " + Mod + "backpacker-ii"));
        game.Do("learn backpackerSkill");
        game.Do("learn packMuleSkill");
        game.Furnish("Field Gear Rack");
        game.Furnish("Storage Rack");
        game.Do("wait 0.1");
        // 5 + 4 skill slots + 2 furniture slots ask for 11; the game caps them at 10.
        Assert.Contains("Inventory slots: 10", game.Do("status"));
        // Once Backpacker II is learned, all eleven requested slots count.
        Assert.Contains("Inventory slots: 11", game.Do("learn " + Mod + "backpacker-ii"));

        // Fill slots 0 to 9 on the map, where no furniture adds slots, then slot 10 in the hideout.
        game.Do("deploy Warehouse");
        // Ten grabs from the magazine spawner fill slots 0 to 9.
        for (int slot = 0; slot < 10; slot++) game.Grab("magazine", "");
        game.Do("menu");
        game.Do("solo");
        // The wait gives the hideout racks a few frames to add their slots before the pickup, so
        // slot 10 exists.
        game.Do("wait 0.1");
        // PickupId gives a Lockpick's network id, and pickup then finds that object by Id.Raw.
        game.Do("pickup " + game.PickupId("Lockpick"));
        game.Do("menu");
        game.Do("solo");
        var loaded = game.Do("status");
        Assert.Contains("Inventory slots: 11", loaded);
        // After one more save and reload, both the eleventh slot and the Lockpick in it must come
        // back.
        Assert.Contains("slot 10: Lockpick", loaded);
    }

    [Fact]
    public void LeafletsJoinTheMagazinePoolAndTeachTheirSkill()
    {
        using var game = new Launcher();
        game.Do("solo");
        // Field Conditioning is learned first, so that its leaflet must be missing from a solo
        // pool.
        game.Do("learn " + Mod + "field-conditioning");
        game.Do("deploy Warehouse");
        // Loot clears lastSpawned and calls SpawnItem, then prints lastPool, the copy of
        // randomItems taken at spawn. The assertions therefore see the whole pool, not just the
        // item rolled.
        var pool = game.Do("loot magazine");
        Assert.Contains("Backpacker Magazine", pool);
        Assert.Contains("Second Wind Leaflet, Steady Hands Leaflet", pool);
        Assert.DoesNotContain("Field Conditioning Leaflet", pool);
        var held = game.Grab("magazine", "Second Wind Leaflet");
        Assert.Contains("Hand: CoolStuffMod_SecondWindLeaflet", held);
        // Pickup prints each enabled, rendered mesh of the held object with its vertex count and
        // texture name, so this checks that the leaflet shows its own printed texture.
        Assert.Contains("Skill leaflet booklet (24 vertices) printed with CoolStuffMod.SecondWind.png", held);
        // Use 0 uses the leaflet in slot 0 and steps one frame; skills must then show its skill as
        // learned.
        game.Do("use 0");
        Assert.Contains(Mod + "second-wind | Second Wind | learned: True", game.Do("skills"));

        // With another player in the room, learned leaflets stay in the pool for them.
        game.Do("menu");
        game.Do("online SHARED");
        // Friend starts a second runner in the same SHARED session, so two players are in the room
        // when the loot is rolled.
        game.Do("friend SHARED");
        game.Do("deploy Warehouse");
        Assert.Contains("Field Conditioning Leaflet", game.Do("loot magazine"));
    }

    [Fact]
    public void GoldenCardBonusLastsTheRunAndEndsAtVictory()
    {
        using var game = new Launcher();
        game.Do("online RUN");
        game.Do("deploy Warehouse");
        // Both mod cards must sit side by side in the golden-card spawner's pool.
        Assert.Contains("Tool Care Golden Card, Circuit Breaker Golden Card", game.Do("loot card"));
        Assert.Contains("printed with CoolStuffMod.ToolCareCard.png", game.Grab("card", "Tool Care Golden Card"));
        var used = game.Do("use 0");
        Assert.Contains("XP: 10", used);
        Assert.Contains("Active bonuses: Tool Care Golden Card", used);
        // Status lists every session property as key=value, and using the card must set its flag
        // to True.
        Assert.Contains("csm.tool-care=True", used);
        // Splitting at "Spawned" keeps only the pool text. The active card must leave the pool,
        // while the line naming the rolled pickup is ignored.
        Assert.DoesNotContain("Tool Care", game.Do("loot card").Split("Spawned")[0]);
        // Bonuses spawns the bonus rows in PlayerStats and prints each row's name and description,
        // then the count text.
        var panel = game.Do("bonuses");
        Assert.Contains("Tool Care Golden Card | <sprite=0> 25% less tool durability loss", panel);
        Assert.Contains("Count: (1/6)", panel);
        game.Do("menu");
        // Rejoining RUN must restore the bonus, so it lasts the whole run across reloads.
        game.Do("online RUN");
        Assert.Contains("Active bonuses: Tool Care Golden Card", game.Do("status"));
        // Victory calls VictoryManager.Activate and steps a frame. After that, status must no
        // longer list the card, and its room flag must read False.
        game.Do("victory");
        var ended = game.Do("status");
        Assert.DoesNotContain("Tool Care", ended);
        Assert.Contains("csm.tool-care=False", ended);
    }

    [Fact]
    public void StoreListsTheModFurnitureOnceAfterTheShelf()
    {
        using var game = new Launcher();
        game.Do("solo");
        game.Do("store");
        // The first store call opens the site and the second is the one read. Only lines
        // containing " | " are kept, so every row is a store entry. Reading after a second open
        // also catches entries that were added twice.
        var rows = game.Do("store").Split('\n').Where(l => l.Contains(" | ")).ToList();
        Assert.StartsWith("  Geometric Shelf", rows[0]);
        // Store reports "unlock needed" as True if any req field is set. Each mod piece must
        // appear exactly once in the four rows after the shelf, at its price and with no unlock
        // needed.
        var mod = rows.Skip(1).Take(4).ToList();
        foreach (var (name, price) in new[] { ("Field Gear Rack", 1500), ("Armor Dispenser", 10000), ("Supply Cabinet", 7500), ("Maintenance Locker", 5000) })
            Assert.Single(mod, row => row.StartsWith($"  {name} | {price} |") && row.EndsWith("unlock needed: False"));
        // Storage Rack rows are left out of the count, so the shelf plus four mod rows make 5, and
        // any doubled row fails the test.
        Assert.Equal(5, rows.Count(r => !r.StartsWith("  Storage Rack")));
    }

    [Fact]
    public void OrdersAreLimitedWhileAPieceIsOnItsWayOrPlaced()
    {
        using var game = new Launcher();
        game.Do("solo");
        // Buy prints the money before and after OrderFurniture and counts DeliveryDrone objects.
        // Here 20000 - 10000 = 10000, and one drone is on its way.
        Assert.Contains("Money: 20000 -> 10000 | drones on their way: 1", game.Do("buy Armor Dispenser"));
        // Repeat orders of the dispenser must leave the money at 10000 at every stage. The stages
        // are: while the drone flies, after it lands, after its box is opened into placement mode,
        // and after the piece is placed.
        Assert.Contains("Money: 10000 -> 10000", game.Do("buy Armor Dispenser"));
        game.Do("wait 4");
        Assert.Contains("Money: 10000 -> 10000", game.Do("buy Armor Dispenser"));
        game.Do("open");
        Assert.Contains("Money: 10000 -> 10000", game.Do("buy Armor Dispenser"));
        // Place prints each rendered child part and each enabled BoxCollider, so these lines check
        // the piece's model and collider.
        var placed = game.Do("place");
        Assert.Contains("part Armor compartment", placed);
        Assert.Contains("collider at (0.00, 0.83, 0.00) size (0.79, 1.47, 0.36)", placed);
        Assert.Contains("Money: 10000 -> 10000", game.Do("buy Armor Dispenser"));
        // A different piece can still be bought: 10000 - 7500 = 2500.
        Assert.Contains("Money: 10000 -> 2500", game.Do("buy Supply Cabinet"));
        // With 2500 left and the cabinet just ordered, the 5000 locker must not be bought.
        Assert.Contains("Money: 2500 -> 2500", game.Do("buy Maintenance Locker"));
        game.Do("menu");
        // Friend hosts GUEST and join enters it, so the local player is now a guest rather than
        // the master.
        game.Do("friend GUEST");
        game.Do("join GUEST");
        // A guest's store gets no mod entries, and the guest cannot order one.
        Assert.Contains("The store has no Field Gear Rack", game.Do("store") + game.Do("buy Field Gear Rack"));
    }

    [Fact]
    public void FieldGearRackAddsASlot()
    {
        using var game = new Launcher();
        game.Do("solo");
        game.Furnish("Field Gear Rack");
        game.Do("wait 0.1");
        // With the rack placed, status must show 6 slots; the wait before it gives the rack frames
        // to add its slot.
        Assert.Contains("Inventory slots: 6", game.Do("status"));
    }

    [Fact]
    public void DeploymentGrantsArmorRepairAndSuppliesOnce()
    {
        using var game = new Launcher();
        game.Do("solo");
        game.Do("pickup " + game.PickupId("Lockpick"));
        game.Do("pickup " + game.PickupId("Drill"));
        // Four uses of the Lockpick and one of the Drill give the tools wear to compare after
        // deployment.
        for (int i = 0; i < 4; i++) game.Do("use 0");
        game.Do("use 1");
        // With no Armor Dispenser placed, the deployed player wears no armor.
        Assert.Contains("Armor: 0 worn: False", game.Do("deploy Warehouse") + game.Do("armorhit 1"));
        var plain = game.Do("status");
        // Without the locker and cabinet, deploying leaves the Lockpick's wear at 40 and sends no
        // drone.
        Assert.Contains("slot 0: Lockpick x1 wear [40]", plain);
        Assert.Contains("Drones on their way: 0", plain);

        game.Do("menu");
        game.Do("solo");
        game.Furnish("Maintenance Locker");
        game.Furnish("Supply Cabinet");
        // The grants ride in the scene name, but the loader gets the plain destination.
        Assert.Contains("Loading Warehouse.", game.Do("deploy Warehouse"));
        // The wait lets the supply drone arrive.
        game.Do("wait 4");
        var granted = game.Do("status");
        // With the locker placed, the Lockpick's wear reads 25 instead of 40 and the Drill's reads
        // 20. The cabinet's drone brings a box that breaks into a First Aid Kit and an Ammo Box,
        // since status prints each DropBox's spawnOnBreak names.
        Assert.Contains("slot 0: Lockpick x1 wear [25]", granted);
        Assert.Contains("slot 1: Drill x1 wear [20]", granted);
        Assert.Contains("boxes: First Aid Kit, Ammo Box", granted);
        Assert.Contains("Armor: 0 worn: False", game.Do("armorhit 1"));
    }

    [Fact]
    public void ToolCareCutsToolWearByAQuarter()
    {
        using var game = new Launcher();
        game.Do("solo");
        game.Do("pickup " + game.PickupId("Lockpick"));
        game.Do("use 0");
        game.Do("deploy Warehouse");
        game.Grab("card", "Tool Care Golden Card");
        game.Do("use 1");
        // Four plain uses gave a wear of 40, which is 10 each. The first use here adds 10, and the
        // second, with the card, adds 7.5, a quarter less: 17.5 in all.
        Assert.Contains("slot 0: Lockpick x1 wear [17.5]", game.Do("use 0"));
    }

    [Fact]
    public void CircuitBreakerAddsASharedReserveAttempt()
    {
        using var game = new Launcher();
        game.Do("solo");
        game.Do("deploy Warehouse");
        Assert.Contains("code attempts 3, fuse attempts 2", game.Do("device keypad"));
        // Fuses begins the FuseMinigame on the device and prints the marker canvas; "none" means
        // no canvas of that name exists.
        Assert.Contains("marker: none", game.Do("fuses keypad"));
        game.Grab("card", "Circuit Breaker Golden Card");
        game.Do("use 0");
        // Coded before the card, the devices get the reserve within a frame, once.
        game.Do("wait 1");
        // The card adds one attempt to each count. The keypad's 3 and 2 become 4 and 3, and the
        // safe shows 4 and 4.
        Assert.Contains("code attempts 4, fuse attempts 3", game.Do("device keypad"));
        Assert.Contains("code attempts 4, fuse attempts 4", game.Do("device safe"));
        game.Do("fail keypad code");
        game.Do("fail keypad code");
        // Three code failures take the keypad's code count from 4 to 1 and its fuse count from 3
        // to 2, as the shared reserve is spent. After that, each failure lowers only its own
        // count.
        Assert.Contains("code attempts 1, fuse attempts 2", game.Do("fail keypad code"));
        Assert.Contains("code attempts 1, fuse attempts 1", game.Do("fail keypad fuse"));
        Assert.Contains("code attempts 0, fuse attempts 1", game.Do("fail keypad code"));
        // The safe's counts are separate from the keypad's: one fuse failure takes its 4 and 4 to
        // 4 and 3.
        Assert.Contains("code attempts 4, fuse attempts 3", game.Do("fail safe fuse"));
        var marker = game.Do("fuses safe");
        Assert.Contains("Circuit Breaker fuse marker: shown", marker);
        // Overlay prints every child RectTransform of the shown canvas; the first fuse must sit at
        // horizontal anchor 0.5.
        Assert.Contains("First fuse: anchors 0.5-0.5", marker);
    }

    [Fact]
    public void SecondWindHealsFasterExceptAfterArmorDamage()
    {
        using var game = new Launcher();
        game.Do("solo");
        game.Do("hurt 50");
        // The 10.5-second wait after the hit comes before any measurement, so each one measures
        // healing that is already under way.
        game.Do("wait 10.5");
        // Healed reads health from status before and after the wait, using a regex that captures
        // the number before "/", and returns the gain.
        double Healed(string seconds) { var before = Launcher.Number(game.Do("status"), @"Health: ([\d.]+)/"); game.Do("wait " + seconds); return Launcher.Number(game.Do("status"), @"Health: ([\d.]+)/") - before; }
        // Without the skill, health rises by about 4 in 4 seconds. The range allows half a point
        // either way for frame timing.
        Assert.InRange(Healed("4"), 3.5, 4.5);
        game.Do("learn " + Mod + "second-wind");
        // With Second Wind the gain is about 6, half again the plain rate.
        Assert.InRange(Healed("4"), 5.5, 6.5);

        game.Furnish("Armor Dispenser");
        game.Do("deploy Warehouse");
        Assert.Contains("armor: 100 worn: True", game.Do("status"));
        game.Do("hurt 50");
        game.Do("wait 10.5");
        // Armorhit 10 takes the dispenser's armor from 100 to 90.
        Assert.Contains("Armor: 90 worn: True", game.Do("armorhit 10"));
        // Right after armor damage, healing is back at the plain rate. One second later it is at
        // the faster rate again.
        Assert.InRange(Healed("4"), 3.5, 4.5);
        game.Do("wait 1");
        Assert.InRange(Healed("4"), 5.5, 6.5);
    }

    [Fact]
    public void SteadyHandsGuidesLockpicksAndWarmsTheSafe()
    {
        using var game = new Launcher();
        game.Do("solo");
        game.Do("deploy Warehouse");
        // Without the skill, the basic lockpick shows no guide canvas.
        Assert.Contains("lock guide: none", game.Do("lockpick basic 30"));
        // Safe begins the safe minigame and prints its combination; Number reads the first value.
        var digit = (int)Launcher.Number(game.Do("safe"), @"combination (\d+)");
        // This dials two away from that digit while staying non-negative. For example, digit 7
        // dials 5 and digit 1 dials 3.
        var plain = game.Do($"dial {(digit >= 2 ? digit - 2 : digit + 2)}");
        // Without the skill, a near number looks and sounds plain: white text, pitch 1 and volume
        // 0.15.
        Assert.Contains("number colour RGBA(255, 255, 255, 255), click pitch 1 volume 0.15", plain);

        game.Do("learn " + Mod + "steady-hands");
        var basic = game.Do("lockpick basic 45");
        // With the skill, the guide shows a suggested zone and the tool's position. A basic pick
        // at 45 sits at anchor 0.75, and an advanced spring at 0.9 sits at 0.27.
        Assert.Contains("Suggested zone: anchors", basic);
        Assert.Contains("Tool position: anchors 0.75-0.75", basic);
        Assert.Contains("Tool position: anchors 0.27-0.27", game.Do("lockpick advanced 0.9"));
        // Starting again replaces each minigame's guide instead of stacking another overlay.
        game.Do("lockpick basic 45");
        // After two basic starts and one advanced start, two guides exist, one for each minigame.
        Assert.Contains("lock guide: shown (2 on screen)", game.Do("lockpick advanced 0.9"));
        game.Do("safe");
        var near = game.Do($"dial {(digit >= 2 ? digit - 2 : digit + 2)}");
        // Near the digit, the click must be higher and louder than the plain 1 and 0.15, and the
        // number must no longer be white.
        Assert.Contains("click pitch 1.042 volume 0.192", near);
        Assert.DoesNotContain("RGBA(255, 255, 255, 255)", near);
        // (digit + 50) % 100 stays on the 0 to 99 dial; for example, 70 dials 20. Far from the
        // digit, the plain colour and sound must return.
        Assert.Contains("RGBA(255, 255, 255, 255), click pitch 1 volume 0.15", game.Do($"dial {(digit + 50) % 100}"));
    }
}
