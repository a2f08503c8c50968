/*
 * These tests drive the armor-set plug-in through a simulated game and check the items, recipes,
 * dropped models, worn visuals, cloth and eitr refunds it sets up. A shared fixture boots the game
 * three times, and every test reads the static state left by the last, valid start. Tests share
 * static tables, the plug-in folder and a spawn offset. Each test therefore spawns its actors 100
 * units from the last, and any test that changes a shared prefab or folder restores it in a
 * finally block.
 */
using System;
using System.IO;
using System.Linq;
using GeorgianArmorSet;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using MagicaCloth2;
using UnityEngine;
using Xunit;
using Object = UnityEngine.Object;

/// <summary>
/// One plug-in for the whole run, joined as the host joins it: BepInEx adds it, then the game starts three
/// times: with an armor.json of another schema, without the Galdr table, and as it should be.
/// </summary>
public class GameFixture
{
    /// <summary>
    /// Log collects console output for the whole run, so later snapshots also contain the text of
    /// earlier starts. BadSchema and MissingTable record the ready flag, the item count and the log
    /// after the first and second starts.
    /// </summary>
    public readonly StringWriter Log = new();
    public readonly (bool Ready, int Items, string Log) BadSchema, MissingTable;
    public GameFixture()
    {
        Console.SetOut(Log);
        string missing = null;
        // The lambda captures the local variable `missing`, so setting it later changes which
        // prefab later starts remove. While it is null, no prefab is removed.
        PrefabManager.OnVanillaPrefabsAvailable += () => Game.Prefabs.RemoveAll(p => p.name == missing);
        var plugin = new GameObject("BepInEx_Manager").AddComponent<Plugin>();
        // The real asset folder is kept, and the plug-in is pointed at a temp folder holding a
        // copy of armor.json with schema 1 rewritten to 2.
        var assets = Plugin.Folder;
        Plugin.Folder = Directory.CreateTempSubdirectory().FullName;
        File.WriteAllText(Path.Combine(Plugin.Folder, "armor.json"), File.ReadAllText(Path.Combine(assets, "armor.json")).Replace("\"schema\":1", "\"schema\":2"));
        Game.Start();
        BadSchema = (Plugin.Ready, ObjectDB.m_items.Count, Log.ToString());
        // The second start uses the real assets but removes the Galdr table prefab.
        Plugin.Folder = assets; missing = "piece_magetable";
        // Register is bound by name and subscribed again before each later start.
        PrefabManager.OnVanillaPrefabsAvailable += (Action)Delegate.CreateDelegate(typeof(Action), plugin, "Register");
        Game.Start();
        MissingTable = (Plugin.Ready, ObjectDB.m_items.Count, Log.ToString());
        // Items and slots from earlier starts are cleared, so the valid start registers onto empty
        // tables.
        ObjectDB.m_items.Clear(); Plugin.Slots.Clear(); missing = null;
        PrefabManager.OnVanillaPrefabsAvailable += (Action)Delegate.CreateDelegate(typeof(Action), plugin, "Register");
        Game.Start();
    }
}

public class ArmorSetTests : IClassFixture<GameFixture>
{
    readonly GameFixture game;
    public ArmorSetTests(GameFixture game) => this.game = game;
    /// <summary>
    /// Running x offset for spawned actors. Each Pair call adds 100, so the first scene sits at x =
    /// 100.
    /// </summary>
    static float place;
    /// <summary>
    /// Reads the shared prefab's item data, indexed in registration order (the order of
    /// Plugin.Ids).
    /// </summary>
    static ItemDrop.ItemData Item(int index) => ObjectDB.m_items[index].GetComponent<ItemDrop>().m_itemData;
    /// <summary>
    /// Works on an instantiated copy, so setting the quality leaves the prefab untouched.
    /// </summary>
    static ItemDrop.ItemData Item(int index, int quality) { var item = Object.Instantiate(ObjectDB.m_items[index]).GetComponent<ItemDrop>().m_itemData; item.m_quality = quality; return item; }
    /// <summary>A local player with an enemy in reach, far from every other test's.</summary>
    static (Player, Character) Pair(params int[] worn)
    {
        var at = new Vector3(place += 100, 0, 0);
        var player = Player.m_localPlayer = Game.Spawn<Player>(at);
        foreach (int i in worn) player.EquipItem(Item(i));
        // The enemy stands 1 unit along z from the player, within melee reach.
        return (player, Game.Spawn<Character>(at + new Vector3(0, 0, 1)));
    }
    /// <summary>
    /// Attacks with a throwaway item of the given skill and 10 damage. From 100 health, each landed
    /// hit leaves the enemy 10 lower.
    /// </summary>
    static void Swing(Player player, Skills.SkillType skill) => new Attack().Start(player, new ItemDrop.ItemData { m_shared = { m_skillType = skill, m_damage = 10 } });
    /// <summary>
    /// Single throws unless the prefab has exactly one child with this name.
    /// </summary>
    static Transform Model(int index) => ObjectDB.m_items[index].transform.Cast<Transform>().Single(t => t.name == "Mountain Guardian dropped model");
    /// <summary>
    /// Gives one string per direct child of the body model: its name, then each renderer's name
    /// with its materials joined by "+", and renderers separated by commas.
    /// </summary>
    static string[] Roots(VisEquipment vis) => vis.m_bodyModel.transform.Cast<Transform>().Select(t => t.name + ": " + string.Join(", ", t.gameObject.GetComponentsInChildren<Renderer>().Select(r => r.name + " " + string.Join("+", r.sharedMaterials.Select(m => m.name))))).ToArray();

