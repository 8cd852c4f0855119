// The map jobs as a player meets them: portal pins, player colours, beacons, the clock, creature dots
// and look pings. Other players, and the server of a client, are played by hand on the other end of a
// ZRpc pair with the mod's own wire format.
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using VikingQoL.Core;
using VikingQoL.Modules.Map;
using Xunit;

namespace VikingQoL.Tests;

/// <summary>
/// Checks the map features from a player's side. Each test changes game objects, settings or
/// incoming packages, lets game time run with Seconds or Frames, and then reads back minimap pins,
/// icon colours, the clock text, console replies and what the far end of each connection received.
/// Join and JoinServer each build an in-process ZRpc pair. Listen records the mod's messages and
/// routed RPCs arriving at the far end, and PortalList, ColorTable or BeaconTable decode them; each
/// reader expects format version 1 and then a count. Dispose disconnects peers, clears beacons and
/// timed pings, and puts the small map back so the next test starts in a single-player world.
/// </summary>
public class MapTests : GameTest
{
    // ---- Portal pins ----

    [Fact]
    public void Portal_pins_follow_the_portals_and_reach_players_with_the_mod()
    {
        // Home gets a tag and shed gets an empty one. Only Home's ZDO gets a connection below, so
        // shed is the portal reported as unlinked.
        ZNetView home = Portal(new Vector3(20, 0, 10), "Home"), shed = Portal(new Vector3(-30, 0, 40), "");
        Portal(new Vector3(3000, 0, 3000), "Far"); // never explored
        home.GetZDO().SetConnection(ZDOExtraData.ConnectionType.Portal, shed.GetZDO().m_uid);
        // Eleven seconds of game time let the portal scan run before the pins are read.
        Seconds(11);
        // Pins are sorted by name. The empty tag is drawn as "(no name)", Home has no suffix
        // because it is linked, and Far is missing because its ground was never explored.
        Assert.Equal(new[] { "(no name) (unlinked)", "Home" }, PortalPins());

        Remote bjorn = Join(5, "Bjorn", Vector3.zero), astrid = Join(6, "Astrid", Vector3.zero, withMod: false);
        // Bjorn sent the version handshake, so he gets the full list, including the unexplored
        // Far. The empty tag arrives raw, so the suffix PortalList adds leaves a leading space.
        Assert.Equal(new[] { "Home", " (unlinked)", "Far (unlinked)" }, PortalList(bjorn.Of("VikingQoL_Portals").Single()));
        // Astrid joined without the mod, so nothing of the mod's reaches her.
        Assert.Empty(astrid.Got);

        // The new tag and the destroyed portal must both show after the next scan. Home keeps its
        // connection value, so it is still listed as linked.
        home.GetZDO().Set(ZDOVars.s_tag, "Base");
        Object.Destroy(shed.gameObject);
        Seconds(11);
        Assert.Equal(new[] { "Base" }, PortalPins());
        // Last() is the second broadcast, which went out because the list changed.
        Assert.Equal(new[] { "Base", "Far (unlinked)" }, PortalList(bjorn.Of("VikingQoL_Portals").Last()));

        Seconds(11); // nothing changed: nothing sent
        // There are still two broadcasts after the third wait, so an unchanged list is not sent
        // again.
        Assert.Equal(2, bjorn.Of("VikingQoL_Portals").Count);
        Assert.Empty(astrid.Got);
    }

    /// <summary>
    /// Each row turns one switch off and gives the expected pin names, comma-joined in name order.
    /// The server sends Gate (linked), an untagged unlinked portal, and Far (linked but 3000 m out,
    /// outside explored ground).
    /// </summary>
    [Theory]
    [InlineData(null, "(no name) (unlinked),Gate")]
    [InlineData("PortalPinsOnlyExplored", "(no name) (unlinked),Far,Gate")]
    [InlineData("ShowPortalPins", "")]
    [InlineData("PortalPinsEnabled", "")] // the server's setting
    public void A_client_shows_the_servers_portals_as_the_settings_say(string off, string shown)
    {
        Remote server = JoinServer();
        // The server-side switch can only come from the server, so it arrives as a config-sync
        // package: format 1, locked true, one entry, then the key and the value.
        if (off == "PortalPinsEnabled")
            server.End.Invoke(ConfigSync.RpcName, Package(1, true, 1, "Map.PortalPinsEnabled", "false"));
        else if (off != null)
            Setting(off, false);
        server.End.Invoke("VikingQoL_Portals", Package(1, 3,
            new ZDOID(1, 1), new Vector3(10, 0, 10), "Gate", true,
            new ZDOID(1, 2), new Vector3(-20, 0, 5), "", false,
            new ZDOID(1, 3), new Vector3(3000, 0, 0), "Far", true));
        Seconds(1.5f);
        // With PortalPinsOnlyExplored off, Far shows as well. Either of the other two switches
        // leaves no pins, so the joined string is empty.
        Assert.Equal(shown, string.Join(",", PortalPins()));
    }

