// Plain stand-in for Valheim: characters, the player, camera, status effects, creatures and messages.
//
// Host API
//   Game.instance.SpawnPlayer(pos)            makes the local player (ZNetView + Player + PlayerController) and the GameCamera
//   or: go.AddComponent<Player>() then player.SetLocalPlayer()   (the inventory, 8 x 4, is made in Awake)
//   player.m_hovering = go                    what the crosshair points at; "Use" (ZInput) or Interact(go, hold, alt) uses it
//   player.EquipItem(item)                    an item with m_buildPieces (the Hammer) puts the player in place mode
//   player.GetBuildPieces().m_selectedPiece = i   the piece chosen in the build menu; the Hud shows its costs
//   player.PlacePiece(prefab, pos, rot)       builds like the game: range, requirements, SetCreator, ConsumeResources
//   player.SetCraftingStation(station)        the station the crafting panel uses (also set by using a CraftingStation)
//   player.Damage(amount)                     takes damage (runs OnDamaged)
//   MessageHud.History                        every Player.Message text, oldest first (the last 100); each also goes
//                                             to standard output as "[Message] text"
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Characters are tracked in static lists that Awake fills and OnDestroy empties, so lookups such
/// as GetAllCharacters and GetPlayersInRange only see live objects. Each frame, PlayerController
/// writes movement keys and mouse look into the local Player. Player.Update then ticks its SEMan
/// status effects, works the queued equip actions, moves and turns the body and eye, and recomputes
/// shelter, comfort and resting through Cover and SE_Rested. It also uses the hovered object when
/// Use is pressed, and GameCamera follows the eye in LateUpdate. Build and craft checks read the
/// inventory and the material names the player has held, while Tameable, EggGrow and Growup keep
/// their timers in the owner's ZDO.
/// </summary>
public class Character : MonoBehaviour
{
    public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss }

    public static readonly List<Character> s_characters = new List<Character>();

    public string m_name = "";
    public Faction m_faction = Faction.ForestMonsters;
    public float m_health = 25f;
    public float m_maxHealth = 25f;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public SEMan m_seman;

    public virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_seman = new SEMan();
        s_characters.Add(this);
    }

    public virtual void OnDestroy() => s_characters.Remove(this);

    public static List<Character> GetAllCharacters() => s_characters;
    public Faction GetFaction() => m_faction;
    public virtual bool IsPlayer() => false;
    public ZDOID GetZDOID() => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO().m_uid : ZDOID.None;
    public bool IsDead() => m_health <= 0f;
    public SEMan GetSEMan() => m_seman;
    public Vector3 GetCenterPoint() => transform.position + Vector3.up;
    public bool IsTamed() => m_nview != null && m_nview.IsValid() && m_nview.GetZDO().GetBool(ZDOVars.s_tamed);

    public virtual void Damage(float damage) => m_health = Mathf.Max(0f, m_health - damage);
}

public class Humanoid : Character
{
    [NonSerialized] public Inventory m_inventory;
    [NonSerialized] public ItemDrop.ItemData m_rightItem;
    [NonSerialized] public ItemDrop.ItemData m_leftItem;
    [NonSerialized] public ItemDrop.ItemData m_ammoItem;

    public override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory("Inventory", null, 8, 4);
        m_inventory.m_onChanged += OnInventoryChanged;
    }

    // Equipped items that left the inventory are unequipped.
    public virtual void OnInventoryChanged()
    {
        foreach (var item in new[] { m_rightItem, m_leftItem, m_ammoItem })
            if (item != null && !m_inventory.ContainsItem(item)) UnequipItem(item, false);
    }

    public Inventory GetInventory() => m_inventory;

    public bool EquipItem(ItemDrop.ItemData item)
    {
        if (item == null || !m_inventory.ContainsItem(item) || !item.IsEquipable()) return false;
        var type = item.m_shared.m_itemType;
        if (type == ItemDrop.ItemData.ItemType.Ammo)
        {
            UnequipItem(m_ammoItem, false);
            m_ammoItem = item;
        }
        else if (type == ItemDrop.ItemData.ItemType.Shield)
        {
            UnequipItem(m_leftItem, false);
            m_leftItem = item;
        }
        else
        {
            UnequipItem(m_rightItem, false);
            m_rightItem = item;
        }
        item.m_equipped = true;
        return true;
    }

    /// <summary>
    /// triggerEquipEffects is ignored here, so unequipping never plays any effect; in Valheim this
    /// flag decides whether the unequip effects are triggered.
    /// </summary>
    public void UnequipItem(ItemDrop.ItemData item, bool triggerEquipEffects = true)
    {
        if (item == null) return;
        if (m_rightItem == item) m_rightItem = null;
        if (m_leftItem == item) m_leftItem = null;
        if (m_ammoItem == item) m_ammoItem = null;
        item.m_equipped = false;
    }

    public bool IsItemEquiped(ItemDrop.ItemData item) => item != null && (item == m_rightItem || item == m_leftItem || item == m_ammoItem);
    public ItemDrop.ItemData GetAmmoItem() => m_ammoItem;
    public ItemDrop.ItemData GetRightItem() => m_rightItem;
}