    [Fact]
    public void RegistersTheFiveItems()
    {
        Assert.True(Plugin.Ready);
        Assert.Contains("MOUNTAIN_GUARDIAN_REGISTERED", game.Log.ToString());
        // Items must appear in the same order as Plugin.Ids, and Slots must map each id's stable
        // hash to its index, 0 through 4.
        Assert.Equal(Plugin.Ids, ObjectDB.m_items.Select(p => p.name));
        Assert.Equal(MountainGuardian.Names, ObjectDB.m_items.Select(p => p.GetComponent<ItemDrop>().m_itemData.m_shared.m_name));
        Assert.Equal(Enumerable.Range(0, 5), Plugin.Ids.Select(id => Plugin.Slots[id.GetStableHashCode()]));
        Assert.Equal("Black_Burgundy_Chest_Male.png", Item(1).m_shared.m_armorMaterial.GetTexture("_ChestTex").name);
        Assert.Equal("Georgian_Legs_Male.png", Item(2).m_shared.m_armorMaterial.GetTexture("_LegsTex").name);
        // The vanilla rags chest must keep no chest texture, so the armor textures are not written
        // onto shared vanilla data.
        Assert.Null(Game.Prefabs.Single(p => p.name == "ArmorRagsChest").GetComponent<ItemDrop>().m_itemData.m_shared.m_armorMaterial.GetTexture("_ChestTex"));
    }

    [Fact]
    public void BadSchemaOrMissingTableStopsRegistration()
    {
        Assert.False(game.BadSchema.Ready);
        // A wrong schema must stop before any item is added. The missing-table case checks only
        // the flag and the log.
        Assert.Equal(0, game.BadSchema.Items);
        Assert.Contains("Invalid armor asset schema", game.BadSchema.Log);
        Assert.False(game.MissingTable.Ready);
        Assert.Contains("Missing Galdr table", game.MissingTable.Log);
    }

    [Fact]
    public void RecipesCostByQualityAtTheGaldrTable()
    {
        var recipe = ObjectDB.m_recipes.Single(r => r.m_item.name == "SGC_ChokhaBurgundy");
        Assert.Equal("piece_magetable", recipe.m_craftingStation.name);
        // GetAmount is read for qualities 0 to 5: eitr costs 20 at quality 1, 10 at 2 and 15 at 3,
        // and nothing otherwise.
        Assert.Equal(new[] { 0, 20, 10, 15, 0, 0 }, Enumerable.Range(0, 6).Select(recipe.m_resources.Single(r => r.m_resItem.name == "Eitr").GetAmount));
        // The vanilla rule for comparison: with amount 3 and 2 per level, quality 2 costs 2.
        Assert.Equal(2, new Piece.Requirement { m_amount = 3, m_amountPerLevel = 2 }.GetAmount(2));
        var gold = Game.Prefabs.Single(p => p.name == "Gold");
        // Without Gold the recipe builder must throw. The finally block puts Gold back for the
        // other tests.
        Game.Prefabs.Remove(gold);
        try { Assert.Equal("Missing recipe resource: Gold", Assert.Throws<Exception>(() => MountainGuardian.Recipe(new CustomItem("Test", "ArmorRagsChest", new ItemConfig()), 0)).Message); }
        finally { Game.Prefabs.Add(gold); }
    }