    // ---- Player colours ----

    [Fact]
    public void Player_colours_reach_the_server_go_to_players_with_the_mod_and_tint_the_map()
    {
        // Bjorn has the mod and Astrid does not.
        Remote bjorn = Join(5, "Bjorn", new Vector3(30, 0, 0)), astrid = Join(6, "Astrid", new Vector3(-30, 0, 0), withMod: false);
        // Bjorn announces his colour as a hex string, the same form the server later relays in its
        // table.
        bjorn.End.Invoke("VikingQoL_Color", "#FF0000");
        Seconds(1.5f);
        Assert.Equal(new Color(1, 0, 0), Tint(Pin("Bjorn")));
        // Astrid never sent a colour, so her pin keeps the plain white icon.
        Assert.Equal(Color.white, Tint(Pin("Astrid")));
        // The local player's own marker on the small map carries the local colour.
        Assert.Equal(PlayerColors.Mine(), Marker());
        // The table goes only to players with the mod. ColorTable sorts its "uid name hex" lines,
        // so uid 1 (the local Viking) comes before Bjorn's uid 5.
        Assert.Equal(new[] { "1 Viking " + Palette.ToHex(PlayerColors.Mine()), "5 Bjorn #FF0000" }, ColorTable(bjorn.Of("VikingQoL_Colors").Last()));
        Assert.Empty(astrid.Got);

        // The console command changes the setting and reports it. The new colour reaches Bjorn
        // only with the next broadcast, hence the wait.
        Assert.Contains("  Your map color is now blue.", Console("vqol color blue"));
        Seconds(1.5f);
        Palette.TryGet("blue", out _, out Color blue);
        Assert.Equal(blue, Marker());
        Assert.Contains("1 Viking " + Palette.ToHex(blue), ColorTable(bjorn.Of("VikingQoL_Colors").Last()));

        // Turning the display off whites out the pins and the own marker without dropping the
        // stored colours, which come back as soon as the display is on again.
        MapConfig.ShowPlayerColors.Value = false;
        Seconds(0.5f);
        Assert.Equal(Color.white, Tint(Pin("Bjorn")));
        Assert.Equal(Color.white, Marker());
        MapConfig.ShowPlayerColors.Value = true;
        Seconds(0.5f);
        Assert.Equal(new Color(1, 0, 0), Tint(Pin("Bjorn")));

        // Astrid takes over Bjorn's pin: it must not keep his colour.
        ZNet.instance.Disconnect(bjorn.Peer);
        Seconds(1.5f);
        // After the disconnect his pin is gone. The check on Astrid is that the pin she now uses
        // has been reset to white.
        Assert.Null(Pin("Bjorn"));
        Assert.Equal(Color.white, Tint(Pin("Astrid")));
    }

    [Fact]
    public void A_client_sends_its_colour_and_paints_the_others_from_the_servers_table()
    {
        // The colour is chosen before joining, so the client must send it once the connection is
        // up, not only when it changes.
        Console("vqol color green");
        Remote server = JoinServer();
        Seconds(1.5f);
        Palette.TryGet("green", out _, out Color green);
        // Single() means exactly one colour message reached the server after the join.
        Assert.Equal(Palette.ToHex(green), server.Of("VikingQoL_Color").Single().ReadString());

        // The server's table is format 1, one entry, uid 1, a name and a hex colour. The client
        // paints Astrid's pin from it.
        server.End.Invoke("VikingQoL_Colors", Package(1, 1, 1L, "Astrid", "#00FF00"));
        Seconds(0.5f);
        Assert.Equal(new Color(0, 1, 0), Tint(Pin("Astrid")));

        Console("vqol color #123456");
        Seconds(1.5f);
        // A colour given as hex on the console is sent on unchanged.
        Assert.Equal("#123456", server.Of("VikingQoL_Color").Last().ReadString());
    }