public class Player : Humanoid
{
    public enum RequirementMode { CanBuild, IsKnown, CanAlmostBuild }

    public static Player m_localPlayer;
    public static readonly List<Player> s_players = new List<Player>();

    public string m_playerName = "Stranger";
    public long m_playerID;
    public float m_maxPlaceDistance = 8f;
    public float m_walkSpeed = 4f;
    public float m_runSpeed = 7f;
    [NonSerialized] public Transform m_eye;
    [NonSerialized] public GameObject m_hovering;
    [NonSerialized] public CraftingStation m_currentStation;
    [NonSerialized] public HashSet<string> m_knownMaterial = new HashSet<string>();
    [NonSerialized] public List<ItemDrop.ItemData> m_equipQueue = new List<ItemDrop.ItemData>();
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public bool m_noPlacementCost;

    // State the game sets from animation, ships and AI; the host sets it here.
    public bool m_teleporting, m_inCutscene, m_attached, m_sitting, m_attachedToShip, m_targeted;
    public GameObject m_standingOnShip, m_controlledShip;

    public Vector3 m_moveDir;
    public bool m_run;
    public float m_lookYaw, m_lookPitch;
    public bool m_inShelter;
    public int m_comfortLevel = 1;

    public override void Awake()
    {
        base.Awake();
        m_knownMaterial = new HashSet<string>();
        m_equipQueue = new List<ItemDrop.ItemData>();
        m_eye = transform.Find("EyePos");
        if (m_eye == null)
        {
            var eye = new GameObject("EyePos");
            eye.transform.SetParent(transform, false);
            eye.transform.localPosition = new Vector3(0f, 1.6f, 0f);
            m_eye = eye.transform;
        }
        s_players.Add(this);
    }