    [Fact]
    public void ArmorRegenerationAndTooltipGoByQuality()
    {
        // Armor for qualities 0 and 1 reads the same (24), and so do 4 and 7 (38), so quality is
        // held within a range before lookup.
        Assert.Equal(new[] { 24f, 24f, 38f, 38f }, new[] { 0, 1, 4, 7 }.Select(q => Item(0).GetArmor(q, 0)));
        Assert.Equal(new[] { 4f, 12f }, new[] { 1, 4 }.Select(q => Item(4).GetArmor(q, 0)));
        var helmet = Game.Prefabs.Single(p => p.name == "HelmetLeather").GetComponent<ItemDrop>().m_itemData;
        // A vanilla helmet at quality 4 gives 5, which shows the per-quality values apply only to
        // the set.
        Assert.Equal(5f, helmet.GetArmor(4, 0));
        var (player, _) = Pair();
        // Mixed qualities sum to 0.70 of eitr regeneration. The cape at quality 4 adds nothing,
        // which matches its tooltip having no eitr line.
        foreach (var item in new[] { Item(3, 4), Item(0, 1), Item(2, 2), Item(4, 4) }) player.EquipItem(item);
        Assert.Equal(.30f + .25f + .15f, player.GetEquipmentEitrRegenModifier(), 4);
        // The papakha at quality 4 shows +30%, as the last tooltip line.
        Assert.EndsWith("\nEitr regeneration: <color=orange>+30%</color>", ItemDrop.ItemData.GetTooltip(Item(3), 4, false, 0, 1, true));
        Assert.DoesNotContain("Eitr", ItemDrop.ItemData.GetTooltip(Item(4), 4, false, 0, 1, true));
        Assert.DoesNotContain("Eitr", ItemDrop.ItemData.GetTooltip(helmet, 4, false, 0, 1, true));
    }

    [Fact]
    public void DroppedModelsRestOnTheirOrigin()
    {
        var chokha = Model(1).Cast<Transform>().ToArray();
        // The folded chokha carries 10 silver gazyrs, 10 gold tips and 2 gold pipings.
        Assert.Equal(new[] { 10, 10, 2 }, new[] { "Silver gazyr", "Gazyr gold tip", "Gold piping" }.Select(n => chokha.Count(t => t.name == n)));
        Assert.Equal("V3 Art skirt_black", chokha.Single(t => t.name == "Folded chokha").GetComponent<MeshRenderer>().sharedMaterial.name);
        Assert.Equal(new[] { "Male Forged trousers" }, Model(2).Cast<Transform>().Select(t => t.name));
        Assert.Equal(Quaternion.Euler(90, 0, 0), Model(4).localRotation);
        for (int i = 0; i < 5; i++)
        {
            var renderers = Model(i).gameObject.GetComponentsInChildren<Renderer>();
            // Bounds are merged over every renderer of the model, so the check covers the whole
            // dropped model.
            var bounds = renderers[0].bounds; foreach (var r in renderers) bounds.Encapsulate(r.bounds);
            // The model's lowest point must sit at local y = 0.
            Assert.Equal(0, bounds.center.y - bounds.size.y / 2, 4);
            var box = (BoxCollider)Assert.Single(ObjectDB.m_items[i].GetComponentsInChildren<Collider>(true));
            // The single box collider is as tall as the model but never under 0.08, so flat models
            // still get a usable collider.
            Assert.Equal(Math.Max(bounds.size.y, .08f), box.size.y, 4);
            Assert.Equal(CollisionDetectionMode.Continuous, ObjectDB.m_items[i].GetComponent<Rigidbody>().collisionDetectionMode);
            // One LOD level must hold exactly all of the model's renderers.
            Assert.Equal(renderers, Assert.Single(Model(i).GetComponent<LODGroup>().GetLODs()).renderers);
        }
    }

    [Fact]
    public void IconsComeFromFilesAndTexturesMustBeImages()
    {
        var icon = Assert.Single(Item(3).m_shared.m_icons);
        Assert.Equal("Icon_SGC_Papakha.png", icon.texture.name);
        // The set's status effect reuses the item's icon sprite instead of a separate one.
        Assert.Same(icon, Item(3).m_shared.m_setStatusEffect.m_icon);
        var assets = Plugin.Folder;
        Plugin.Folder = Directory.CreateTempSubdirectory().FullName;
        try
        {
            // In an empty folder the icon lookup returns null instead of throwing, while a file
            // that is not an image must throw with its name.
            Assert.Null(DroppedItems.Icon(0));
            File.WriteAllText(Path.Combine(Plugin.Folder, "broken.png"), "no image");
            Assert.Equal("Invalid texture broken.png", Assert.Throws<Exception>(() => Plugin.Texture("broken.png")).Message);
        }
        finally { Plugin.Folder = assets; }
    }