    [Fact]
    public void The_next_worlds_map_shows_your_colour_again()
    {
        // The wait lets the marker get its colour before the map is replaced.
        Seconds(0.5f);
        Assert.Equal(PlayerColors.Mine(), Marker());
        // Destroying the map and adding a fresh Minimap is how a new world's map appears here. The
        // colour must be applied to it again without any setting changing.
        Object.DestroyImmediate(Map.gameObject);
        new GameObject("Minimap").AddComponent<Minimap>();
        Seconds(0.5f);
        Assert.Equal(PlayerColors.Mine(), Marker());
    }

    // ---- Beacons ----

    [Fact]
    public void Middle_click_on_the_map_puts_down_and_picks_up_your_beacon_for_everyone()
    {
        Remote bjorn = Join(5, "Bjorn", new Vector3(30, 0, 0));
        PressKey(KeyCode.M);
        ClickMap(1060, 540); // 100 px right of the centre: 200 m east
        Seconds(1.5f);
        // Beacons are Ping-type pins. After one click there is exactly one, named after the local
        // player.
        Minimap.PinData mine = Pins(Minimap.PinType.Ping).Single();
        // A remove time of 0 means the beacon never expires, unlike the game's own pings.
        Assert.Equal(("Viking", new Vector3(200, 0, 0), 0f), (mine.m_name, mine.m_pos, mine.m_removeTime));
        Assert.Equal(PlayerColors.Mine(), Tint(mine));
        // Each shown beacon has a beam; Beams counts every LineRenderer in the scene.
        Assert.Single(Beams());
        // Labels are read from text under the Chat object.
        Assert.Contains("Viking: BEACON · 200 m", Labels());
        Assert.Contains("  Your beacon is at 200, 0.", Console("vqol beacon"));
        // Bjorn receives the whole beacon table as "uid name x z" lines, with no height.
        Assert.Equal(new[] { "1 Viking 200 0" }, BeaconTable(bjorn.Of("VikingQoL_Beacons").Last()));

        // Bjorn places a beacon by sending its position. His pin drops the height of 5 to 0. The
        // label's 112 m matches the distance from the origin: √(100² + 50²) ≈ 111.8.
        bjorn.End.Invoke("VikingQoL_BeaconSet", new Vector3(-100, 5, 50));
        Seconds(1);
        Minimap.PinData his = Pins(Minimap.PinType.Ping).Single(p => p.m_name == "Bjorn");
        Assert.Equal(new Vector3(-100, 0, 50), his.m_pos);
        Assert.Contains("Bjorn: BEACON · 112 m", Labels());

        // With beacons hidden, the beams go but both pins stay.
        MapConfig.ShowBeacons.Value = false;
        Seconds(1);
        Assert.Empty(Beams());
        Assert.Equal(2, Pins(Minimap.PinType.Ping).Count);
        MapConfig.ShowBeacons.Value = true;

        ClickMap(1070, 540); // 20 m from it: picks it up
        Seconds(1);
        Assert.DoesNotContain(Pins(Minimap.PinType.Ping), p => p.m_name == "Viking");
        // After the pick-up, only Bjorn's beacon is left in the table sent to him.
        Assert.Equal(new[] { "5 Bjorn -100 50" }, BeaconTable(bjorn.Of("VikingQoL_Beacons").Last()));

        // 100 px above the centre places a fresh beacon 200 m north, so the console command below
        // has one to clear.
        ClickMap(960, 640);
        Seconds(1);
        Assert.Contains("  Your beacon is removed.", Console("vqol beacon clear"));
        // Bjorn leaving removes his beacon. The local one is already cleared, so no pins or beams
        // remain.
        ZNet.instance.Disconnect(bjorn.Peer);
        Seconds(1.5f);
        Assert.Empty(Pins(Minimap.PinType.Ping));
        Assert.Empty(Beams());
    }

