using System.Linq;
using TMPro;
using UnityEngine;
using VikingQoL.Modules.Base;
using VikingQoL.Modules.Building;
using Xunit;

namespace VikingQoL.Tests;

// Building and base: build reach, build camera, comfort range, comfort panel, hammer hover, fire warmth, extension range.
public class BuildBaseTests : GameTest
{
    public override void Dispose()
    {
        // Hammer away first: a build camera left on would freeze the next test's player.
        Me.GetInventory().RemoveAll();
        // These flags come from the refusal cases of the build camera test; left set, the next
        // test's B press would be refused again.
        Me.m_sitting = Me.m_targeted = Me.m_teleporting = false;
        Me.m_standingOnShip = null;
        // Restores health after the "hit" case's 1 point of damage.
        Me.m_health = Me.m_maxHealth;
        // Undoes the "world" case, where this global key lets the build camera start with no
        // workbench; the null check covers a missing zone system.
        ZoneSystem.instance?.RemoveGlobalKey(GlobalKeys.NoWorkbench);
        // One frame lets the plug-in see the empty hands before the shared cleanup runs.
        Frames();
        base.Dispose();
    }

    /// <summary>
    /// With the hammer in hand, the hover text gains its comfort line and the build camera can
    /// start.
    /// </summary>
    private static void Hammer() => Me.EquipItem(Give("Hammer", 1));

    /// <summary>
    /// Single throws if the hammer's table has no piece of that name, or more than one.
    /// </summary>
    private static GameObject Prefab(string name) => Item("Hammer").m_itemData.m_shared.m_buildPieces.m_pieces.Single(p => p.name == name);

    // A piece from the hammer's table, put there by the player (or by the world).
    private static GameObject Build(string prefab, Vector3 pos, bool built = true)
    {
        GameObject go = Object.Instantiate(Prefab(prefab), pos, Quaternion.identity);
        // With built false no creator is set, and the fires listing reports such a fire as "not
        // player-built" with vanilla warmth.
        if (built) go.GetComponent<Piece>().SetCreator(Me.GetPlayerID());
        return go;
    }

    private static GameObject Furniture(string name, Piece.ComfortGroup group, int comfort, Vector3 pos)
    {
        // A bare piece with only a name, group and comfort value, for furniture the hammer table
        // lacks, such as the 2-comfort Bench.
        var go = new GameObject(name);
        go.transform.position = pos;
        Piece piece = go.AddComponent<Piece>();
        (piece.m_name, piece.m_comfortGroup, piece.m_comfort) = (name, group, comfort);
        return go;
    }

    // A fire with its own heat zone (collider set up by shape), built by the player.
    private static GameObject Fire(string name, Piece.ComfortGroup group, Vector3 pos, System.Action<GameObject> zone)
    {
        var go = new GameObject(name);
        // Adding components to an inactive object holds back their Awake until SetActive(true),
        // when the heat collider and EffectArea are already in place.
        go.SetActive(false);
        go.transform.position = pos;
        go.AddComponent<ZNetView>();
        Piece piece = go.AddComponent<Piece>();
        (piece.m_name, piece.m_comfortGroup, piece.m_comfort) = ("$" + name, group, 1);
        var heat = new GameObject("heat");
        heat.transform.SetParent(go.transform, false);
        zone(heat);
        heat.AddComponent<EffectArea>().m_type = EffectArea.Type.Heat;
        go.AddComponent<Fireplace>().m_name = "$" + name;
        go.SetActive(true);
        // Setting the creator makes the fire player-built, the case in which its zone is scaled.
        piece.SetCreator(Me.GetPlayerID());
        return go;
    }

    private static void Roof()
    {
        var go = new GameObject("roof");
        // An 80 by 80 m slab 4 m up covers every piece placed in these tests, which gives the +1
        // roof comfort.
        go.transform.position = new Vector3(0f, 4f, 0f);
        go.AddComponent<BoxCollider>().size = new Vector3(80f, 0.5f, 80f);
    }