    [Fact]
    public void WornPiecesFollowTheBodyModel()
    {
        var (player, _) = Pair(1, 2, 3);
        var vis = player.GetComponent<VisEquipment>();
        // One 0.02 s step lets the worn visuals attach before they are inspected.
        Time.Step(.02f);
        // Each equipped piece gets one root under the body model, named after its item id.
        Assert.Equal(new[] { "SGC armor visual SGC_ChokhaBlack: Male chokha V3 Art skirt_black+V3 Art black leather_black", "SGC armor visual SGC_ChokhaLegs: Male Forged trousers V3 Art skirt, Male boots V3 Art black leather", "SGC armor visual SGC_Papakha: Male papakha V3 Art wool" }, Roots(vis));
        // The second skinned renderer is rebound to the body's Hips, Spine and Head bones.
        Assert.Equal(new[] { "Hips", "Spine", "Head" }, vis.m_bodyModel.gameObject.GetComponentsInChildren<SkinnedMeshRenderer>()[1].bones.Select(b => b.name));
        Assert.Equal("Black_Burgundy_Chest_Male.png", vis.m_bodyModel.sharedMaterial.GetTexture("_ChestTex").name);
        // Switching to model 1 must rebuild every root with female meshes and swap the leg
        // texture.
        vis.SetModel(1); Time.Step(.02f);
        Assert.Equal(new[] { "SGC armor visual SGC_ChokhaBlack: Female chokha V3 Art skirt_black+V3 Art black leather_black", "SGC armor visual SGC_ChokhaLegs: Female trousers V3 Art skirt", "SGC armor visual SGC_Papakha: Female papakha V3 Art wool" }, Roots(vis));
        Assert.Equal("Georgian_Legs_Female.png", vis.m_bodyModel.sharedMaterial.GetTexture("_LegsTex").name);
        // Unequipping removes only that piece's root, leaving the other two.
        player.UnequipItem(Item(1)); Time.Step(.02f);
        Assert.Equal(2, Roots(vis).Length);
        Assert.DoesNotContain(Roots(vis), r => r.Contains("ChokhaBlack"));
    }

    [Fact]
    public void BodyWithoutABoneStopsTheVisualsWithoutThrowing()
    {
        var (player, _) = Pair(0);
        var vis = player.GetComponent<VisEquipment>();
        // Dropping the first bone leaves the body without a bone the visuals need.
        vis.m_bodyModel.bones = vis.m_bodyModel.bones.Skip(1).ToArray();
        // Split gives one more part than there are "[Error" markers, so comparing the lengths
        // counts new errors.
        int errors = game.Log.ToString().Split("[Error").Length;
        Time.Step(.02f);
        player.EquipItem(Item(3)); Time.Step(.02f);
        // Across the step and the later equip, exactly one error is logged, nothing throws, and
        // the papakha is not attached.
        Assert.Equal(errors + 1, game.Log.ToString().Split("[Error").Length);
        Assert.DoesNotContain(Roots(vis), r => r.Contains("Papakha"));
    }

    [Fact]
    public void NabadiClothIsRequestedAndTheWoolFollowsTheCape()
    {
        var (player, _) = Pair(4);
        var vis = player.GetComponent<VisEquipment>();
        // Two steps pass before the cloth component is read.
        Time.Step(.02f); Time.Step(.02f);
        var cloth = vis.m_bodyModel.gameObject.GetComponentsInChildren<MagicaCloth>().Single();
        // Of the cape's four vertices, the first two are pinned and the last two move.
        Assert.Equal(new[] { VertexAttribute.Fixed, VertexAttribute.Fixed, VertexAttribute.Move, VertexAttribute.Move }, cloth.GetSerializeData2().vertexAttributeList.Single());
        Assert.Equal(vis.m_clothColliders, cloth.SerializeData.colliderCollisionConstraint.colliderList);
        Assert.Contains("NABADI_CLOTH_BUILD Male success=True", game.Log.ToString());
        // The wind shelter on the cloth must point to the wearing player.
        Assert.Same(player, cloth.GetComponent<PlayerClothWindShelter>().m_player);
        var filters = vis.m_bodyModel.gameObject.GetComponentsInChildren<MeshFilter>();
        Assert.Equal(new[] { 1, 2, 0, 3, 2, 1 }, filters.Single(f => f.name == "Nabadi inner lining").sharedMesh.GetTriangles(0));
        var wool = filters.Single(f => f.name == "Nabadi moving wool").sharedMesh;
        var cape = ((SkinnedMeshRenderer)cloth.SerializeData.sourceRenderers[0]).sharedMesh;
        var (rest, before) = (cape.vertices, wool.vertices[0]);
        // The first wool vertex rests at (0, 1.4506, -0.16), rounded to four places.
        Assert.Equal((0f, 1.4506f, -.16f), (before.x, (float)Math.Round(before.y, 4), (float)Math.Round(before.z, 4)));
        // Shifting every cape vertex by -0.1 in z must move the wool by the same amount after one
        // step. The finally block restores the cape.
        cape.vertices = rest.Select(v => v + new Vector3(0, 0, -.1f)).ToArray();
        try { Time.Step(.02f); Assert.Equal(before.z - .1f, wool.vertices[0].z, 4); }
        finally { cape.vertices = rest; }
    }