    public override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (m_localPlayer == this) m_localPlayer = null;
    }

    public void SetLocalPlayer() => m_localPlayer = this;
    public override bool IsPlayer() => true;

    public static void GetPlayersInRange(Vector3 point, float range, List<Player> players)
    {
        foreach (var player in s_players)
            if (player != null && Vector3.Distance(player.transform.position, point) < range) players.Add(player);
    }

    public void Update()
    {
        float dt = Time.deltaTime;
        m_seman.Update(dt);
        foreach (var item in m_equipQueue.ToArray())
        {
            m_equipQueue.Remove(item);
            if (IsItemEquiped(item)) UnequipItem(item);
            else EquipItem(item);
        }
        transform.rotation = Quaternion.Euler(0f, m_lookYaw, 0f);
        m_eye.rotation = Quaternion.Euler(m_lookPitch, m_lookYaw, 0f);
        // Movement here shifts the transform directly, with no physics, gravity or collision,
        // unlike Valheim's Character, which moves through a Rigidbody.
        if (m_moveDir != Vector3.zero && !IsDead())
            transform.position += transform.rotation * m_moveDir * ((m_run ? m_runSpeed : m_walkSpeed) * dt);
        UpdateEnvironment();
        if (this == m_localPlayer && m_hovering != null && TakeInput() && ZInput.GetButtonDown("Use"))
            Interact(m_hovering, false, ZInput.GetButton("AltPlace"));
    }

    // Shelter, comfort and resting, as the rested status reads them.
    public void UpdateEnvironment()
    {
        Cover.GetCoverForPoint(GetCenterPoint(), out float cover, out bool underRoof, 0.5f);
        m_inShelter = underRoof && cover >= 0.8f;
        m_comfortLevel = SE_Rested.CalculateComfortLevel(m_inShelter, transform.position);
        bool resting = m_inShelter && !IsTargeted() && EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 1f) != null;
        if (resting == m_seman.HaveStatusEffect(SEMan.s_statusEffectResting)) return;
        if (resting) m_seman.AddStatusEffect(new StatusEffect { m_name = "Resting" });
        else m_seman.RemoveStatusEffect(SEMan.s_statusEffectResting);
    }

    public override void OnInventoryChanged()
    {
        base.OnInventoryChanged();
        foreach (var item in m_inventory.GetAllItems()) m_knownMaterial.Add(item.m_shared.m_name);
    }

    public string GetPlayerName() => m_playerName;
    public long GetPlayerID() => m_playerID;

    // The character's save (kept by PlayerProfile): inventory, then int n + n x (string key, string value) custom data.
    public void Save(ZPackage pkg)
    {
        m_inventory.Save(pkg);
        pkg.Write(m_customData.Count);
        foreach (var kv in m_customData)
        {
            pkg.Write(kv.Key);
            pkg.Write(kv.Value);
        }
    }

    public void Load(ZPackage pkg)
    {
        m_inventory.Load(pkg);
        m_customData.Clear();
        for (int n = pkg.ReadInt(); n > 0; n--) m_customData[pkg.ReadString()] = pkg.ReadString();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null) =>
        MessageHud.ShowMessage(type, msg, amount, icon);

    public bool InPlaceMode() => m_rightItem != null && m_rightItem.m_shared.m_buildPieces != null;
    public PieceTable GetBuildPieces() => InPlaceMode() ? m_rightItem.m_shared.m_buildPieces : null;
    public Piece GetSelectedPiece() => InPlaceMode() ? GetBuildPieces().GetSelectedPiece() : null;
    public GameObject GetHoverObject() => m_hovering;
    public Piece GetHoveringPiece() => InPlaceMode() && m_hovering != null ? m_hovering.GetComponentInParent<Piece>() : null;

    public bool InShelter() => m_inShelter;
    public int GetComfortLevel() => m_comfortLevel;
    public bool IsTeleporting() => m_teleporting;
    public bool InCutscene() => m_inCutscene;
    public bool IsAttached() => m_attached;
    public bool IsSitting() => m_sitting;
    public bool IsAttachedToShip() => m_attachedToShip;
    public bool IsTargeted() => m_targeted;
    public GameObject GetStandingOnShip() => m_standingOnShip;
    public GameObject GetControlledShip() => m_controlledShip;
    public bool NoCostCheat() => m_noPlacementCost;

    public CraftingStation GetCurrentCraftingStation() => m_currentStation != null ? m_currentStation : null;
    public void SetCraftingStation(CraftingStation station) => m_currentStation = station;

    // Not while typing in a text field, or while a menu or panel has the input.
    public bool TakeInput() =>
        !Console.IsVisible() && !(Chat.instance != null && Chat.instance.HasFocus()) && !TextInput.IsVisible()
        && !InventoryGui.IsVisible() && !Menu.IsVisible() && !Minimap.IsOpen();

    /// <summary>
    /// Only the move direction and the run flag are kept here; Valheim's Player also acts on the
    /// attack, block, jump, crouch, dodge and auto-run flags.
    /// </summary>
    public void SetControls(Vector3 movedir, bool attack, bool attackHold, bool secondaryAttack, bool secondaryAttackHold,
        bool block, bool blockHold, bool jump, bool crouch, bool run, bool autoRun, bool dodge)
    {
        m_moveDir = movedir;
        m_run = run;
    }

    public void SetMouseLook(Vector2 mouseLook)
    {
        m_lookYaw += mouseLook.x;
        m_lookPitch = Mathf.Clamp(m_lookPitch - mouseLook.y, -89f, 89f);
    }

    public void QueueEquipAction(ItemDrop.ItemData item) => m_equipQueue.Add(item);
    public void RemoveEquipAction(ItemDrop.ItemData item) => m_equipQueue.RemoveAll(i => i == item);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool Interact(GameObject go, bool hold, bool alt)
    {
        var target = go != null ? go.GetComponentInParent<Interactable>() : null;
        return target != null && target.Interact(this, hold, alt);
    }

    public override void Damage(float damage)
    {
        if (IsDead()) return;
        base.Damage(damage);
        OnDamaged(damage);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDamaged(float damage) { }

    public bool DropItem(Inventory inventory, ItemDrop.ItemData item, int amount)
    {
        if (item == null || amount <= 0 || !inventory.ContainsItem(item)) return false;
        if (IsItemEquiped(item)) UnequipItem(item, false);
        amount = Math.Min(amount, item.m_stack);
        ItemDrop.DropItem(item, amount, transform.position + transform.forward + Vector3.up, transform.rotation);
        inventory.RemoveItem(item, amount);
        return true;
    }

    public bool FreeBuild() => NoCostCheat() || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoBuildCost));

    // discover: are the materials known; otherwise: are there enough of them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel, int amount = 1)
    {
        if (!discover && (NoCostCheat() || (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost))))
            return true;
        bool any = false;
        foreach (var req in recipe.m_resources)
        {
            if (!req.m_resItem) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (discover)
            {
                if (!m_knownMaterial.Contains(name)) return false;
                continue;
            }
            int need = req.GetAmount(qualityLevel) * amount;
            if (need <= 0) continue;
            bool enough = m_inventory.CountItems(name) >= need;
            if (recipe.m_requireOnlyOneIngredient) any |= enough;
            else if (!enough) return false;
        }
        return discover || !recipe.m_requireOnlyOneIngredient || any;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool HaveRequirements(Piece piece, RequirementMode mode)
    {
        if (mode != RequirementMode.IsKnown && piece.m_craftingStation != null && !NoCostCheat()
            && !(ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench))
            && CraftingStation.HaveBuildStationInRange(piece.m_craftingStation.m_name, transform.position) == null)
            return false;
        if (mode == RequirementMode.CanBuild && FreeBuild()) return true;
        foreach (var req in piece.m_resources)
        {
            if (!req.m_resItem) continue;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            switch (mode)
            {
                case RequirementMode.IsKnown: if (!m_knownMaterial.Contains(name)) return false; break;
                case RequirementMode.CanAlmostBuild: if (!m_inventory.HaveItem(name)) return false; break;
                default: if (m_inventory.CountItems(name) < req.GetAmount(0)) return false; break;
            }
        }
        return true;
    }

    // For a recipe that needs one of its ingredients: the first one there is enough of.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount, int craftMultiplier = 1)
    {
        foreach (var req in recipe.m_resources)
        {
            if (!req.m_resItem) continue;
            amount = req.GetAmount(qualityLevel) * craftMultiplier;
            string name = req.m_resItem.m_itemData.m_shared.m_name;
            if (amount > 0 && inventory.CountItems(name) >= amount) return inventory.GetItem(name, -1, false);
        }
        amount = 0;
        return null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, int itemQuality = -1, int multiplier = 1)
    {
        var station = GetCurrentCraftingStation();
        foreach (var req in requirements)
        {
            if (!req.m_resItem || (station != null && station.m_upgrader != req.m_upgraderResource) || (station == null && req.m_upgraderResource))
                continue;
            int amount = req.GetAmount(qualityLevel) * multiplier;
            if (amount > 0) m_inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, amount, itemQuality);
        }
    }

    // Builds prefab at pos: in place mode, within reach, with the materials; the new piece gets this creator.
    public bool PlacePiece(GameObject prefab, Vector3 pos, Quaternion rot)
    {
        var piece = prefab != null ? prefab.GetComponent<Piece>() : null;
        if (piece == null || !InPlaceMode() || Vector3.Distance(m_eye.position, pos) > m_maxPlaceDistance) return false;
        if (!HaveRequirements(piece, RequirementMode.CanBuild))
        {
            Message(MessageHud.MessageType.Center, "$msg_missingrequirement");
            return false;
        }
        var go = UnityEngine.Object.Instantiate(prefab, pos, rot);
        go.GetComponent<Piece>().SetCreator(GetPlayerID());
        if (!FreeBuild()) ConsumeResources(piece.m_resources, 0, -1, 1);
        return true;
    }
}

