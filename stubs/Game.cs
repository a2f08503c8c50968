// Stand-in for the game's own classes (global namespace), so the plug-in runs outside the game: the vanilla
// prefabs that the plug-in names, a player and an enemy, items and equipment, melee attacks, and networking
// on one machine. Only what the plug-in, the example and the other stand-ins call; each rule is plain.
// Game is the host's part: Start hands the vanilla prefabs to Jotunn, Spawn puts a character in the world.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Jotunn.Managers;
using MagicaCloth2;
using UnityEngine;
using Slot = ItemDrop.ItemData.ItemType;

public static class Game
{
    public static readonly List<GameObject> Prefabs = new();
    public static void Start()
    {
        Prefabs.Clear();
        var armor = new Material(new Shader("Custom/Player", "_MainTex", "_ChestTex", "_LegsTex")) { name = "rags" };
        Item("ArmorRagsChest", Slot.Chest).m_armorMaterial = armor;
        Item("ArmorRagsLegs", Slot.Legs).m_armorMaterial = armor;
        Item("HelmetLeather", Slot.Helmet);
        var creature = new Material(new Shader("Custom/Creature", "_Color", "_MainTex", "_BumpMap", "_Glossiness", "_Metallic", "_Cull")) { name = "lox_cape" };
        creature.keywords.Add("_NORMALMAP");
        Item("CapeLox", Slot.Shoulder);
        var skin = new GameObject("attach_skin"); skin.transform.SetParent(Prefabs[^1].transform, false);
        skin.AddComponent<SkinnedMeshRenderer>().sharedMaterial = creature;
        foreach (var name in new[] { "LinenThread", "Eitr", "Carapace", "ScaleHide", "AskHide", "FlametalNew", "MooseHide", "Gold", "NornThread", "JuteRed", "WolfPelt", "LoxPelt", "MorgenSinew" }) Item(name, Slot.Material);
        var table = new GameObject("piece_magetable"); table.AddComponent<CraftingStation>(); Prefabs.Add(table);
        PrefabManager.VanillaPrefabsAvailable();
    }
    static ItemDrop.ItemData.SharedData Item(string name, Slot type)
    {
        var prefab = new GameObject(name); prefab.AddComponent<BoxCollider>(); Prefabs.Add(prefab);
        var data = prefab.AddComponent<ItemDrop>().m_itemData; data.m_dropPrefab = prefab;
        data.m_shared.m_name = name; data.m_shared.m_itemType = type; data.m_shared.m_armor = type == Slot.Material ? 0 : 2;
        return data.m_shared;
    }
    /// <summary>A character in the world; a player comes with its body model, bones, male and female models and cloth colliders.</summary>
    public static T Spawn<T>(Vector3 position) where T : Character, new()
    {
        var go = new GameObject(typeof(T).Name); go.transform.localPosition = position; go.AddComponent<ZNetView>();
        if (typeof(T) == typeof(Player))
        {
            var vis = go.AddComponent<VisEquipment>(); var body = new GameObject("body"); body.transform.SetParent(go.transform, false);
            var renderer = vis.m_bodyModel = body.AddComponent<SkinnedMeshRenderer>();
            renderer.bones = new[] { "Hips", "Spine", "Head", "LeftUpLeg", "RightUpLeg" }.Select(n => { var bone = new GameObject(n); bone.transform.SetParent(go.transform, false); return bone.transform; }).ToArray();
            renderer.rootBone = renderer.bones[0];
            vis.m_models = new[] { "Male", "Female" }.Select(s => new VisEquipment.PlayerModel { m_mesh = new Mesh { name = "body_" + s } }).ToArray();
            renderer.sharedMesh = vis.m_models[0].m_mesh;
            renderer.sharedMaterial = new Material(new Shader("Custom/Player", "_MainTex", "_ChestTex", "_LegsTex")) { name = "body" };
            vis.m_clothColliders = renderer.bones.Take(2).Select(b => b.gameObject.AddComponent<ColliderComponent>()).ToList();
        }
        var character = go.AddComponent<T>();
        if (!character.IsPlayer()) character.m_faction = Character.Faction.ForestMonsters;
        return character;
    }
}

public class Character : MonoBehaviour
{
    public enum Faction { Players, ForestMonsters }
    static readonly List<Character> s_characters = new();
    internal static IEnumerable<Character> All => s_characters.Where(c => c);
    public Faction m_faction;
    public float m_health = 100;
    public bool m_tamed;
    public Collider[] m_weakSpots = { };
    ZNetView m_nview;
    void Awake() { m_nview = GetComponent<ZNetView>(); s_characters.Add(this); }
    public bool IsPlayer() => this is Player;
    public bool IsTamed() => m_tamed;
    public float GetHealth() => m_health;
    /// <summary>Damage is applied by the character's owner.</summary>
    public void Damage(HitData hit) => RPC_Damage(ZNetView.Peer, hit);
    void RPC_Damage(long sender, HitData hit) { if (m_nview.IsOwner()) ApplyDamage(hit); }
    /// <summary>
    /// Raw damage is subtracted here; Valheim's damage path also applies armor and resistances, and
    /// neither happens in this stub.
    /// </summary>
    void ApplyDamage(HitData hit) => m_health = Math.Max(0, m_health - hit.m_damage);
    short FindWeakSpotIndex(Collider collider) => (short)Array.IndexOf(m_weakSpots, collider);
}