    private static void Hold(KeyCode key, float seconds)
    {
        Input.Press(key);
        Seconds(seconds);
        Input.Release(key);
        // The extra frame lets the release be seen, so the movement stops. For example, W held 1 s
        // at 8 m/s moves the camera 8 m.
        Frames();
    }

    private static bool Resting => Me.GetSEMan().HaveStatusEffect(SEMan.s_statusEffectResting);

    private static Transform Camera => GameCamera.instance.transform;

    private static string Hover(GameObject go)
    {
        // Sets the hover target directly rather than by aiming the camera.
        Me.m_hovering = go;
        Seconds(0.6f); // past the comfort cache
        return Hud.instance.m_hoverName.text;
    }

    private static Transform PanelBox => Hud.instance.m_rootObject.transform.Find("VikingQoL_ComfortPanel");

    /// <summary>
    /// Aims straight north (+z) from the eye, so distance alone decides whether the reach allows
    /// it.
    /// </summary>
    private static bool Place(float distance) =>
        Me.PlacePiece(Prefab("fire_pit"), Me.m_eye.position + new Vector3(0f, 0f, distance), Quaternion.identity);

    /// <summary>
    /// Turned off, the 12 m setting is ignored and the game's 8 m applies: 8.3 m fails and 7.7 m
    /// succeeds. Turned on, 12.3 m fails and 11.7 m succeeds.
    /// </summary>
    [Theory]
    [InlineData(true, 12f, 12f)]
    [InlineData(false, 12f, 8f)]
    public void Build_reach_sets_how_far_the_hammer_places(bool enabled, float reach, float expected)
    {
        Hammer();
        Give("Stone", 5);
        Give("Wood", 2);
        Set(BuildingConfig.BuildReachEnabled, enabled);
        Set(BuildingConfig.BuildReach, reach);
        Frames();

        Assert.False(Place(expected + 0.3f));
        Assert.True(Place(expected - 0.3f));
    }

    [Fact]
    public void Build_camera_flies_free_near_a_workbench_and_builds_from_there()
    {
        Build("piece_workbench", Vector3.zero);
        Hammer();
        Give("Stone", 5);
        Give("Wood", 2);
        // Before the camera starts, 20 m is beyond the player's 8 m reach.
        Assert.False(Place(20f));
        Input.SetMousePosition(Vector3.zero); // mouse still, player looking north
        Frames();
        Me.m_lookYaw = Me.m_lookPitch = 0f;

        PressKey(KeyCode.B);
        Assert.StartsWith("Build camera: WASD move", Messages.Last());
        Vector3 start = Camera.position;
        Hold(KeyCode.W, 1f);
        Assert.Equal(8f, Camera.position.z - start.z, 1); // BuildCameraSpeed 8 m/s
        Assert.Equal(Vector3.zero, Me.transform.position); // the player stays frozen

        // At 8 m/s, half a second of Space raises the camera 4 m.
        Hold(KeyCode.Space, 0.5f);
        Assert.Equal(start.y + 4f, Camera.position.y, 1);
        Input.SetMousePosition(new Vector3(90f, 0f, 0f)); // turn right: W now moves along +x
        Hold(KeyCode.W, 0.5f);
        Assert.Equal(4f, Camera.position.x, 1);
        Assert.Equal(0f, Me.m_lookYaw); // the player doesn't turn either
        Input.SetMousePosition(Vector3.zero); // and back

        // Three seconds down would sink 24 m; the camera stops at 0.3 m instead.
        Hold(KeyCode.LeftControl, 3f);
        Assert.Equal(0.3f, Camera.position.y, 2); // never under the ground
        // Five seconds forward would travel 40 m, but the camera stops at 25 m from the player's
        // eye.
        Hold(KeyCode.W, 5f);
        Assert.Equal(25f, Vector3.Distance(Camera.position, Me.m_eye.position), 1); // BuildCameraRange
        Assert.True(Place(20f)); // the hammer reaches from the camera

        PressKey(KeyCode.B);
        Assert.Equal(4f, Vector3.Distance(Camera.position, Me.m_eye.position), 2); // back behind the player
        Assert.Equal(8f, Me.m_maxPlaceDistance);
    }