public class PlayerController : MonoBehaviour
{
    public static float m_mouseSens = 1f;
    public static float m_switchMouseSens = 1f;
    public static bool m_invertMouse;
    public static float takeInputDelay { get; set; }

    [NonSerialized] public Player m_character;

    public void Awake() => m_character = GetComponent<Player>();

    // Movement keys to the character's controls.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void FixedUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer) return;
        if (takeInputDelay > 0f) takeInputDelay -= Time.deltaTime;
        bool input = takeInputDelay <= 0f && m_character.TakeInput();
        var dir = Vector3.zero;
        bool jump = false, crouch = false, run = false;
        if (input)
        {
            if (ZInput.GetButton("Forward")) dir.z += 1f;
            if (ZInput.GetButton("Backward")) dir.z -= 1f;
            if (ZInput.GetButton("Left")) dir.x -= 1f;
            if (ZInput.GetButton("Right")) dir.x += 1f;
            jump = ZInput.GetButton("Jump");
            crouch = ZInput.GetButton("Crouch");
            run = ZInput.GetButton("Run");
        }
        // Attack, block, dodge and auto-run are passed as false here and jump and crouch are read
        // but have no effect, whereas Valheim's controller reads those inputs and the character
        // acts on them.
        m_character.SetControls(dir, false, false, false, false, false, false, jump, crouch, run, false, false);
    }

    // Mouse movement to the character's look.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LateUpdate()
    {
        if (m_character == null || m_character != Player.m_localPlayer || !m_character.TakeInput()) return;
        Vector2 look = ZInput.GetMouseDelta() * (ZInput.IsGamepadMouseActive() ? m_switchMouseSens : m_mouseSens);
        if (m_invertMouse) look.y = -look.y;
        m_character.SetMouseLook(look);
    }
}