    [Fact]
    public void A_client_asks_the_server_for_its_beacon_and_shows_the_servers_table()
    {
        Remote server = JoinServer();
        // The server's table here is format 1, one entry: uid 1, "Astrid", x 10, z 20. The pin is
        // placed at height 0.
        server.End.Invoke("VikingQoL_Beacons", Package(1, 1, 1L, "Astrid", 10f, 20f));
        Seconds(1);
        Assert.Equal(new Vector3(10, 0, 20), Pins(Minimap.PinType.Ping).Single(p => p.m_name == "Astrid").m_pos);

        PressKey(KeyCode.M);
        // As a client, the click asks the server instead of placing the beacon itself, with the
        // position 100 px above the centre: 200 m north.
        ClickMap(960, 640);
        Assert.Equal(new Vector3(0, 0, 200), server.Of("VikingQoL_BeaconSet").Single().ReadVector3());
        // The server's reply lists both beacons, and the console then reports the local one at 0,
        // 200.
        server.End.Invoke("VikingQoL_Beacons", Package(1, 2, 1L, "Astrid", 10f, 20f, 2L, "Viking", 0f, 200f));
        Seconds(1);
        Assert.Contains("  Your beacon is at 0, 200.", Console("vqol beacon"));

        // 110 px above the centre is 220 m north, 20 m from the beacon. That makes the click a
        // pick-up, so the client sends a clear request rather than a new position.
        ClickMap(960, 650);
        Assert.Single(server.Of("VikingQoL_BeaconClear"));
    }

    [Fact]
    public void With_beacons_off_middle_click_is_the_games_ping()
    {
        // BeaconsEnabled and LookPingDuration are synced settings, so their local values are set
        // through LocalEntry.
        MapConfig.BeaconsEnabled.LocalEntry.Value = false;
        MapConfig.LookPingDuration.LocalEntry.Value = 30f; // for look pings only
        PressKey(KeyCode.M);
        ClickMap(1060, 540);
        Frames(2);
        Minimap.PinData ping = Pins(Minimap.PinType.Ping).Single();
        Assert.Equal(("Viking", new Vector3(200, 0, 0)), (ping.m_name, ping.m_pos));
        // The game's ping expires after a few seconds, so its remove time is near. The 30 s
        // look-ping duration must not apply to it.
        Assert.InRange(ping.m_removeTime - Time.time, 1f, 10f);
        Assert.Empty(Beacons.Table);
        Assert.Contains("  Beacons are off here: middle-click on the map is the normal ping.", Console("vqol beacon"));
    }

    // ---- Clock ----

    [Theory]
    [InlineData(0.1505, false, "6:00 AM", false)]
    [InlineData(0.5, false, "12:00 PM", false)]
    [InlineData(0.9, false, "8:00 PM", true)]
    [InlineData(0.001, false, "12:00 AM", true)]
    [InlineData(0.9, true, "20:00", true)]
    public void The_clock_under_the_minimap_shows_day_time_and_what_comes_next(double fraction, bool h24, string time, bool night)
    {
        MapConfig.Clock24Hour.Value = h24;
        // Net time is four whole days plus the row's fraction of a day, so the clock must say Day
        // 4 and the row's time.
        ZNet.instance.SetNetTime((4 + fraction) * EnvMan.instance.m_dayLengthSec);
        // Waits just over a second so the clock text has been refreshed.
        Seconds(1.1f);
        TMP_Text clock = Clock();
        Assert.True(clock.gameObject.activeSelf);
        // The last part names the next change: "day in" while it is night, "night in" by day.
        Assert.StartsWith($"Day 4 · {time} · {(night ? "day" : "night")} in ", clock.text);
        // Night text is tinted bluer and day text redder.
        Assert.True(night ? clock.color.b > clock.color.r : clock.color.r > clock.color.b);

        MapConfig.ShowNightCountdown.Value = false;
        Seconds(1.1f);
        Assert.Equal($"Day 4 · {time}", Clock().text);
    }

    [Theory]
    [InlineData("ClockEnabled")]
    [InlineData("ShowClock")]
    [InlineData("map")]
    public void The_clock_hides_when_off_or_while_the_big_map_is_open(string what)
    {
        // The clock starts shown. Each row then hides it a different way: with either setting, or
        // by opening the big map with M.
        Seconds(1.1f);
        Assert.True(Clock().gameObject.activeSelf);
        if (what == "map") PressKey(KeyCode.M);
        else Setting(what, false);
        Frames(2);
        Assert.False(Clock().gameObject.activeSelf);
    }

