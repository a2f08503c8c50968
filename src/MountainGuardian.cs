/*
 * Defines a five-piece armour set that is recognised only by each item's shared display name.
 * Configure and Recipe are called per piece index: Configure sets the item's shared fields, and
 * Recipe registers a Galdr-table recipe while filling the static Costs table. The Harmony patches
 * then use these tables: CostPatch returns exact per-quality amounts, ArmorPatch fixes armour,
 * RegenPatch adds eitr regeneration and TooltipPatch extends tooltips for any item whose name is
 * in Names. The helmet, chest and legs form a three-piece set, while the cape stands alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace GeorgianArmorSet;

public static class MountainGuardian
{
    public const string OathText = "Direct melee damage to a hostile creature restores 5 eitr. Shared cooldown: 4 seconds. One refund per attack. Requires Papakha, Chokha and Warrior's Trousers; either color and any quality.";
    /// <summary>
    /// A piece's position here is its index everywhere else: 0 and 1 are the chests, 2 the legs, 3
    /// the helmet and 4 the cape.
    /// </summary>
    public static readonly string[] Names =
    {
        "Mountain Guardian Chokha — Burgundy",
        "Mountain Guardian Chokha — Black",
        "Mountain Guardian Warrior's Trousers",
        "Mountain Guardian Papakha",
        "Mountain Guardian Nabadi"
    };
    /// <summary>
    /// There is one entry per quality 1 to 4, indexed through QualityIndex. These values replace
    /// GetArmor for every piece except the cape.
    /// </summary>
    public static readonly int[] Armor = {24, 26, 32, 38};
    /// <summary>
    /// ArmorPatch uses these values instead of Armor for index 4.
    /// </summary>
    public static readonly int[] CapeArmor = {4, 5, 8, 12};
    /// <summary>
    /// Rows follow Names and columns follow quality. The cape row is all zeros, and TooltipPatch
    /// skips it.
    /// </summary>
    public static readonly float[][] Regen = {
        new[] {.25f,.25f,.30f,.35f}, new[] {.25f,.25f,.30f,.35f}, new[] {.15f,.15f,.20f,.25f},
        new[] {.20f,.20f,.25f,.30f}, new float[4] };
    /// <summary>
    /// CostPatch looks up the requirement it receives here, so only requirements built in Recipe
    /// get custom amounts.
    /// </summary>
    public static readonly Dictionary<Piece.Requirement, int[]> Costs = new();
    /// <summary>
    /// The status effect is created on the first Configure of a non-cape piece and shared by all
    /// four of those pieces.
    /// </summary>
    static StatusEffect oath;

    /// <summary>
    /// Matching uses the shared name alone, so quality, colour and instance play no part; null or
    /// any other item gives -1.
    /// </summary>
    public static int Index(ItemDrop.ItemData item)
    {
        if (item == null) return -1;
        for (int i = 0; i < Names.Length; i++) if (item.m_shared.m_name == Names[i]) return i;
        return -1;
    }

    /// <summary>
    /// Out-of-range qualities are clamped: quality 0 uses the first entry and quality 7 the last.
    /// </summary>
    public static int QualityIndex(int quality) => Mathf.Clamp(quality, 1, 4) - 1;

    /// <summary>
    /// Reads a Humanoid equipment field by name through Harmony's Traverse and returns that slot's
    /// item.
    /// </summary>
    public static ItemDrop.ItemData Equipped(Humanoid h, string field)
    {
        return Traverse.Create(h).Field(field).GetValue<ItemDrop.ItemData>();
    }

    /// <summary>
    /// The set needs the papakha, the trousers and either chokha colour; the cape is not required.
    /// Unity's bool conversion rejects a null or destroyed player.
    /// </summary>
    public static bool HasSet(Player p)
    {
        return p &&
            Index(Equipped(p, "m_helmetItem")) == 3 &&
            Index(Equipped(p, "m_legItem")) == 2 &&
            Index(Equipped(p, "m_chestItem")) is >= 0 and < 2;
    }

    /// <summary>
    /// Per-level armour and base eitr regen are set to 0 because ArmorPatch and RegenPatch supply
    /// those values per quality.
    /// </summary>
    public static void Configure(CustomItem item, int i)
    {
        var shared = item.ItemDrop.m_itemData.m_shared;
        shared.m_name = Names[i];
        shared.m_description = i == 4
            ? "A mantle of dark mountain wool. Frost resistant; block stamina cost reduced by 10%."
            : "Worn by the guardians of the high mountains.";
        shared.m_armor = i == 4 ? 4 : 24;
        shared.m_armorPerLevel = 0;
        shared.m_maxQuality = 4;
        shared.m_movementModifier = i < 3 ? -.02f : 0;
        shared.m_weight = i < 3 ? 5 : i == 3 ? 1 : 4;
        shared.m_useDurability = true;
        shared.m_canBeReparied = true;
        shared.m_maxDurability = i == 4 ? 1200 : 1000;
        shared.m_durabilityPerLevel = i == 4 ? 50 : 200;
        shared.m_maxStackSize = 1;
        shared.m_eitrRegenModifier = 0;
        shared.m_blockStaminaModifier = i == 4 ? -.10f : 0;
        shared.m_equipStatusEffect = null;
        shared.m_setStatusEffect = null; shared.m_setName = "";
        // Clearing first means a repeated Configure call leaves no duplicate modifiers.
        shared.m_damageModifiers.Clear();
        if (i == 4)
            shared.m_damageModifiers.Add(new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant });
        else
        {
            // Only the first call builds and registers the effect; later pieces reuse it.
            if (!oath)
            {
                oath = ScriptableObject.CreateInstance<StatusEffect>();
                oath.name = "VELRIVEX_OathOfTheMountains"; oath.m_name = "Oath of the Mountains";
                oath.m_tooltip = OathText;
                ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(oath, false));
            }
            // Four items share this set name, but only one chest can be worn, so the three
            // required pieces are helmet, legs and either chokha.
            shared.m_setName = "Mountain Guardian"; shared.m_setSize = 3; shared.m_setStatusEffect = oath;
        }
        item.ItemDrop.m_itemData.m_durability = shared.m_maxDurability;
    }

    /// <summary>
    /// Each cost lists amounts for qualities 1 to 4, and 0 means the material is not needed at that
    /// quality.
    /// </summary>
    public static void Recipe(CustomItem item, int i)
    {
        var costs = new Dictionary<string, int[]>();
        Action<string,int,int,int,int> Cost = (id,q1,q2,q3,q4) => costs.Add(id, new[] {q1,q2,q3,q4});
        if (i < 2)
        {
            Cost("LinenThread",25,10,0,0); Cost("Eitr",20,10,15,0); Cost("Carapace",12,8,0,0);
            Cost("ScaleHide",6,3,0,0); Cost("AskHide",0,0,8,0); Cost("FlametalNew",0,0,10,0);
            Cost("MooseHide",0,0,0,8); Cost("Gold",0,0,0,10); Cost("NornThread",0,0,0,8);
            // Only the burgundy chokha needs red jute, and only when first crafted.
            if (i == 0) Cost("JuteRed",5,0,0,0);
        }
        if (i == 2) { Cost("LinenThread",15,8,0,0); Cost("Eitr",10,5,10,0); Cost("Carapace",8,6,0,0); Cost("ScaleHide",4,2,0,0); Cost("AskHide",0,0,6,0); Cost("FlametalNew",0,0,6,0); Cost("MooseHide",0,0,0,6); Cost("Gold",0,0,0,6); Cost("NornThread",0,0,0,6); }
        if (i == 3) { Cost("WolfPelt",8,4,0,0); Cost("LinenThread",10,5,0,0); Cost("Eitr",10,5,10,0); Cost("Carapace",4,4,0,0); Cost("AskHide",0,0,4,0); Cost("FlametalNew",0,0,4,0); Cost("MooseHide",0,0,0,4); Cost("Gold",0,0,0,4); Cost("NornThread",0,0,0,4); }
        if (i == 4) { Cost("LoxPelt",8,4,0,0); Cost("WolfPelt",6,3,0,0); Cost("LinenThread",10,5,0,0); Cost("Eitr",5,5,10,10); Cost("AskHide",0,0,6,0); Cost("MorgenSinew",0,0,2,0); Cost("MooseHide",0,0,0,6); Cost("NornThread",0,0,0,6); }
        var recipe = ScriptableObject.CreateInstance<Recipe>();
        recipe.name = $"Recipe_{Plugin.Ids[i]}"; recipe.m_item = item.ItemDrop; recipe.m_amount = 1; recipe.m_enabled = true; recipe.m_minStationLevel = 1;
        var table = PrefabManager.Instance.GetPrefab("piece_magetable");
        // A missing station or resource stops registration with an exception rather than building
        // a recipe with null references.
        if (!table) throw new Exception("Missing Galdr table");
        recipe.m_craftingStation = table.GetComponent<CraftingStation>(); recipe.m_repairStation = recipe.m_craftingStation;
        recipe.m_resources = costs.Select(k => {
            var prefab = PrefabManager.Instance.GetPrefab(k.Key);
            if (!prefab) throw new Exception($"Missing recipe resource: {k.Key}");
            var req = new Piece.Requirement { m_resItem = prefab.GetComponent<ItemDrop>(), m_amount = k.Value[0], m_amountPerLevel = 0, m_recover = true };
            // Requirements are recorded as they are created, so the instances stored in the recipe
            // are the keys CostPatch finds.
            Costs[req] = k.Value; return req; }).ToArray();
        ItemManager.Instance.AddRecipe(new CustomRecipe(recipe, false, false));
    }

    /// <summary>
    /// For a quality of 1 to 4 the amount is costs[q-1], and any other quality gives 0. Unrecorded
    /// requirements fall through to the game's method. For example, Eitr for a chokha at quality 3
    /// returns 15.
    /// </summary>
    [HarmonyPatch(typeof(Piece.Requirement), nameof(Piece.Requirement.GetAmount))]
    class CostPatch { static bool Prefix(Piece.Requirement __instance, int __0, ref int __result)
    { if (!Costs.TryGetValue(__instance, out var costs)) return true; __result = __0 is >= 1 and <= 4 ? costs[__0 - 1] : 0; return false; } }

    /// <summary>
    /// The quality alone decides armour and the float argument is ignored: a papakha at quality 2
    /// gets 26 and the cape at quality 4 gets 12.
    /// </summary>
    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetArmor), new[] { typeof(int), typeof(float) })]
    class ArmorPatch { static bool Prefix(ItemDrop.ItemData __instance, int __0, ref float __result)
    { int i = Index(__instance); if (i < 0) return true; __result = (i == 4 ? CapeArmor : Armor)[QualityIndex(__0)]; return false; } }

    /// <summary>
    /// Each piece adds regen by its own quality: a burgundy chokha, trousers and papakha all at
    /// quality 3 add .30 + .20 + .25 = .75.
    /// </summary>
    [HarmonyPatch(typeof(Player), nameof(Player.GetEquipmentEitrRegenModifier))]
    class RegenPatch { static void Postfix(Player __instance, ref float __result)
    {
        foreach (var field in new[] { "m_helmetItem", "m_chestItem", "m_legItem" })
        {
            var item = Equipped(__instance, field); int i = Index(item);
            if (i >= 0) __result += Regen[i][QualityIndex(item.m_quality)];
        }
    } }

    [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetTooltip), new[] { typeof(ItemDrop.ItemData), typeof(int), typeof(bool), typeof(float), typeof(int), typeof(bool) })]
    class TooltipPatch { static void Postfix(ItemDrop.ItemData item, int qualityLevel, ref string __result)
    { int i = Index(item); if (i < 0) return;
    // The trousers' tooltip at quality 4 shows +25%; the "0" format rounds to a whole percent.
    if (i < 4) __result += "\nEitr regeneration: <color=orange>+" + (Regen[i][QualityIndex(qualityLevel)] * 100).ToString("0") + "%</color>"; } }
}