public class GameCamera : MonoBehaviour
{
    public static GameCamera instance;
    [NonSerialized] public Camera m_camera;
    public float m_nearClipPlaneMin = 0.1f;
    public float m_nearClipPlaneMax = 0.5f;
    public float m_distance = 4f;

    public void Awake()
    {
        instance = this;
        var camera = GetComponent<Camera>();
        m_camera = camera != null ? camera : gameObject.AddComponent<Camera>();
    }

    public void OnDestroy() { if (instance == this) instance = null; }

    public void LateUpdate() => UpdateCamera(Time.deltaTime);

    // Behind the local player's eyes, looking where they look.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateCamera(float dt)
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        Quaternion look = player.m_eye.rotation;
        transform.position = player.m_eye.position + look * new Vector3(0f, 0f, -m_distance);
        transform.rotation = look;
        // The near clip plane is fixed at m_nearClipPlaneMax here and the camera has no zoom or
        // collision; Valheim's GameCamera adjusts the clip plane between its min and max and keeps
        // the view out of geometry.
        m_camera.nearClipPlane = m_nearClipPlaneMax;
    }
}

public class StatusEffect
{
    [Flags]
    public enum StatusAttribute { None = 0, ColdResistance = 1, DoubleImpactDamage = 2, TamingBoost = 4, SailingPower = 8 }

    public string m_name = "";
    public float m_ttl;
    public float m_time;
    public StatusAttribute m_attributes;

    public int NameHash() => m_name.GetStableHashCode();
    public bool IsDone() => m_ttl > 0f && m_time > m_ttl;
    public StatusEffect Clone() => (StatusEffect)MemberwiseClone();
}

public class SEMan
{
    public static readonly int s_statusEffectResting = "Resting".GetStableHashCode();

    public readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public StatusEffect AddStatusEffect(StatusEffect statusEffect, bool resetTime = false)
    {
        var have = GetStatusEffect(statusEffect.NameHash());
        if (have != null)
        {
            if (resetTime) have.m_time = 0f;
            return have;
        }
        var copy = statusEffect.Clone();
        copy.m_time = 0f;
        m_statusEffects.Add(copy);
        return copy;
    }

    public bool RemoveStatusEffect(int nameHash) => m_statusEffects.RemoveAll(se => se.NameHash() == nameHash) > 0;
    public StatusEffect GetStatusEffect(int nameHash) => m_statusEffects.Find(se => se.NameHash() == nameHash);
    public bool HaveStatusEffect(int nameHash) => GetStatusEffect(nameHash) != null;
    public bool HaveStatusAttribute(StatusEffect.StatusAttribute value) => m_statusEffects.Exists(se => (se.m_attributes & value) != 0);

    public void Update(float dt)
    {
        foreach (var se in m_statusEffects) se.m_time += dt;
        m_statusEffects.RemoveAll(se => se.IsDone());
    }
}

public class SE_Rested : StatusEffect
{
    public static float s_comfortRadius = 10f;
    public static readonly List<Piece> s_tempPieces = new List<Piece>();