    // ---- Creature dots ----

    [Fact]
    public void Creatures_near_you_show_as_dots_in_their_colours_and_follow_them()
    {
        // Troll and far use the helper's default ForestMonsters faction. Boar is an animal, and
        // wolf is an animal flagged as tamed. Far stands 80 m away, and dead is killed before the
        // first look.
        Character troll = Creature(new Vector3(20, 0, 0)), boar = Creature(new Vector3(0, 0, 30), Character.Faction.AnimalsVeg);
        Character wolf = Creature(new Vector3(-10, 0, 0), Character.Faction.AnimalsVeg, tamed: true);
        Character far = Creature(new Vector3(80, 0, 0)), dead = Creature(new Vector3(5, 0, 5));
        dead.Damage(100);
        Seconds(0.5f);
        // DotColor gives null when no dot sits at a creature's position, which covers both
        // out-of-range and dead creatures.
        Assert.Equal(new[] { "red", "yellow", "green", null, null }, new[] { troll, boar, wolf, far, dead }.Select(DotColor));

        // Troll stays close, far comes in to 40 m, wolf leaves for 60 m and boar is killed.
        // DotColor matches on the current position, so a dot that did not follow would read null.
        troll.transform.position = new Vector3(25, 0, 5);
        far.transform.position = new Vector3(40, 0, 0);
        wolf.transform.position = new Vector3(-60, 0, 0);
        boar.Damage(100);
        Seconds(0.5f);
        // With the settings used here, 40 m is inside the dot range and 60 and 80 m are outside
        // it.
        Assert.Equal(new[] { "red", null, null, "red" }, new[] { troll, boar, wolf, far }.Select(DotColor));

        PressKey(KeyCode.M); // the big map: only when asked
        Seconds(0.5f);
        Assert.Null(DotColor(troll));
        MapConfig.EnemyMarkersOnLargeMap.Value = true;
        Seconds(0.5f);
        Assert.Equal("red", DotColor(troll));

        // Once troll is destroyed, the only dot left is far's.
        Object.Destroy(troll.gameObject);
        Seconds(0.5f);
        Assert.Equal(new[] { "red" }, Dots().Select(p => ColorName(Tint(p))));
    }

    /// <summary>
    /// The tamed creature here is a ForestMonster yet is expected green, so being tamed decides its
    /// colour over its faction. AllowEnemyMarkers off removes every kind of dot.
    /// </summary>
    [Theory]
    [InlineData("ShowEnemyMarkers", "yellow,green")]
    [InlineData("ShowAnimalMarkers", "red,green")]
    [InlineData("ShowTamedMarkers", "red,yellow")]
    [InlineData("AllowEnemyMarkers", "")]
    public void Each_kind_of_dot_shows_only_while_allowed_and_wanted(string off, string shown)
    {
        Creature(new Vector3(20, 0, 0));
        Creature(new Vector3(0, 0, 30), Character.Faction.AnimalsVeg);
        Creature(new Vector3(-10, 0, 0), tamed: true);
        Setting(off, false);
        Seconds(0.5f);
        string[] order = { "red", "yellow", "green" };
        // Colours are put in red, yellow, green order so the comparison does not depend on pin
        // order.
        Assert.Equal(shown, string.Join(",", Dots().Select(p => ColorName(Tint(p))).OrderBy(c => System.Array.IndexOf(order, c))));
    }

    [Fact]
    public void Your_dot_range_is_capped_by_the_servers_longest()
    {
        // Personal range 100 m, server maximum 30 m: the creature 25 m away gets a dot and the one
        // 40 m away does not.
        MapConfig.EnemyMarkerRange.Value = 100;
        MapConfig.EnemyMarkerMaxRange.LocalEntry.Value = 30;
        Character near = Creature(new Vector3(25, 0, 0)), beyond = Creature(new Vector3(0, 0, -40));
        Seconds(0.5f);
        Assert.Equal(new[] { "red", null }, new[] { near, beyond }.Select(DotColor));
    }

    // ---- Look ping ----