    [Fact]
    public void FullSetMeleeHitRefundsEitrAfterTheOwnerAppliesIt()
    {
        var (player, enemy) = Pair(3, 0, 2);
        Swing(player, Skills.SkillType.Swords);
        // The first full-set sword hit lands for 10 and refunds 5 eitr. The second, straight
        // after, refunds nothing. After 4 s the refund is paid again.
        Assert.Equal((90f, 5f), (enemy.GetHealth(), player.GetEitr()));
        Swing(player, Skills.SkillType.Swords);
        Assert.Equal((80f, 5f), (enemy.GetHealth(), player.GetEitr()));
        Time.Step(4); Swing(player, Skills.SkillType.Swords);
        Assert.Equal((70f, 10f), (enemy.GetHealth(), player.GetEitr()));
    }

    [Fact]
    public void OtherHitsAreAppliedLocallyWithoutRefund()
    {
        // Without the legs (item 2) the set is incomplete, so the hit lands but gives no refund.
        var (player, enemy) = Pair(3, 0);
        Swing(player, Skills.SkillType.Swords);
        Assert.Equal((90f, 0f), (enemy.GetHealth(), player.GetEitr()));
        (player, enemy) = Pair(3, 0, 2);
        // A bow hit and a hit on a tamed target both land, but neither is refunded.
        Swing(player, Skills.SkillType.Bows);
        Assert.Equal((90f, 0f), (enemy.GetHealth(), player.GetEitr()));
        enemy.m_tamed = true; Swing(player, Skills.SkillType.Swords);
        Assert.Equal((80f, 0f), (enemy.GetHealth(), player.GetEitr()));
        var other = Game.Spawn<Player>(new Vector3(place += 100, 0, 0)); other.m_faction = Character.Faction.ForestMonsters;
        // Eligible also refuses a player target of another faction and any hit marked ranged.
        Assert.False(OathNetwork.Eligible(other, player, new HitData { m_skill = Skills.SkillType.Swords }));
        Assert.False(OathNetwork.Eligible(enemy, player, new HitData { m_skill = Skills.SkillType.Swords, m_ranged = true }));
    }

    [Fact]
    public void RefundTokensAreClaimedOnceInTimeByTheRecordedPeer()
    {
        var (player, enemy) = Pair(3, 0, 2);
        // With peer 2 owning the enemy, the hit is not applied locally and health stays at 100.
        enemy.GetComponent<ZNetView>().GetZDO().SetOwner(2);
        var view = player.GetComponent<ZNetView>();
        Swing(player, Skills.SkillType.Swords);
        Assert.Equal(100f, enemy.GetHealth());
        // A refund for token 1 from peer 3 is ignored, because only the recorded owner may claim
        // it.
        view.Receive(3, "SGC_MountainRefund", 1);
        Assert.Equal(0f, player.GetEitr());
        view.Receive(2, "SGC_MountainRefund", 1);
        Assert.Equal(5f, player.GetEitr());
        // Token 1 claimed again after 5 s adds nothing, so each token pays once.
        Time.Step(5); view.Receive(2, "SGC_MountainRefund", 1);
        Assert.Equal(5f, player.GetEitr());
        // Token 2 claimed after 16 s has expired and pays nothing, while token 3 claimed at once
        // pays 5.
        Swing(player, Skills.SkillType.Swords); Time.Step(16); view.Receive(2, "SGC_MountainRefund", 2);
        Assert.Equal(5f, player.GetEitr());
        Swing(player, Skills.SkillType.Swords); view.Receive(2, "SGC_MountainRefund", 3);
        Assert.Equal(10f, player.GetEitr());
    }
}