    [Theory]
    [InlineData("hammer", "Build camera: take out the hammer first.")]
    [InlineData("teleporting", "Build camera: not right now.")]
    [InlineData("sitting", "Build camera: stand up first.")]
    [InlineData("ship", "The build camera doesn't work on a ship.")]
    [InlineData("targeted", "Build camera: not while an enemy is after you.")]
    [InlineData("workbench", "Build camera needs a workbench nearby.")]
    [InlineData("off", "The build camera is turned off on this server.")]
    public void Build_camera_says_why_it_does_not_start(string why, string message)
    {
        // The bench stands 5 m away, or 25 m in the workbench case, past the 20 m build range.
        Build("piece_workbench", new Vector3(why == "workbench" ? 25f : 5f, 0f, 0f)); // build range 20 m
        if (why != "hammer") Hammer();
        Me.m_teleporting = why == "teleporting";
        Me.m_sitting = why == "sitting";
        Me.m_standingOnShip = why == "ship" ? new GameObject("karve") : null;
        Me.m_targeted = why == "targeted";
        if (why == "off") Set(BuildingConfig.BuildCameraEnabled, false);

        PressKey(KeyCode.B);
        Assert.Equal(message, Messages.Last());
        // Every refusal leaves the reach at the game's 8 m.
        Assert.Equal(8f, Me.m_maxPlaceDistance);
    }

    [Theory]
    [InlineData("below")]
    [InlineData("setting")]
    [InlineData("world")]
    public void Build_camera_starts_over_a_workbench_below_or_where_none_is_needed(string how)
    {
        Hammer();
        if (how == "below") Build("piece_workbench", new Vector3(5f, -30f, 0f)); // the range is measured flat
        if (how == "setting") Set(BuildingConfig.BuildCameraRequireWorkbench, false);
        if (how == "world") ZoneSystem.instance.SetGlobalKey(GlobalKeys.NoWorkbench);

        PressKey(KeyCode.B);
        Assert.StartsWith("Build camera: WASD move", Messages.Last());
        Seconds(1.5f); // past the area check
        // The camera is still running after the check, and the reach stays at 33 m rather than
        // falling back to 8 m.
        Assert.Equal(33f, Me.m_maxPlaceDistance);
    }

    [Theory]
    [InlineData("key", null)]
    [InlineData("hit", "Build camera off: you were hit.")]
    [InlineData("moved", "Build camera off: you were moved.")]
    [InlineData("hammer", "Build camera off.")]
    [InlineData("off", "The build camera is turned off on this server.")]
    [InlineData("workbench", "Build camera off: no workbench nearby.")]
    public void Build_camera_ends_and_says_why(string cause, string message)
    {
        GameObject bench = Build("piece_workbench", Vector3.zero);
        Hammer();
        PressKey(KeyCode.B);
        Hold(KeyCode.W, 1f);
        // Clearing the messages lets the "key" case prove that a deliberate switch-off prints
        // nothing, so LastOrDefault is null.
        Messages.Clear();

        switch (cause)
        {
            case "key": PressKey(KeyCode.B); break;
            case "hit": Me.Damage(1f); break;
            case "moved": Me.transform.position = new Vector3(3f, 0f, 0f); break;
            case "hammer": Me.UnequipItem(Me.GetRightItem()); break;
            case "off": Set(BuildingConfig.BuildCameraEnabled, false); break;
            case "workbench": Object.Destroy(bench); break;
        }
        // Every cause must end the camera within this 1.1 s wait.
        Seconds(1.1f);

        Assert.Equal(message, Messages.LastOrDefault());
        // Whatever the cause, the camera returns to its place 4 m from the eye.
        Assert.Equal(4f, Vector3.Distance(Camera.position, Me.m_eye.position), 2);
    }