    [Fact]
    public void The_look_ping_key_pings_the_spot_under_the_crosshair_for_everyone()
    {
        Remote bjorn = Join(5, "Bjorn", new Vector3(30, 0, 0));
        MapConfig.LookPingDuration.LocalEntry.Value = 20f;
        Me.m_lookPitch = 45f; // looking down, 1.6 m ahead
        Frames(2);
        PressKey(KeyCode.Mouse2);
        Frames(2);
        Minimap.PinData ping = Pins(Minimap.PinType.Ping).Single();
        Assert.Equal("Viking", ping.m_name);
        Assert.Equal(new Vector3(0, 0, 1.6f), Round(ping.m_pos));
        // Each RoutedRPC package Bjorn got is unpacked. Exactly one calls ChatPing, and its
        // parameters start with the pinged position.
        ZRoutedRpc.RoutedRPCData sent = bjorn.Of("RoutedRPC").Select(p => ZRoutedRpc.RoutedRPCData.Unpack(p.ReadPackage())).Single(d => d.m_methodName == "ChatPing");
        Assert.Equal(ping.m_pos, new ZPackage(sent.m_parameters).ReadVector3());

        // The duration is 20 s: the ping is still there at 18 s and gone at 21 s.
        Seconds(18);
        Assert.Single(Pins(Minimap.PinType.Ping));
        Seconds(3);
        Assert.Empty(Pins(Minimap.PinType.Ping));

        // Rebinding takes the look ping off middle-click entirely.
        Assert.Contains("  Your look ping key is now G.", Console("vqol pingkey G"));
        PressKey(KeyCode.Mouse2);
        Frames(2);
        Assert.Empty(Pins(Minimap.PinType.Ping));
        PressKey(KeyCode.G);
        Frames(2);
        Assert.Single(Pins(Minimap.PinType.Ping));
    }

    /// <summary>
    /// Each row blocks the look ping: the big map is open, a hammer is equipped, the setting is
    /// off, or the player looks 30° up into the sky.
    /// </summary>
    [Theory]
    [InlineData("map")]
    [InlineData("hammer")]
    [InlineData("LookPingEnabled")]
    [InlineData("sky")]
    public void No_look_ping_while_a_window_is_open_building_or_turned_off(string state)
    {
        Me.m_lookPitch = state == "sky" ? -30f : 45f;
        Frames(1);
        switch (state)
        {
            case "map": PressKey(KeyCode.M); break;
            case "hammer": Me.EquipItem(Give("Hammer", 1)); break;
            case "LookPingEnabled": Setting(state, false); break;
        }
        PressKey(KeyCode.Mouse2);
        Frames(2);
        // Only pins with a remove time count here, since beacons never expire.
        Assert.DoesNotContain(Map.m_pins, p => p.m_removeTime > 0f);
    }

    // ---- Helpers ----

    // The other end of a connection, and what arrived there.
    private sealed class Remote
    {
        /// <summary>
        /// The far side's end of the pair: invoking on it sends to the game as this player or
        /// server.
        /// </summary>
        public ZRpc End;
        public ZNetPeer Peer;
        /// <summary>
        /// Every recorded message in arrival order, with its raw argument package.
        /// </summary>
        public readonly List<(string Name, ZPackage Args)> Got = new();
        /// <summary>
        /// Returns fresh copies that read from the start, so one package can be read in one call
        /// and again in a later one.
        /// </summary>
        public List<ZPackage> Of(string name) => Got.Where(g => g.Name == name).Select(g => new ZPackage(g.Args.GetArray())).ToList();
    }

    private static Remote Listen(ZRpc end)
    {
        var remote = new Remote { End = end };
        // Only these names are recorded. Each handler is put straight into m_functions and keeps
        // the raw package.
        foreach (string name in new[] { "VikingQoL_Color", "VikingQoL_Colors", "VikingQoL_Portals", "VikingQoL_Beacons",
                     "VikingQoL_BeaconSet", "VikingQoL_BeaconClear", "RoutedRPC" })
            end.m_functions[name] = (_, args) => remote.Got.Add((name, args));
        return remote;
    }