    public static List<Piece> GetNearbyComfortPieces(Vector3 point)
    {
        s_tempPieces.Clear();
        Piece.GetAllComfortPiecesInRadius(point, s_comfortRadius, s_tempPieces);
        return s_tempPieces;
    }

    // 1, +1 in shelter, plus the best piece of each comfort group (or of each name for group None).
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int CalculateComfortLevel(bool inShelter, Vector3 position)
    {
        int comfort = 1;
        if (!inShelter) return comfort;
        comfort++;
        List<Piece> pieces = GetNearbyComfortPieces(position);
        pieces.Sort(PieceComfortSort);
        for (int i = 0; i < pieces.Count; i++)
        {
            if (i > 0)
            {
                Piece previous = pieces[i - 1];
                if ((pieces[i].m_comfortGroup != Piece.ComfortGroup.None && pieces[i].m_comfortGroup == previous.m_comfortGroup)
                    || pieces[i].m_name == previous.m_name)
                    continue;
            }
            comfort += pieces[i].GetComfort();
        }
        return comfort;
    }

    // By group, then the most comfort first, then by name.
    public static int PieceComfortSort(Piece x, Piece y)
    {
        if (x.m_comfortGroup != y.m_comfortGroup) return x.m_comfortGroup.CompareTo(y.m_comfortGroup);
        int cx = x.GetComfort(), cy = y.GetComfort();
        if (cx != cy) return cy.CompareTo(cx);
        return string.CompareOrdinal(x.m_name, y.m_name);
    }
}

public class MonsterAI : MonoBehaviour
{
    public bool m_alerted;
    public bool IsAlerted() => m_alerted;
    public void SetAlerted(bool alerted) => m_alerted = alerted;
}

public class Tameable : MonoBehaviour, Hoverable
{
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public Character m_character;
    [NonSerialized] public MonsterAI m_monsterAI;
    public float m_fedDuration = 30f;
    public float m_tamingTime = 1800f;
    public float m_tamingSpeedMultiplierRange = 60f;
    public float m_tamingBoostMultiplier = 2f;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_character = GetComponent<Character>();
        m_monsterAI = GetComponent<MonsterAI>();
    }

    public ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;
    public DateTime Now => ZNet.instance != null ? ZNet.instance.GetTime() : DateTime.MinValue;

    public bool IsTamed() => Zdo != null && Zdo.GetBool(ZDOVars.s_tamed);
    public bool IsHungry() => Zdo == null || (Now - new DateTime(Zdo.GetLong(ZDOVars.s_tameLastFeeding, 0L))).TotalSeconds > m_fedDuration;
    public void Tame() => Zdo?.Set(ZDOVars.s_tamed, true);

    // Eating restarts the fed time (and taming progress while fed).
    public void OnConsumedItem(ItemDrop.ItemData item) => Zdo?.Set(ZDOVars.s_tameLastFeeding, Now.Ticks);

    public float GetTamingSpeed()
    {
        var players = new List<Player>();
        Player.GetPlayersInRange(transform.position, m_tamingSpeedMultiplierRange, players);
        return players.Exists(p => p.GetSEMan().HaveStatusAttribute(StatusEffect.StatusAttribute.TamingBoost)) ? m_tamingBoostMultiplier : 1f;
    }

    public void Update()
    {
        if (Zdo == null || !m_nview.IsOwner() || IsTamed() || IsHungry() || (m_monsterAI != null && m_monsterAI.IsAlerted())) return;
        float left = Zdo.GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) - Time.deltaTime * GetTamingSpeed();
        Zdo.Set(ZDOVars.s_tameTimeLeft, Mathf.Max(0f, left));
        if (left <= 0f) Tame();
    }

    public string GetHoverName() => m_character != null ? m_character.m_name : name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        if (Zdo == null) return "";
        string mood = IsHungry() ? "$hud_tamehungry" : "$hud_tamehappy";
        string text = GetHoverName();
        if (IsTamed()) text += $" ( $hud_tame, {mood} )";
        else
        {
            int percent = (int)((1f - Zdo.GetFloat(ZDOVars.s_tameTimeLeft, m_tamingTime) / m_tamingTime) * 100f);
            if (percent > 0) text += $" ( $hud_tameness {percent}%, {mood} )";
        }
        return Localization.instance.Localize(text);
    }
}

