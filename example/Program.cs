// The host's part and no more: BepInEx adds the plug-in, the game starts and hands its prefabs over, then a
// player and an enemy do what play does. Each line is read from the objects that the plug-in made.
using System;
using System.Linq;
using GeorgianArmorSet;
using MagicaCloth2;
using UnityEngine;
using Object = UnityEngine.Object;

// The plug-in is added before Game.Start because Start raises
// PrefabManager.OnVanillaPrefabsAvailable once, and a handler subscribed after that call would
// never run.
new GameObject("BepInEx_Manager").AddComponent<Plugin>();
Game.Start();
// Indexes ObjectDB.m_items in the order items were added, so Item(0) to Item(4) below are the
// first five added items; a missing index throws.
ItemDrop.ItemData Item(int i) => ObjectDB.m_items[i].GetComponent<ItemDrop>().m_itemData;
foreach (var prefab in ObjectDB.m_items)
{
    var item = prefab.GetComponent<ItemDrop>().m_itemData;
    // GetArmor adds m_armorPerLevel for each quality step above 1; for example, armor 2 with 1 per
    // level gives q1=2 and q4=5.
    Console.WriteLine($"ITEM {prefab.name} \"{item.m_shared.m_name}\" armor q1={item.GetArmor(1, 0)} q4={item.GetArmor(4, 0)} maxQuality={item.m_shared.m_maxQuality}");
}

// Recipes and per-quality stats.
var recipe = ObjectDB.m_recipes.First(r => r.m_item.name == "SGC_ChokhaBurgundy");
// Each resource prints its amounts for qualities 1 to 4 through GetAmount: m_amount at quality 1,
// then (quality−1)×m_amountPerLevel; for example, 5 and 2 give 5/2/4/6.
Console.WriteLine($"RECIPE {recipe.m_item.name} at {recipe.m_craftingStation.name}: " + string.Join(", ", recipe.m_resources.Select(r => r.m_resItem.name + " " + string.Join("/", Enumerable.Range(1, 4).Select(r.GetAmount)))));
// Spawn<Player> also builds the body model, bones, two body meshes and cloth colliders;
// m_localPlayer is set so any code that looks up the local player finds this one.
var player = Game.Spawn<Player>(Vector3.zero); Player.m_localPlayer = player;
// Each EquipItem fills the slot of the item's own type, so a later item of the same type would
// replace an earlier one.
foreach (int i in new[] { 3, 0, 2 }) player.EquipItem(Item(i));
// The sum covers the helmet, chest, legs and shoulder slots, with an empty slot adding 0; the
// format 0.## drops trailing zeros.
Console.WriteLine($"EITR REGENERATION with papakha, chokha and trousers: +{player.GetEquipmentEitrRegenModifier():0.##}");
// The arguments are quality 4, not crafting, world level 0 and stack 1; newlines become bars so
// the tooltip prints on one line.
Console.WriteLine("TOOLTIP papakha q4: " + ItemDrop.ItemData.GetTooltip(Item(3), 4, false, 0, 1, true).Replace("\n", " | "));

// Dropped models and icons.
foreach (var prefab in ObjectDB.m_items)
{
    // The listing reads an instantiated copy rather than the registered prefab itself.
    var drop = Object.Instantiate(prefab);
    var model = drop.transform.Cast<Transform>().First(t => t.name == "Mountain Guardian dropped model");
    // Children are grouped by name, so a name seen three times prints once as "name x3".
    var parts = model.Cast<Transform>().GroupBy(t => t.name).Select(g => g.Count() > 1 ? $"{g.Key} x{g.Count()}" : g.Key);
    // m_icons[0] throws if the item has no icons.
    var box = drop.GetComponent<BoxCollider>(); var icon = drop.GetComponent<ItemDrop>().m_itemData.m_shared.m_icons[0];
    Console.WriteLine($"DROPPED {drop.name}: {string.Join(", ", parts)}; collider center={box.center} size={box.size}; mass={drop.GetComponent<Rigidbody>().mass}; icon {icon.rect.width}x{icon.rect.height}");
}

