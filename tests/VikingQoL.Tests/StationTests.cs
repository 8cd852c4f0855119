/*
 * Tests for the stations module. They cover Shift+E bulk-adding to smelters, kilns, grills, shield
 * generators, fires and turrets, and the grey timer lines it adds to hover text for stations,
 * animals, eggs, beehives and sap collectors. Each test builds its object through the small
 * factories at the top, drives it with simulated key presses and game time, and then asserts on
 * inventory counts, station state, HUD messages and hover lines. The fixed numbers in the expected
 * strings follow from the conversion times and fuel amounts each factory sets up.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VikingQoL.Modules.Stations;
using Xunit;

namespace VikingQoL.Tests;

public class StationTests : GameTest
{
    /// <summary>
    /// Counts by the item's shared display name, because CountItems matches on that name and not on
    /// the prefab name.
    /// </summary>
    private static int Count(string prefab) => Me.GetInventory().CountItems(Item(prefab).m_itemData.m_shared.m_name);

    /// <summary>
    /// The setup callback runs after the coal fuel and the copper conversion are set, so a test can
    /// override either of them or add parts such as a windmill.
    /// </summary>
    private static Smelter Smelter(string name = "smelter", Action<Smelter> setup = null) => Build<Smelter>(name, new Vector3(3, 0, 0), s =>
    {
        s.m_fuelItem = Item("Coal");
        s.m_conversion.Add(new Smelter.ItemConversion { m_from = Item("CopperOre"), m_to = Item("Copper") });
        setup?.Invoke(s);
    });

    /// <summary>
    /// With one ten-second meat conversion, the cooking-timer test can predict exactly when each
    /// slot is done and when it burns.
    /// </summary>
    private static CookingStation Grill() => Build<CookingStation>("cooking", new Vector3(3, 0, 0), c =>
    {
        c.m_useFuel = true;
        c.m_fuelItem = Item("Wood");
        c.m_conversion.Add(new CookingStation.ItemConversion { m_from = Item("RawMeat"), m_to = Item("CookedMeat"), m_cookTime = 10f });
    });

    // A roof wide enough to cover every ray from below.
    private static GameObject Roof(Vector3 over)
    {
        var go = new GameObject("roof");
        go.transform.position = over + Vector3.up * 3f;
        go.AddComponent<BoxCollider>().size = new Vector3(60f, 0.5f, 60f);
        return go;
    }

    private static void ShiftE(Component target) => Use(target, KeyCode.LeftShift);

    /// <summary>
    /// Pointing m_hovering at the target stands in for aiming at it, so the E press goes to that
    /// object; the extra frame lets the interaction and its messages finish before the caller
    /// asserts.
    /// </summary>
    private static void Use(Component target, params KeyCode[] held)
    {
        Me.m_hovering = target.gameObject;
        PressKey(KeyCode.E, held);
        Frames();
    }

    // ---------------------------------------------------------------- bulk add

    [Theory]
    [InlineData("smelter ore", "CopperOre", 15, 10, "Added 10 Copper ore")]
    [InlineData("smelter fuel", "Coal", 30, 20, "Added 20 Coal")]
    [InlineData("cooking fuel", "Wood", 30, 10, "Added 10 Wood")]
    [InlineData("shield fuel", "Resin", 30, 10, "Added 10 Resin")]
    [InlineData("fire", "Wood", 30, 7, "Added 7 Wood")]
    [InlineData("turret", "ArrowWood", 50, 40, "Added 40 Wood arrow")]
    public void ShiftE_adds_as_many_as_fit_with_one_summary(string station, string prefab, int have, int fit, string summary)
    {
        // `fit` is what the built station can still take, which is less than `have` in every case,
        // so the test also checks that the rest stays in the inventory.
        Give(prefab, have);
        Func<float> load;
        Component target;
        switch (station)
        {
            case "smelter ore": { var s = Smelter(); target = s.m_addOreSwitch; load = () => s.GetQueueSize(); break; }
            case "smelter fuel": { var s = Smelter(); target = s.m_addWoodSwitch; load = () => Mathf.Round(s.GetFuel()); break; }
            case "cooking fuel": { var c = Grill(); target = c.m_addFuelSwitch; load = () => Mathf.Round(c.GetFuel()); break; }
            case "shield fuel":
            {
                var g = Build<ShieldGenerator>("shield", new Vector3(3, 0, 0), x => x.m_fuelItems.Add(Item("Resin")));
                target = g.m_addFuelSwitch;
                load = () => Mathf.Round(g.GetFuel());
                break;
            }
            case "fire":
            {
                var f = Build<Fireplace>("fire", new Vector3(3, 0, 0));
                target = f;
                // The fireplace starts with three fuel, so those are subtracted to leave only what
                // Shift+E added.
                load = () => Mathf.Round(f.GetFuel() - 3f); // it starts with three
                break;
            }
            default:
            {
                var t = Build<Turret>("turret", new Vector3(3, 0, 0), x => x.m_allowedAmmo.Add(new Turret.AmmoType { m_ammo = Item("ArrowWood") }));
                target = t;
                load = () => t.GetAmmo();
                break;
            }
        }

        // The asserts need a single press to move every fitting item and post exactly one summary
        // message instead of one message per item.
        ShiftE(target);

        Assert.Equal(have - fit, Count(prefab));
        Assert.Equal(fit, load());
        Assert.Equal(new[] { summary }, Messages);
    }

    [Fact]
    public void Plain_E_adds_one_and_BulkAddMax_caps_ShiftE()
    {
        Smelter s = Smelter();
        Give("CopperOre", 20);

        // A plain E press goes through the game's normal path, which adds one ore and shows the
        // vanilla localisation key instead of the mod's summary.
        Use(s.m_addOreSwitch);
        Assert.Equal(1, s.GetQueueSize());
        Assert.Equal(new[] { "$msg_added $item_copperore" }, Messages);

        // With the cap at 5, Shift+E adds 5 of the remaining 19 ore, which brings the queue from 1
        // to 6.
        StationsConfig.BulkAddMax.Value = 5;
        ShiftE(s.m_addOreSwitch);
        Assert.Equal(6, s.GetQueueSize());
        Assert.Equal("Added 5 Copper ore", Messages.Last());
    }

    [Theory]
    [InlineData(false, "$msg_noprocessableitems")] // room, but nothing to add: the station's own reason
    [InlineData(true, "$msg_itsfull")]             // full: the game's own press and answer
    public void Nothing_added_shows_the_games_message(bool full, string message)
    {
        // With room for only two ore, the "full" case can fill the smelter with its first Shift+E
        // (2 of 5 ore). The history is then cleared so the second press's answer is the only
        // message left.
        Smelter s = Smelter(setup: x => x.m_maxOre = 2);
        if (full)
        {
            Give("CopperOre", 5);
            ShiftE(s.m_addOreSwitch);
            MessageHud.History.Clear();
        }

        ShiftE(s.m_addOreSwitch);

        Assert.Equal(new[] { message }, Messages);
        Assert.Equal(full ? 2 : 0, s.GetQueueSize());
    }

    [Fact]
    public void Other_players_and_a_disabled_setting_add_one()
    {
        Smelter s = Smelter();
        var go = new GameObject("other");
        go.AddComponent<ZNetView>();
        Player other = go.AddComponent<Player>();
        other.GetInventory().AddItem(ObjectDB.instance.CreateItem("CopperOre", 5));

        // The arguments ask for an alternate interaction from a non-local player; the bulk add
        // must not apply to that player, so only one ore goes in.
        Assert.True(other.Interact(s.m_addOreSwitch.gameObject, false, true));
        Frames(2);
        Assert.Equal(1, s.GetQueueSize());

        // With bulk add off, Shift+E falls back to a single add: the queue goes from 1 to 2 and
        // the local player's 5 ore drop to 4.
        Set(StationsConfig.BulkAddEnabled, false);
        Give("CopperOre", 5);
        ShiftE(s.m_addOreSwitch);
        Assert.Equal(2, s.GetQueueSize());
        Assert.Equal(4, Count("CopperOre"));
    }

    // ---------------------------------------------------------------- kiln

    private static Smelter Kiln() => Build<Smelter>("charcoal_kiln", new Vector3(3, 0, 0), k =>
    {
        // The zero fuel cap leaves the kiln without a fuel input, like the game's charcoal kiln;
        // three wood kinds convert to coal so the KilnWoodOnly filter has something to refuse.
        k.m_maxFuel = 0;
        foreach (string wood in new[] { "FineWood", "RoundLog", "Wood" })
            k.m_conversion.Add(new Smelter.ItemConversion { m_from = Item(wood), m_to = Item("Coal") });
    });

    [Fact]
    public void Kiln_takes_only_plain_wood_unless_turned_off()
    {
        Smelter kiln = Kiln();
        Give("FineWood", 5);
        Give("Wood", 3);

        // E adds one Wood and Shift+E adds the other two, which leaves all 5 FineWood and a queue
        // of 3.
        Use(kiln.m_addOreSwitch);
        ShiftE(kiln.m_addOreSwitch);
        Assert.Equal((5, 0, 3), (Count("FineWood"), Count("Wood"), kiln.GetQueueSize()));
        Assert.Equal("Added 2 Wood", Messages.Last());

        // Only fine wood left: nothing the kiln may take.
        Use(kiln.m_addOreSwitch);
        Assert.Equal("$msg_noprocessableitems", Messages.Last());

        // With the filter off, a plain E accepts FineWood: 5 becomes 4 and the queue reaches 4.
        Set(StationsConfig.KilnWoodOnly, false);
        Use(kiln.m_addOreSwitch);
        Assert.Equal((4, 4), (Count("FineWood"), kiln.GetQueueSize()));
    }

    // ---------------------------------------------------------------- station timers

    private static string[] Timers(string hover) =>
        hover.Split('\n').Where(l => l.StartsWith("<color=#C0C0C0>")).Select(l => l[15..^8]).ToArray();

    [Fact]
    public void Loaded_smelter_shows_next_all_done_fuel_and_shortfall()
    {
        Smelter s = Smelter();
        Give("CopperOre", 3);
        Give("Coal", 5);
        ShiftE(s.m_addOreSwitch);
        ShiftE(s.m_addWoodSwitch);

        // The expected lines imply 30 s per ore, so three ore take 1:30. The loaded coal lasts
        // 1:15, which is 15 s short of that, and the line reports this as one more Coal needed.
        Assert.Equal(new[] { "Next in 0:30 · all done in 1:30", "Fuel lasts 1:15 (need 1 more Coal)" }, Timers(Hover(s.m_addOreSwitch)));
        Seconds(10);
        // Ten seconds later every figure is 10 s lower. Hovering the empty-ore switch shows the
        // same lines, so both switches carry the timers.
        Assert.Equal(new[] { "Next in 0:20 · all done in 1:20", "Fuel lasts 1:05 (need 1 more Coal)" }, Timers(Hover(s.m_emptyOreSwitch)));
    }

    [Fact]
    public void Windmill_smelter_runs_at_wind_speed()
    {
        Smelter mill = Smelter("windmill", x =>
        {
            x.m_maxFuel = 0;
            var wind = new GameObject("wind");
            wind.transform.SetParent(x.transform, false);
            // At wind intensity 0.5 each 30 s ore takes about 60 s. The tilde marks the time as an
            // estimate because wind can change.
            wind.AddComponent<Windmill>().m_windIntensity = 0.5f;
        });
        Give("CopperOre", 2);
        ShiftE(mill.m_addOreSwitch);

        Assert.Equal(new[] { "Next in ~1:00 · all done in ~2:00" }, Timers(Hover(mill.m_addOreSwitch)));
    }

    [Theory]
    [InlineData("no fuel")]
    [InlineData("needs roof")]
    [InlineData("smoke blocked")]
    [InlineData("no wind")]
    public void Smelter_says_why_it_is_paused(string reason)
    {
        // Only the condition named by the case is made false: the roof requirement, the blocked
        // smoke or a zero wind intensity. In the "no fuel" case no coal is given, so the smelter
        // lacks only fuel.
        Smelter s = Smelter(setup: x =>
        {
            x.m_requiresRoof = reason == "needs roof";
            x.m_blockedSmoke = reason == "smoke blocked";
            var wind = new GameObject("wind");
            wind.transform.SetParent(x.transform, false);
            wind.AddComponent<Windmill>().m_windIntensity = reason == "no wind" ? 0f : 1f;
        });
        Give("CopperOre", 2);
        if (reason != "no fuel") Give("Coal", 2);
        ShiftE(s.m_addOreSwitch);
        ShiftE(s.m_addWoodSwitch);
        // Two seconds give the smelter updates in which it could have started baking. A zero bake
        // timer afterwards shows it really stayed paused.
        Seconds(2);

        Assert.Equal(new[] { "Paused: " + reason }, Timers(Hover(s.m_addWoodSwitch)));
        Assert.Equal(0f, s.GetBakeTimer());
    }

    [Fact]
    public void Fermenter_shows_ready_time_or_that_it_needs_a_roof()
    {
        GameObject roof = Roof(new Vector3(3, 0, 0));
        var mead = Build<Fermenter>("fermenter", new Vector3(3, 0, 0),
            f => f.m_conversion.Add(new Fermenter.ItemConversion { m_from = Item("Honey"), m_to = Item("Raspberry") }));
        Give("Honey", 1);
        Use(mead);
        Seconds(10);
        // After 10 s the line reads 39:50, so one fermenting batch takes forty minutes here.
        Assert.Equal(new[] { "Ready in 39:50" }, Timers(Hover(mead)));

        // Removing the roof makes the next check report the missing roof instead of the remaining
        // time.
        UnityEngine.Object.DestroyImmediate(roof);
        Seconds(2);
        Assert.Equal(new[] { "Not fermenting: needs a roof" }, Timers(Hover(mead)));
    }

    [Fact]
    public void Cooking_station_shows_each_slot_and_fire_shows_fuel()
    {
        CookingStation grill = Grill();
        Give("RawMeat", 2);
        Give("Wood", 1);
        Use(grill.m_addFuelSwitch);
        Use(grill.m_addFoodSwitch);
        // The second meat goes in 4 s after the first, so the two slots are at different stages
        // when they are checked.
        Seconds(4);
        Use(grill.m_addFoodSwitch);
        Seconds(8);

        // At 12 s the first meat is 2 s past its 10 s cook time and burns at 20 s, 8 s later. The
        // second meat has cooked 8 s and needs 2 more.
        Assert.Equal(new[] { "Cooked boar meat: done, burns in 0:08", "Boar meat: ready in 0:02" }, Timers(Hover(grill.m_addFoodSwitch)));
        Assert.Equal(new[] { "Fuel lasts 1:23:08" }, Timers(Hover(grill.m_addFuelSwitch)));
        // Setting an overcooked item lets the slot that passes 20 s turn into Coal, so the burnt
        // line can appear.
        grill.m_overCookedItem = Item("Coal");
        Seconds(9);
        // At 21 s the first slot is past 20 s and burnt, and the second, at 17 s, has 3 s left
        // before it burns.
        Assert.Equal(new[] { "Coal: burnt", "Cooked boar meat: done, burns in 0:03" }, Timers(Hover(grill.m_addFoodSwitch)));

        var fire = Build<Fireplace>("fire", new Vector3(-3, 0, 0));
        Assert.Contains("Burns for 0:09", Timers(Hover(fire))); // the warmth line is the base module's
    }

    [Theory]
    [InlineData("HoverTimersEnabled", false, false)]
    [InlineData("ShowHoverTimers", false, false)]
    [InlineData("ShowCreatureTimers", true, false)]
    public void Settings_hide_timers(string setting, bool stationShows, bool animalShows)
    {
        var fire = Build<Fireplace>("fire", new Vector3(3, 0, 0));
        Tameable boar = Boar();
        // Feeding the boar gives it a fed-timer line, so it has something to hide when its setting
        // is turned off.
        boar.OnConsumedItem(null);
        if (setting == "HoverTimersEnabled") Set(StationsConfig.HoverTimersEnabled, false);
        else (setting == "ShowHoverTimers" ? StationsConfig.ShowHoverTimers : StationsConfig.ShowCreatureTimers).Value = false;

        // In the cases listed, turning off HoverTimersEnabled or ShowHoverTimers hides both the
        // station and the animal timers, while ShowCreatureTimers hides only the animal's.
        Assert.Equal(stationShows, Timers(Hover(fire)).Any(l => l.StartsWith("Burns for")));
        Assert.Equal(animalShows, Timers(Hover(boar)).Length > 0);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void Ward_hides_fermenter_and_beehive_timers_from_outsiders(bool permitted)
    {
        // The ward belongs to another player id. In the permitted case the local player's profile
        // id is put on its list, and only then are the timers shown.
        Build<PrivateArea>("guard_stone", new Vector3(10, 0, 0), w =>
        {
            w.m_ownerID = 999;
            if (permitted) w.m_permittedPlayers.Add(Game.instance.GetPlayerProfile().GetPlayerID());
        });
        // The roof lets the fermenter actually run, so a hidden line can only come from the ward
        // check.
        Roof(new Vector3(3, 0, 0));
        var mead = Build<Fermenter>("fermenter", new Vector3(3, 0, 0),
            f => f.m_conversion.Add(new Fermenter.ItemConversion { m_from = Item("Honey"), m_to = Item("Raspberry") }));
        var hive = Build<Beehive>("beehive", new Vector3(-20, 0, 0));
        Give("Honey", 1);
        Use(mead);

        Assert.Equal(permitted, Timers(Hover(mead)).Length > 0);
        Assert.Equal(permitted, Timers(Hover(hive)).Length > 0);
    }

    // ---------------------------------------------------------------- animals and eggs

    private static Tameable Boar() => Build<Tameable>("boar", new Vector3(3, 0, 0), t =>
    {
        // A Character, MonsterAI, Procreation and Growup are added so the hover can report taming,
        // hunger, pregnancy and growing up.
        t.gameObject.AddComponent<Character>().m_name = "Boar";
        t.gameObject.AddComponent<MonsterAI>();
        t.gameObject.AddComponent<Procreation>();
        t.gameObject.AddComponent<Growup>();
    });

    [Fact]
    public void Wild_animal_shows_taming_time_or_why_taming_paused()
    {
        Tameable boar = Boar();
        // An unfed wild boar shows only why taming is paused; the test reads the first line.
        Assert.Equal("Taming paused: hungry, feed it", Timers(Hover(boar))[0]);

        boar.OnConsumedItem(null);
        Seconds(1);
        // One second after feeding: taming has about 30 min left, the fed timer has 0:29 of its 30
        // s, and growing up has 49:59 of 50 min.
        Assert.Equal(new[] { "Tamed in ~29:59", "Fed for 0:29 more", "Grows up in 49:59" }, Timers(Hover(boar)));

        // A friend nearby with the taming boost doubles the speed.
        var friend = new GameObject("friend");
        friend.AddComponent<ZNetView>();
        // The friend's status effect carries the TamingBoost attribute, and with it the taming
        // estimate drops from about 30 to 15 minutes.
        friend.AddComponent<Player>().GetSEMan().AddStatusEffect(new StatusEffect { m_name = "boost", m_attributes = StatusEffect.StatusAttribute.TamingBoost });
        Assert.Equal("Tamed in ~15:00", Timers(Hover(boar))[0]);

        // Alerting the monster AI makes taming pause for fright; this reason wins even though the
        // boar is fed.
        boar.m_monsterAI.SetAlerted(true);
        Assert.Equal("Taming paused: frightened", Timers(Hover(boar))[0]);
    }

    [Fact]
    public void Tame_animal_shows_hunger_pregnancy_and_growing_up()
    {
        Tameable boar = Boar();
        boar.Tame();
        boar.OnConsumedItem(null);
        // Setting the pregnant ZDO value to the current network time marks the boar as just mated.
        boar.m_nview.GetZDO().Set(ZDOVars.s_pregnant, ZNet.instance.GetTime().Ticks); // what the game marks when it mates

        Assert.Equal(new[] { "Hungry in 0:30", "Baby in 0:10", "Grows up in 50:00" }, Timers(Hover(boar)));
        // After 31 s the 30 s fed time has run out and the 10 s pregnancy is overdue, while
        // growing up has gone from 50:00 to 49:29.
        Seconds(31);
        Assert.Equal(new[] { "Hungry: feed it", "Baby any moment", "Grows up in 49:29" }, Timers(Hover(boar)));
    }

    private static EggGrow Egg(int stack = 1) => Build<EggGrow>("ChickenEgg", new Vector3(3, 0, 1), e =>
    {
        var drop = e.gameObject.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = "$item_chicken_egg";
        drop.m_itemData.m_stack = stack;
    });

    [Fact]
    public void Egg_shows_what_it_lacks_then_its_hatch_time()
    {
        // A fresh egg with neither a fire nor a roof lists both missing conditions on one line.
        Assert.Equal(new[] { "Not hatching: needs warmth and a roof" }, Timers(Hover(Egg())));

        Build<Fireplace>("fire", new Vector3(3, 0, 0));
        // The new egg now stands next to the fire, so only the roof is still missing.
        Assert.Equal(new[] { "Not hatching: needs a roof" }, Timers(Hover(Egg())));

        Roof(new Vector3(3, 0, 0));
        EggGrow egg = Egg();
        Seconds(60);
        // After 60 s the line reads 29:00, so a warm, roofed egg hatches in thirty minutes.
        Assert.Equal(new[] { "Hatches in 29:00" }, Timers(Hover(egg)));
        // A stack of two eggs shows no line at all, matching the comment that a stack never
        // hatches.
        Assert.Empty(Timers(Hover(Egg(stack: 2)))); // a stack never hatches
    }

    // ---------------------------------------------------------------- beehive and sap

    [Theory]
    [InlineData("", "Next honey in 20:00 · full in 1:20:00")]
    [InlineData("full", "Full")]
    [InlineData("wrong area", "Not producing: wrong area")]
    [InlineData("roof", "Not producing: needs free space around it")]
    public void Beehive_shows_next_honey_full_or_why_not(string state, string line)
    {
        if (state == "roof") Roof(new Vector3(3, 0, 0));
        // Only the "wrong area" case clears the allowed-biome flag; the other cases keep it set.
        var hive = Build<Beehive>("beehive", new Vector3(3, 0, 0), h => h.m_inAllowedBiome = state != "wrong area");
        if (state == "full")
        {
            // In the full case the network clock jumps forward four 1200 s honey periods, one
            // 20:00 each. The extra 1.1 s gives the hive an update in which to count them, so its
            // level reads 4.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + 4 * 1200);
            Seconds(1.1f);
            Assert.Equal(4, hive.GetHoneyLevel());
        }

        // The "roof" case puts the roof in place before the hive is built. The hive reports that
        // as a lack of free space around it.
        Assert.Equal(new[] { line }, Timers(Hover(hive)));
    }

    [Fact]
    public void Sap_collector_shows_next_sap_while_the_root_gives()
    {
        var root = new GameObject("root").AddComponent<ResourceRoot>();
        var tap = Build<SapCollector>("sapcollector", new Vector3(3, 0, 0), c => c.m_root = root);
        Seconds(20);
        // After 20 s the line shows 40 s to go, so one sap takes a minute here.
        Assert.Equal(new[] { "Next sap in 0:40" }, Timers(Hover(tap)));

        // With the root's level at zero the tap has nothing to collect, and its timer line goes
        // away entirely.
        root.m_level = 0f;
        Assert.Empty(Timers(Hover(tap)));
    }
}