public class Procreation : MonoBehaviour
{
    public float m_pregnancyDuration = 10f;
}

public class Growup : MonoBehaviour
{
    public float m_growTime = 3000f;
    [NonSerialized] public ZNetView m_nview;

    public void Awake() => m_nview = GetComponent<ZNetView>();

    // The spawn time the grow-up time counts from.
    public void Start()
    {
        if (m_nview != null && m_nview.IsOwner() && ZNet.instance != null && m_nview.GetZDO().GetLong(ZDOVars.s_spawnTime, 0L) == 0L)
            m_nview.GetZDO().Set(ZDOVars.s_spawnTime, ZNet.instance.GetTime().Ticks);
    }
}

public class EggGrow : MonoBehaviour, Hoverable
{
    public float m_growTime = 1800f;
    public bool m_requireNearbyFire = true;
    public bool m_requireUnderRoof = true;
    public float m_requireCoverPercentige = 0.7f;
    public GameObject m_grownPrefab;
    [NonSerialized] public ZNetView m_nview;
    [NonSerialized] public ItemDrop m_item;

    public void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_item = GetComponent<ItemDrop>();
    }

    public bool CanGrow()
    {
        if (m_item == null || m_item.m_itemData.m_stack > 1) return false;
        if (m_requireNearbyFire && EffectArea.IsPointInsideArea(transform.position, EffectArea.Type.Heat, 0.5f) == null) return false;
        if (m_requireUnderRoof)
        {
            Cover.GetCoverForPoint(transform.position, out float cover, out bool underRoof, 0.1f);
            if (!underRoof || cover < m_requireCoverPercentige) return false;
        }
        return true;
    }

    // The owner starts the clock while the egg is kept warm, and hatches it when the time is up.
    public void Update()
    {
        if (m_nview == null || !m_nview.IsOwner() || ZNet.instance == null) return;
        var zdo = m_nview.GetZDO();
        float start = zdo.GetFloat(ZDOVars.s_growStart, 0f);
        float now = (float)ZNet.instance.GetTimeSeconds();
        if (!CanGrow())
        {
            if (start != 0f) zdo.Set(ZDOVars.s_growStart, 0f);
            return;
        }
        if (start == 0f) zdo.Set(ZDOVars.s_growStart, now);
        else if (now > start + m_growTime)
        {
            if (m_grownPrefab != null) UnityEngine.Object.Instantiate(m_grownPrefab, transform.position, transform.rotation);
            UnityEngine.Object.Destroy(gameObject);
        }
    }

    public string GetHoverName() => m_item != null ? m_item.m_itemData.m_shared.m_name : name;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetHoverText()
    {
        string text = GetHoverName();
        if (m_item != null && m_item.m_itemData.m_stack == 1) text += CanGrow() ? " ( $item_egg_warm )" : " ( $item_egg_cold )";
        return Localization.instance.Localize(text);
    }
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static readonly List<string> History = new List<string>();

    public static void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        string line = amount > 0 ? $"{text} x{amount}" : text;
        System.Console.WriteLine("[Message] " + line);
        History.Add(line);
        if (History.Count > 100) History.RemoveAt(0);
    }
}

public class HotkeyBar : MonoBehaviour
{
    public class ElementData
    {
        public ItemDrop.ItemData m_item;
        public bool m_used;
        public int m_stackText = -1; // the stack the text was drawn for; -1 redraws
        public string m_amount = "";
    }

    public List<ElementData> m_elements = new List<ElementData>();

    // The first inventory row, redrawn where the stack changed.
    public void Update()
    {
        var player = Player.m_localPlayer;
        if (player == null) return;
        var inventory = player.GetInventory();
        while (m_elements.Count < inventory.GetWidth()) m_elements.Add(new ElementData());
        for (int x = 0; x < inventory.GetWidth(); x++)
        {
            var e = m_elements[x];
            var item = inventory.GetItemAt(x, 0);
            e.m_item = item;
            e.m_used = item != null;
            if (item == null)
            {
                e.m_stackText = -1;
                e.m_amount = "";
            }
            else if (e.m_stackText != item.m_stack)
            {
                e.m_stackText = item.m_stack;
                e.m_amount = item.m_shared.m_maxStackSize > 1 ? $"{item.m_stack}/{item.m_shared.m_maxStackSize}" : "";
            }
        }
    }
}