// Worn visuals on the body.
var vis = player.GetComponent<VisEquipment>();
// Prints the body mesh, the chest and legs textures (blank when none is set), then the renderers
// and material names under each direct child of the body model.
void Visuals(string when)
{
    Console.WriteLine($"VISUALS {when}: body {vis.m_bodyModel.sharedMesh.name}, chest texture {vis.m_bodyModel.sharedMaterial.GetTexture("_ChestTex")?.name}, legs texture {vis.m_bodyModel.sharedMaterial.GetTexture("_LegsTex")?.name}");
    foreach (Transform root in vis.m_bodyModel.transform)
        Console.WriteLine($"  {root.name}: " + string.Join(", ", root.gameObject.GetComponentsInChildren<Renderer>().Select(r => $"{r.name} [{string.Join(", ", r.sharedMaterials.Select(m => m.name))}]")));
}
// Each change is followed by one Time.Step so that LateUpdate runs on every live component before
// the print.
player.EquipItem(Item(1)); Time.Step(.02f); Visuals("black chokha, trousers, papakha");
// SetModel(1) swaps the body's shared mesh to the second model while the items stay equipped.
vis.SetModel(1); Time.Step(.02f); Visuals("female body");
// UnequipItem empties the slot of the item's type, whichever item currently fills it.
player.UnequipItem(Item(1)); Time.Step(.02f); Visuals("chokha taken off");

// The nabadi's cloth and moving wool.
player.EquipItem(Item(4)); Time.Step(.02f); Time.Step(.02f);
// [0] takes the first cloth found in depth-first order and throws if there is none.
var cloth = vis.m_bodyModel.gameObject.GetComponentsInChildren<MagicaCloth>()[0];
// The first attribute list holds one Fixed or Move entry for each vertex of the first source mesh.
var pins = cloth.GetSerializeData2().vertexAttributeList[0];
Console.WriteLine($"CLOTH {cloth.name}: fixed={pins.Count(a => a == VertexAttribute.Fixed)} moving={pins.Count(a => a == VertexAttribute.Move)} colliders={cloth.SerializeData.colliderCollisionConstraint.colliderList.Count}");
var wool = vis.m_bodyModel.gameObject.GetComponentsInChildren<MeshFilter>().First(f => f.name == "Nabadi moving wool").sharedMesh;
// The cast throws unless the cloth's first source renderer is a SkinnedMeshRenderer.
var cape = (SkinnedMeshRenderer)cloth.SerializeData.sourceRenderers[0];
Console.WriteLine($"WOOL vertex 0 before the cape moves: {wool.vertices[0]}");
// Every cape vertex moves 0.1 along −z in a new array; the following Step lets LateUpdate carry
// the change to the wool before vertex 0 is read again.
cape.sharedMesh.vertices = cape.sharedMesh.vertices.Select(v => v + new Vector3(0, 0, -.1f)).ToArray(); Time.Step(.02f);
Console.WriteLine($"WOOL vertex 0 after the cape moves back 0.1: {wool.vertices[0]}");

// Oath of the Mountains: a melee hit refunds eitr.
player.EquipItem(Item(0));
// At z 1.5 the enemy lies inside the attack range of 2 from the player at the origin, and Spawn
// puts it in the ForestMonsters faction.
var enemy = Game.Spawn<Character>(new Vector3(0, 0, 1.5f));
var sword = new ItemDrop.ItemData(); sword.m_shared.m_skillType = Skills.SkillType.Swords; sword.m_shared.m_damage = 10;
// Starting eitr at 2 makes a refund visible; AddEitr caps eitr at m_maxEitr, which is 20.
player.m_eitr = 2;
Console.WriteLine($"OATH before: enemy health={enemy.GetHealth()} player eitr={player.GetEitr()}");
// The swing hits every other character within 2 units, so the enemy's health goes from 100 to 90.
new Attack().Start(player, sword); Console.WriteLine($"OATH after a swing: enemy health={enemy.GetHealth()} player eitr={player.GetEitr()}");
// The second swing comes at the same Time.time, so the print shows whether the refund repeats
// right away.
new Attack().Start(player, sword); Console.WriteLine($"OATH after a second swing at once: enemy health={enemy.GetHealth()} player eitr={player.GetEitr()}");
// Time.Step(4) moves Time.time on by 4 seconds before the third swing.
Time.Step(4); new Attack().Start(player, sword); Console.WriteLine($"OATH after a swing 4 s later: enemy health={enemy.GetHealth()} player eitr={player.GetEitr()}");
