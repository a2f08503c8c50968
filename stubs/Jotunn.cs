// Stand-in for the Jotunn modding library: the managers, entities, configs and attributes that the plug-in
// uses. PrefabManager finds the game's vanilla prefabs by name and raises OnVanillaPrefabsAvailable when the
// game hands them over; ItemManager puts items, recipes and status effects in the game's ObjectDB.
using System;
using System.Linq;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn { public static class Main { public const string ModGuid = "Jotunn"; } }

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { EveryoneMustHaveMod }
    public enum VersionStrictness { Patch }
    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibilityAttribute : Attribute
    {
        public readonly CompatibilityLevel Level; public readonly VersionStrictness Strictness;
        public NetworkCompatibilityAttribute(CompatibilityLevel level, VersionStrictness strictness) { Level = level; Strictness = strictness; }
    }
}

namespace Jotunn.Configs
{
    public class ItemConfig { public string Name, Description; public RequirementConfig[] Requirements; }
    public class RequirementConfig { }
}

namespace Jotunn.Entities
{
    /// <summary>A copy of the base prefab under the new name, with the config's name and description.</summary>
    public class CustomItem
    {
        public readonly GameObject ItemPrefab;
        public readonly ItemDrop ItemDrop;
        public CustomItem(string name, string basePrefabName, ItemConfig config)
        {
            ItemPrefab = UnityEngine.Object.Instantiate(Managers.PrefabManager.Instance.GetPrefab(basePrefabName)); ItemPrefab.name = name;
            ItemDrop = ItemPrefab.GetComponent<ItemDrop>();
            ItemDrop.m_itemData.m_shared.m_name = config.Name; ItemDrop.m_itemData.m_shared.m_description = config.Description;
        }
    }
    public class CustomStatusEffect { public readonly StatusEffect StatusEffect; public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) => StatusEffect = statusEffect; }
    public class CustomRecipe { public readonly Recipe Recipe; public CustomRecipe(Recipe recipe, bool fixReference, bool fixRequirementReferences) => Recipe = recipe; }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new();
        public static event Action OnVanillaPrefabsAvailable;
        internal static void VanillaPrefabsAvailable() => OnVanillaPrefabsAvailable?.Invoke();
        public GameObject GetPrefab(string name) => Game.Prefabs.FirstOrDefault(p => p.name == name);
    }
    public class ItemManager
    {
        public static ItemManager Instance { get; } = new();
        /// <summary>False for a name that is added already.</summary>
        public bool AddItem(CustomItem item)
        {
            if (ObjectDB.m_items.Any(p => p.name == item.ItemPrefab.name)) return false;
            ObjectDB.m_items.Add(item.ItemPrefab); return true;
        }
        public void AddRecipe(CustomRecipe recipe) => ObjectDB.m_recipes.Add(recipe.Recipe);
        public void AddStatusEffect(CustomStatusEffect statusEffect) => ObjectDB.m_StatusEffects.Add(statusEffect.StatusEffect);
    }
}