    // Another player joins this server; with the mod they pass the version check.
    private static Remote Join(long uid, string name, Vector3 pos, bool withMod = true)
    {
        // mine stays with the game as the peer's connection, and theirs plays the other player.
        ZRpc.CreatePair(out ZRpc mine, out ZRpc theirs);
        Remote remote = Listen(theirs);
        // The character ZDOID uses the uid as its user part, and m_refPos is where the player is
        // placed.
        remote.Peer = new ZNetPeer(mine, uid, name) { m_characterID = new ZDOID(uid, 1), m_refPos = pos };
        ZNet.instance.AddPeer(remote.Peer);
        // Without this version message the player counts as not having the mod and gets none of
        // its messages.
        if (withMod) theirs.Invoke("VikingQoL_Version", Plugin.Version);
        // Two frames let the game handle the join and the handshake.
        Frames(2);
        return remote;
    }

    // This process joins a server with the mod; its host Astrid stands 40 m east.
    private static Remote JoinServer()
    {
        // Destroying the current ZNet ends the single-player session so StartClient can make this
        // process a client.
        Object.DestroyImmediate(ZNet.instance.gameObject);
        ZRpc.CreatePair(out ZRpc mine, out ZRpc theirs);
        Remote server = Listen(theirs);
        ZNetPeer host = ZNet.StartClient(mine).GetServerPeer();
        (host.m_playerName, host.m_characterID, host.m_refPos) = ("Astrid", new ZDOID(1, 9), new Vector3(40, 0, 0));
        // The server side sends its version, telling the client that the server runs the mod.
        theirs.Invoke("VikingQoL_Version", Plugin.Version);
        Frames(2);
        return server;
    }

    public override void Dispose()
    {
        // Who joined leaves, windows close, and the world is single player again.
        if (ZNet.instance != null && ZNet.instance.IsServer())
        {
            // Read before disconnecting, since the list is emptied by the loop.
            bool joined = ZNet.instance.GetPeers().Count > 0;
            foreach (ZNetPeer peer in ZNet.instance.GetPeers().ToArray()) ZNet.instance.Disconnect(peer);
            ZNet.instance.m_openServer = false;
            if (Beacons.TryGetMine(out _)) Beacons.ClearMine();
            if (joined) Seconds(1.1f); // their colours and beacons go
        }
        // Closes the big map, console, chat and menu, then removes timed pings. Beacons never
        // expire, so they are handled above.
        Map.SetMapMode(Minimap.MapMode.Small);
        global::Console.instance.m_chatWindow.gameObject.SetActive(false);
        Chat.instance.m_chatWindow.gameObject.SetActive(false);
        Menu.instance.Hide();
        foreach (Minimap.PinData ping in Map.m_pins.Where(p => p.m_removeTime > 0f).ToList()) Map.RemovePin(ping);
        Me.m_lookPitch = 0f;
        base.Dispose();
        if (Minimap.instance == null) new GameObject("Minimap").AddComponent<Minimap>(); // as the world has one
    }

    private static ZPackage Package(params object[] values) => ZPackage.FromArgs(values);

    /// <summary>
    /// Looks the entry up by key alone, so the key must be unique across every section of the
    /// config file or Single throws.
    /// </summary>
    private static void Setting(string key, bool value) =>
        ModConfig.File.Single(p => p.Key.Key == key).Value.BoxedValue = value;

    /// <summary>
    /// The screen centre is 960, 540, and at the big map's zoom here 1 px is 2 m: 100 px right is
    /// 200 m east, 100 px up is 200 m north.
    /// </summary>
    private static void ClickMap(float x, float y)
    {
        Input.SetMousePosition(new Vector3(x, y));
        PressKey(KeyCode.Mouse2);
    }

    private static ZNetView Portal(Vector3 pos, string tag)
    {
        var go = new GameObject("portal_wood");
        go.transform.position = pos;
        ZNetView view = go.AddComponent<ZNetView>();
        view.GetZDO().Set(ZDOVars.s_tag, tag);
        return view;
    }

    private static Character Creature(Vector3 pos, Character.Faction faction = Character.Faction.ForestMonsters, bool tamed = false)
    {
        var go = new GameObject("Creature");
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        Character creature = go.AddComponent<Character>();
        creature.m_faction = faction;
        // Taming is only a flag on the creature's ZDO.
        if (tamed) creature.m_nview.GetZDO().Set(ZDOVars.s_tamed, true);
        return creature;
    }