    [Fact]
    public void Comfort_counts_furniture_within_the_comfort_range()
    {
        Roof();
        // At the default comfort range, which the panel shows as 20 m, this stool counts.
        Build("piece_chair", new Vector3(15f, 0f, 0f)); // beyond the game's own 10 m
        Frames();
        Assert.Equal(3, Me.GetComfortLevel()); // 1, +1 roof, +1 stool

        Set(BaseConfig.ComfortRange, 10f);
        Frames();
        // A 10 m range leaves the stool out: 1 + roof = 2.
        Assert.Equal(2, Me.GetComfortLevel());
    }

    [Fact]
    public void Comfort_panel_lists_each_group_while_resting()
    {
        Roof();
        Build("fire_pit", new Vector3(2f, 0f, 0f));
        Build("bed", new Vector3(-3f, 0f, 3f));
        Furniture("Bench", Piece.ComfortGroup.Chair, 2, new Vector3(3f, 0f, -3f));
        Build("piece_chair", new Vector3(-3f, 0f, -3f)); // the bench counts instead
        Furniture("Skull", Piece.ComfortGroup.None, 1, new Vector3(0f, 0f, 5f));
        // Two Skulls add 1 in total, since equal names count once; the Other row shows 2 for Skull
        // and Vase.
        Furniture("Skull", Piece.ComfortGroup.None, 1, new Vector3(0f, 0f, -5f)); // one per name
        Furniture("Vase", Piece.ComfortGroup.None, 1, new Vector3(5f, 0f, 5f));
        Frames(2);

        Assert.True(Resting);
        Assert.True(PanelBox.gameObject.activeSelf);
        string text = PanelBox.GetComponentInChildren<TMP_Text>(true).text;
        Assert.Equal(8, Me.GetComfortLevel()); // 1 + roof + fire + bed + bench 2 + skull + vase
        Assert.StartsWith("<b>Comfort 8</b><pos=72%><color=#9A9184>20 m</color>\nBase<pos=42%>2\n", text);
        Assert.Contains("Fire<pos=42%>1/1<pos=56%>Campfire</color>", text);
        Assert.Contains("Bed<pos=42%>1/1<pos=56%>Bed</color>", text);
        // No rug is placed, so the Rug row shows 0/1 and "-".
        Assert.Contains("Rug<pos=42%>0/1<pos=56%>-</color>", text);
        // Only the best chair counts, so the 2-comfort Bench fills the row and the stool adds
        // nothing.
        Assert.Contains("Chair<pos=42%>2/2<pos=56%>Bench</color>", text);
        Assert.EndsWith("\nOther<pos=42%>2<pos=56%>Skull +1", text);
    }

    [Theory]
    [InlineData("inventory")]
    [InlineData("map")]
    [InlineData("menu")]
    [InlineData("away")]
    [InlineData("off")]
    public void Comfort_panel_hides_when_not_resting_or_behind_a_window(string why)
    {
        Roof();
        Build("fire_pit", new Vector3(2f, 0f, 0f));
        Frames(2);
        Assert.True(PanelBox.gameObject.activeSelf);

        KeyCode key = why == "inventory" ? KeyCode.Tab : why == "map" ? KeyCode.M : why == "menu" ? KeyCode.Escape : KeyCode.None;
        // Each key toggles its window, so pressing it again below closes the window and brings the
        // panel back.
        if (key != KeyCode.None) PressKey(key);
        // The fire at x = 2 is then 18 m away, so the player is no longer resting.
        if (why == "away") Me.transform.position = new Vector3(20f, 0f, 0f);
        if (why == "off") BaseConfig.ShowComfortPanel.Value = false;
        Frames(2);
        Assert.False(PanelBox.gameObject.activeSelf);

        if (key != KeyCode.None) PressKey(key);
        if (why == "away") Me.transform.position = Vector3.zero;
        if (why == "off") BaseConfig.ShowComfortPanel.Value = true;
        Frames(2);
        Assert.True(PanelBox.gameObject.activeSelf);
    }