public class Humanoid : Character
{
    protected ItemDrop.ItemData m_helmetItem, m_chestItem, m_legItem, m_shoulderItem;
    /// <summary>
    /// Only the slot is filled; Valheim's EquipItem also marks the item equipped and applies its
    /// equip and set status effects, and this stub does none of that.
    /// </summary>
    public void EquipItem(ItemDrop.ItemData item) => Wear(item.m_shared.m_itemType, item);
    public void UnequipItem(ItemDrop.ItemData item) => Wear(item.m_shared.m_itemType, null);
    /// <summary>Fills the slot of the item's type and shows the item's prefab on the VisEquipment.</summary>
    void Wear(Slot type, ItemDrop.ItemData item)
    {
        var vis = GetComponent<VisEquipment>(); var prefab = item?.m_dropPrefab.name;
        if (type == Slot.Helmet) { m_helmetItem = item; vis.m_helmetItem = prefab; }
        if (type == Slot.Chest) { m_chestItem = item; vis.m_chestItem = prefab; }
        if (type == Slot.Legs) { m_legItem = item; vis.m_legItem = prefab; }
        if (type == Slot.Shoulder) { m_shoulderItem = item; vis.m_shoulderItem = prefab; }
    }
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    public float m_eitr, m_maxEitr = 20;
    public float GetEquipmentEitrRegenModifier() => new[] { m_helmetItem, m_chestItem, m_legItem, m_shoulderItem }.Sum(i => i?.m_shared.m_eitrRegenModifier ?? 0);
    public float GetMaxEitr() => m_maxEitr;
    public float GetEitr() => m_eitr;
    public void AddEitr(float value) => m_eitr = Math.Min(m_maxEitr, m_eitr + value);
}

public class BaseAI : MonoBehaviour { public static bool IsEnemy(Character a, Character b) => a.m_faction != b.m_faction; }

public class Skills { public enum SkillType { None, Swords, Knives, Clubs, Polearms, Spears, Axes, Bows, Unarmed, Pickaxes } }

/// <summary>A swing hits every other character within range with the weapon's damage and skill.</summary>
public class Attack
{
    Humanoid m_character;
    ItemDrop.ItemData m_weapon;
    float m_attackRange = 2;
    public bool Start(Humanoid character, ItemDrop.ItemData weapon) { m_character = character; m_weapon = weapon; DoMeleeAttack(); return true; }
    void DoMeleeAttack() => Hit();
    void DoAreaAttack() => Hit();
    void Hit()
    {
        // Facing is ignored, so anyone within 2 units is hit; Valheim's melee attack only hits
        // within an arc in front of the attacker.
        foreach (var target in Character.All.Where(c => c != m_character && System.Numerics.Vector3.Distance(c.transform.position, m_character.transform.position) <= m_attackRange).ToArray())
            target.Damage(new HitData { m_damage = m_weapon.m_shared.m_damage, m_skill = m_weapon.m_shared.m_skillType, m_attacker = m_character.GetComponent<ZNetView>().GetZDO().m_uid });
    }
}

public class HitData
{
    public enum DamageType { Frost }
    public enum DamageModifier { Normal, Resistant }
    [Serializable] public struct DamageModPair { public DamageType m_type; public DamageModifier m_modifier; }
    public float m_damage;
    public bool m_ranged;
    public Skills.SkillType m_skill;
    public short m_weakSpot;
    public Collider m_hitCollider;
    public long m_attacker;
    public void Serialize(ref ZPackage package) { package.Write(m_damage); package.Write(m_ranged ? 1 : 0); package.Write((int)m_skill); package.Write(m_weakSpot); package.Write(m_attacker); }
    public void Deserialize(ref ZPackage package) { m_damage = package.ReadSingle(); m_ranged = package.ReadInt() == 1; m_skill = (Skills.SkillType)package.ReadInt(); m_weakSpot = (short)package.ReadInt(); m_attacker = package.ReadLong(); }
    public Character GetAttacker() => Character.All.FirstOrDefault(c => c.GetComponent<ZNetView>().GetZDO().m_uid == m_attacker);
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new();
    [Serializable]
    public class ItemData
    {
        public enum ItemType { Material, Helmet, Chest, Legs, Shoulder }
        public SharedData m_shared = new();
        public int m_quality = 1;
        public float m_durability;
        public GameObject m_dropPrefab;
        /// <summary>
        /// worldLevel is ignored here, while Valheim adds armor for the world level.
        /// </summary>
        public float GetArmor(int quality, float worldLevel) => m_shared.m_armor + Math.Max(0, quality - 1) * m_shared.m_armorPerLevel;
        /// <summary>
        /// Valheim's tooltip lists many more stats; this one gives only the description and armor.
        /// </summary>
        public static string GetTooltip(ItemData item, int qualityLevel, bool crafting, float worldLevel, int stackOverride, bool useColor) => $"{item.m_shared.m_description}\nArmor: {item.GetArmor(qualityLevel, worldLevel)}";
        [Serializable]
        public class SharedData
        {
            public string m_name, m_description, m_setName;
            public ItemType m_itemType;
            public float m_armor, m_armorPerLevel = 1, m_movementModifier, m_weight = 1, m_maxDurability = 100, m_durabilityPerLevel = 50, m_eitrRegenModifier, m_blockStaminaModifier, m_damage;
            public int m_maxQuality = 1, m_maxStackSize = 1, m_setSize;
            public bool m_useDurability, m_canBeReparied;
            public StatusEffect m_equipStatusEffect, m_setStatusEffect;
            public List<HitData.DamageModPair> m_damageModifiers = new();
            public Skills.SkillType m_skillType;
            public Material m_armorMaterial;
            public Sprite[] m_icons = { };
        }
    }
}