    private static Minimap Map => Minimap.instance;
    private static List<Minimap.PinData> Pins(Minimap.PinType type) => Map.m_pins.Where(p => p.m_type == type).ToList();
    private static Minimap.PinData Pin(string name) => Map.m_playerPins.SingleOrDefault(p => p.m_name == name);
    /// <summary>
    /// Portal pins are Icon4 pins. The names are sorted so placement order does not matter.
    /// </summary>
    private static List<string> PortalPins() => Pins(Minimap.PinType.Icon4).Select(p => p.m_name).OrderBy(n => n).ToList();
    /// <summary>
    /// Creature dots are Player-type pins that are not in m_playerPins, the real players' pins.
    /// </summary>
    private static List<Minimap.PinData> Dots() => Pins(Minimap.PinType.Player).Except(Map.m_playerPins).ToList();
    /// <summary>
    /// Matches on exact position and gives null when no dot is there.
    /// </summary>
    private static string DotColor(Character c) => Dots().Where(p => p.m_pos == c.transform.position).Select(p => ColorName(Tint(p))).SingleOrDefault();
    /// <summary>
    /// High red and high green together read as yellow, e.g. (1, 0.9, 0). Otherwise the larger of
    /// the two decides, so (1, 0, 0) is red and (0, 1, 0) is green.
    /// </summary>
    private static string ColorName(Color c) => c.r > 0.7f && c.g > 0.7f ? "yellow" : c.r > c.g ? "red" : "green";
    private static Color Tint(Minimap.PinData pin) => pin.m_iconElement.color;
    /// <summary>
    /// The small-map marker's Image, found even when inactive.
    /// </summary>
    private static Color Marker() => Map.m_smallMarker.GetComponentInChildren<Image>(true).color;
    /// <summary>
    /// The clock is a child of the small map's parent, found by its name VikingQoL_Clock.
    /// </summary>
    private static TMP_Text Clock() => Map.m_smallRoot.transform.parent.Find("VikingQoL_Clock").GetComponent<TMP_Text>();
    private static LineRenderer[] Beams() => Object.FindObjectsByType<LineRenderer>(FindObjectsSortMode.None);
    private static List<string> Labels() => Chat.instance.GetComponentsInChildren<TMP_Text>(true).Select(t => t.text).ToList();
    /// <summary>
    /// Rounds to 0.1 m so a computed 1.59… compares equal to 1.6.
    /// </summary>
    private static Vector3 Round(Vector3 v) => new Vector3(Mathf.Round(v.x * 10) / 10, Mathf.Round(v.y * 10) / 10, Mathf.Round(v.z * 10) / 10);

    // The mod's own packages, read as a player with the mod reads them.
    private static List<string> PortalList(ZPackage args)
    {
        // The arguments wrap one package: format version 1, a count, then for each portal its
        // ZDOID, position, tag and linked flag.
        ZPackage p = args.ReadPackage();
        Assert.Equal(1, p.ReadInt());
        var list = new List<string>();
        for (int n = p.ReadInt(); n > 0; n--)
        {
            p.ReadZDOID();
            p.ReadVector3();
            string tag = p.ReadString();
            // Unlinked portals get a suffix, so an empty tag becomes " (unlinked)".
            list.Add(p.ReadBool() ? tag : tag + " (unlinked)");
        }
        return list;
    }

    private static List<string> ColorTable(ZPackage args)
    {
        ZPackage p = args.ReadPackage();
        Assert.Equal(1, p.ReadInt());
        var list = new List<string>();
        for (int n = p.ReadInt(); n > 0; n--) list.Add($"{p.ReadLong()} {p.ReadString()} {p.ReadString()}");
        // Sorted so the assertion does not depend on the sender's order.
        return list.OrderBy(s => s).ToList();
    }

    private static List<string> BeaconTable(ZPackage args)
    {
        ZPackage p = args.ReadPackage();
        Assert.Equal(1, p.ReadInt());
        var list = new List<string>();
        // Only x and z are sent; a beacon has no height on the wire.
        for (int n = p.ReadInt(); n > 0; n--) list.Add($"{p.ReadLong()} {p.ReadString()} {p.ReadSingle()} {p.ReadSingle()}");
        return list.OrderBy(s => s).ToList();
    }
}