    [Theory]
    [InlineData("counts", "<color=#A8E07A>counts")]
    [InlineData("far", "<color=#FFB347>out of range (25 m, range 20 m)")]
    [InlineData("roofless", "<color=#FFB347>doesn't count: you're not under a roof")]
    [InlineData("bench", "<color=#FF6B6B>doesn't add: Bench (<color=#A8E07A>+2</color>) counts instead")]
    [InlineData("twin", "<color=#FF6B6B>doesn't add: you already have another Stool")]
    [InlineData("off", null)]
    [InlineData("unlit", "<color=#FFB347>gives nothing right now (a fire must burn, a hot tub must be warm)")]
    public void Hammer_hover_tells_whether_furniture_counts(string setup, string note)
    {
        if (setup == "unlit")
        {
            Roof();
            GameObject fire = Build("fire_pit", new Vector3(3f, 0f, 0f));
            // With zero fuel the fire is unlit, so its comfort line notes that it gives nothing
            // right now.
            fire.GetComponent<ZNetView>().GetZDO().Set(ZDOVars.s_fuel, 0f);
            Hammer();
            Assert.Equal("Campfire\n<color=#C0C0C0>Comfort <color=#A8E07A>+1</color> (Fire): " + note + "</color></color>", Hover(fire));
            return;
        }
        if (setup != "roofless") Roof();
        if (setup == "bench") Furniture("Bench", Piece.ComfortGroup.Chair, 2, new Vector3(-3f, 0f, 0f));
        if (setup == "twin") Build("piece_chair", new Vector3(-3f, 0f, 0f));
        if (setup == "off") BaseConfig.ShowComfortOnHammerHover.Value = false;
        // The stool stands 3 m away, or 25 m in the "far" case, beyond the 20 m comfort range the
        // note names.
        GameObject stool = Build("piece_chair", new Vector3(setup == "far" ? 25f : 3f, 0f, 0f));

        Assert.Equal("", Hover(stool)); // no hammer, no comfort line
        Hammer();
        // A null note means no comfort line at all, even with the hammer in hand, as in the "off"
        // case.
        string expected = note == null ? "" : "Stool\n<color=#C0C0C0>Comfort <color=#A8E07A>+1</color> (Chair): " + note + "</color></color>";
        Assert.Equal(expected, Hover(stool));
    }

    [Fact]
    public void Built_fires_warm_farther_and_show_their_warmth()
    {
        Roof();
        Hammer();
        Give("Stone", 5);
        Give("Wood", 2);
        Set(BaseConfig.FireRangePercent, 200);
        // The fire stands 5 m from the player at the origin.
        Assert.True(Me.PlacePiece(Prefab("fire_pit"), new Vector3(5f, 0f, 0f), Quaternion.identity));
        GameObject fire = Object.FindObjectsByType<Fireplace>(FindObjectsSortMode.None).Single().gameObject;
        Me.UnequipItem(Me.GetRightItem());
        Frames(2);
        Assert.True(Resting); // 5 m from a 3 m fire: warm only through the scaled zone
        Assert.Contains("\n<color=#C0C0C0>Warmth: 6 m</color>", Hover(fire));

        Set(BaseConfig.FireRangePercent, 100);
        Frames(2);
        // At 100 % the warmth is back to 3 m, and the player 5 m away no longer rests.
        Assert.False(Resting);
        Assert.Contains("Warmth: 3 m", Hover(fire));
        Assert.Single(fire.GetComponentsInChildren<EffectArea>(true)); // the original zone, heat and all
        Assert.Equal(EffectArea.Type.Heat | EffectArea.Type.Fire, fire.GetComponentInChildren<EffectArea>().m_type);

        // Setting Value directly takes effect on the next hover; no Frames call comes between.
        BaseConfig.ShowFireRange.Value = false;
        Assert.DoesNotContain("Warmth", Hover(fire));
    }