public class Piece
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1, m_amountPerLevel = 1;
        public bool m_recover = true;
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}
public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1, m_minStationLevel = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation, m_repairStation;
    public Piece.Requirement[] m_resources = { };
}
public class CraftingStation : MonoBehaviour { }
public class StatusEffect : ScriptableObject { public string m_name, m_tooltip; public Sprite m_icon; }
/// <summary>The game's lists of items, recipes and status effects, which ItemManager fills.</summary>
public class ObjectDB
{
    public static readonly List<GameObject> m_items = new();
    public static readonly List<Recipe> m_recipes = new();
    public static readonly List<StatusEffect> m_StatusEffects = new();
}

public class VisEquipment : MonoBehaviour
{
    public class PlayerModel { public Mesh m_mesh; }
    public SkinnedMeshRenderer m_bodyModel;
    public PlayerModel[] m_models;
    public List<ColliderComponent> m_clothColliders = new();
    public string m_helmetItem, m_chestItem, m_legItem, m_shoulderItem;
    int m_currentHelmetItemHash, m_currentChestItemHash, m_currentLegItemHash, m_currentShoulderItemHash;
    public void SetModel(int index) => m_bodyModel.sharedMesh = m_models[index].m_mesh;
    void LateUpdate() => UpdateEquipmentVisuals();
    /// <summary>
    /// Only name hashes are recorded here; Valheim instantiates the worn items' models at this
    /// point, and nothing in this stub does that.
    /// </summary>
    void UpdateEquipmentVisuals()
    {
        m_currentHelmetItemHash = Hash(m_helmetItem); m_currentChestItemHash = Hash(m_chestItem);
        m_currentLegItemHash = Hash(m_legItem); m_currentShoulderItemHash = Hash(m_shoulderItem);
    }
    static int Hash(string name) => string.IsNullOrEmpty(name) ? 0 : name.GetStableHashCode();
}
public class PlayerClothWindShelter : MonoBehaviour { public Player m_player; public void SetPlayer(Player player) => m_player = player; }

/// <summary>Networking on one machine: this machine is peer 1, every view's ZDO starts owned by it, and an RPC is
/// delivered to the handler registered under its name with the sender's peer id.</summary>
public class ZNetView : MonoBehaviour
{
    public const long Peer = 1;
    readonly Dictionary<string, Delegate> handlers = new();
    ZDO m_zdo;
    void Awake() => m_zdo = new ZDO();
    public void Register<T>(string name, Action<long, T> handler) => handlers[name] = handler;
    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo.GetOwner() == Peer;
    public void InvokeRPC(string name, params object[] parameters) => Receive(Peer, name, parameters);
    /// <summary>What arrives from a peer; a package is read from its start, as if sent.</summary>
    public void Receive(long sender, string name, params object[] parameters) => handlers[name].DynamicInvoke(parameters.Select(p => p is ZPackage package ? package.Sent() : p).Prepend(sender).ToArray());
}
public class ZDO
{
    static long next;
    public readonly long m_uid = ++next;
    long m_owner = ZNetView.Peer;
    public long GetOwner() => m_owner;
    public void SetOwner(long owner) => m_owner = owner;
}
public class ZPackage
{
    readonly MemoryStream stream = new();
    public void Write(int value) => new BinaryWriter(stream).Write(value);
    public void Write(long value) => new BinaryWriter(stream).Write(value);
    public void Write(float value) => new BinaryWriter(stream).Write(value);
    public int ReadInt() => new BinaryReader(stream).ReadInt32();
    public long ReadLong() => new BinaryReader(stream).ReadInt64();
    public float ReadSingle() => new BinaryReader(stream).ReadSingle();
    internal ZPackage Sent() { var copy = new ZPackage(); copy.stream.Write(stream.ToArray()); copy.stream.Position = 0; return copy; }
}

public static class StringExtensionMethods
{
    /// <summary>A hash that is the same in every run (FNV-1a).</summary>
    public static int GetStableHashCode(this string text) { unchecked { int hash = (int)2166136261; foreach (char c in text) hash = (hash ^ c) * 16777619; return hash; } }
}