    [Theory]
    [InlineData("sphere")]
    [InlineData("capsule")]
    [InlineData("box")]
    public void Every_heat_zone_shape_scales(string shape)
    {
        Roof();
        // Each shape reaches 3 m from its center: sphere radius 3, capsule radius 3, box 6 m wide.
        // The player 5 m away is outside at 100 % and inside at 200 %, which gives 6 m.
        GameObject fire = Fire("hearth", Piece.ComfortGroup.Fire, new Vector3(5f, 0f, 0f), heat =>
        {
            if (shape == "sphere") heat.AddComponent<SphereCollider>().radius = 3f;
            if (shape == "capsule") (heat.AddComponent<CapsuleCollider>().radius, heat.GetComponent<CapsuleCollider>().height) = (3f, 6f);
            if (shape == "box") heat.AddComponent<BoxCollider>().size = new Vector3(6f, 2f, 6f);
        });
        Frames(2);
        Assert.False(Resting);

        Set(BaseConfig.FireRangePercent, 200);
        Frames(2);
        Assert.True(Resting);
        Assert.Contains("Warmth: 6 m", Hover(fire));
    }

    [Fact]
    public void Vqol_fires_lists_near_fires_and_why_some_stay_vanilla()
    {
        Set(BaseConfig.FireRangePercent, 150);
        Build("fire_pit", new Vector3(3f, 0f, 0f));
        // Left unbuilt, this fire keeps vanilla warmth and shows up in the listing as not
        // player-built.
        Build("fire_pit", new Vector3(0f, 0f, 6f), built: false);
        // A Torch-group fire stays vanilla as "not a comfort fire", though it is player-built.
        Fire("piece_groundtorch", Piece.ComfortGroup.Torch, new Vector3(-10f, 0f, 0f), h => h.AddComponent<SphereCollider>().radius = 2f);
        // At 50 m this fire is too far to be listed.
        Build("fire_pit", new Vector3(50f, 0f, 0f));

        Assert.Equal(new[]
        {
            "  Campfire (fire_pit), 3 m away: warmth 3 m -> 4.5 m (150 %; zone: Heat, Fire)",
            "  Campfire (fire_pit), 6 m away: warmth 3 m -> 3 m (vanilla: not player-built; zone: Heat, Fire)",
            "  $piece_groundtorch (piece_groundtorch), 10 m away: warmth 2 m -> 2 m (vanilla: not a comfort fire; zone: Heat)",
        }, Console("vqol fires").Where(l => l.Contains(" m away")));
        // The same fire line is also written to the log.
        Assert.Contains(LogLines, l => l.EndsWith("Fire: Campfire (fire_pit), 3 m away: warmth 3 m -> 4.5 m (150 %; zone: Heat, Fire)"));
    }

    [Fact]
    public void Extensions_reach_their_station_by_the_set_percent()
    {
        // The bench's extensions reach 5 m on their own.
        CraftingStation bench = Build("piece_workbench", Vector3.zero).GetComponent<CraftingStation>();
        void Extension(Vector3 pos)
        {
            var go = new GameObject("piece_chopping_block");
            go.transform.position = pos;
            go.AddComponent<StationExtension>().m_craftingStation = bench;
        }

        Extension(new Vector3(7f, 0f, 0f));
        Assert.Equal(1, bench.GetLevel()); // 7 m: beyond its own 5 m
        Set(BaseConfig.ExtensionRangePercent, 200);
        // At 200 % the reach is 10 m, so the extension at 7 m counts at once.
        Assert.Equal(2, bench.GetLevel()); // changed while playing
        Extension(new Vector3(0f, 0f, 9f));
        // The second extension, at 9 m, is also inside 10 m.
        Assert.Equal(3, bench.GetLevel()); // built after the change
        Set(BaseConfig.ExtensionRangePercent, 100);
        // Back at 5 m, both extensions fall outside, and the level returns to 1.
        Assert.Equal(1, bench.GetLevel());
    }
}
