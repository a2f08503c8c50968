/*
 * Draws a custom armor set on a character by building extra skinned meshes on top of the game's
 * body renderer. Refresh reads the four equipped slot hashes from VisEquipment and rebuilds only
 * the slots whose item or body model changed. Build creates one root per slot, holding a renderer
 * per matching part. For the cape it also adds a MagicaCloth simulation and a FurFollow wool mesh.
 * Once an error is caught, the component stops working for good.
 */
using System.Linq;
using HarmonyLib;
using MagicaCloth2;
using UnityEngine;

namespace GeorgianArmorSet
{
    public class ArmorVisuals : MonoBehaviour
    {
        /// <summary>
        /// Indexed by slot in the same order as the fields array in Refresh: chest, legs, helmet,
        /// shoulder.
        /// </summary>
        private readonly GameObject[] roots = new GameObject[4];
        /// <summary>
        /// Item hash shown in each slot, or 0 when the slot is empty or holds an item missing from
        /// Plugin.Slots.
        /// </summary>
        private readonly int[] active = new int[4];
        /// <summary>
        /// Starts at a value that is neither 0 nor 1, so the first Refresh never matches and every
        /// slot is checked.
        /// </summary>
        private int model = -99;
        /// <summary>
        /// Set by the catch in Refresh; after that, every later Refresh returns at once.
        /// </summary>
        private bool failed;

        public void Refresh(VisEquipment vis)
        {
            if (failed) return;
            try
            {
                // Picks 1 only when the body renderer is currently using the second model's mesh;
                // a missing or one-entry model array falls back to 0.
                int target = vis.m_models != null && vis.m_models.Length > 1 && vis.m_bodyModel.sharedMesh == vis.m_models[1].m_mesh ? 1 : 0;
                string sex = target == 1 ? "Female" : "Male";
                string[] fields = { "m_currentChestItemHash", "m_currentLegItemHash", "m_currentHelmetItemHash", "m_currentShoulderItemHash" };
                for (int slot = 0; slot < 4; slot++)
                {
                    int item = Traverse.Create(vis).Field(fields[slot]).GetValue<int>();
                    // Hashes not in Plugin.Slots collapse to 0, so any other item counts as an
                    // empty slot and removes the custom visual.
                    if (!Plugin.Slots.TryGetValue(item, out _)) item = 0;
                    // A slot is rebuilt when its item changes or the body model switches; a model
                    // switch rebuilds every slot that holds an item.
                    if (active[slot] == item && model == target) continue;
                    if (roots[slot])
                    {
                        // Destroy only takes effect at the end of the frame, so the old root is
                        // hidden first to keep it from drawing next to its replacement.
                        roots[slot].SetActive(false);
                        Destroy(roots[slot]);
                    }
                    roots[slot] = null;
                    active[slot] = item;
                    if (item == 0) continue;
                    roots[slot] = Build(vis, sex, Plugin.Slots[item]);
                }
                model = target;
                // Slot index 1 is the black chest variant, so it gets the Black_ prefix; any other
                // chest index uses the plain burgundy texture.
                if (Plugin.Slots.TryGetValue(active[0], out int itemIndex)) vis.m_bodyModel.material.SetTexture("_ChestTex", Plugin.Texture((itemIndex == 1 ? "Black_" : "") + "Burgundy_Chest_" + sex + ".png"));
                if (active[1] != 0) vis.m_bodyModel.material.SetTexture("_LegsTex", Plugin.Texture("Georgian_Legs_" + sex + ".png"));
            }
            catch (System.Exception ex)
            {
                // This also catches failures thrown inside Build, such as a bone name that the
                // body has no match for.
                failed = true;
                Plugin.Error(ex);
            }
        }

        /// <summary>
        /// Returns a root holding every part for one slot index and sex, parented under the body
        /// renderer.
        /// </summary>
        private GameObject Build(VisEquipment vis, string sex, int index)
        {
            GameObject root = new GameObject("SGC armor visual " + Plugin.Ids[index]);
            root.transform.SetParent(vis.m_bodyModel.transform, false);
            // The inverse of the stored renderer-to-player matrix gives the root the offset,
            // rotation and scale that map part data into the body's space.
            Matrix4x4 m = Plugin.Mat(Plugin.Data.rendererToPlayer).inverse;
            root.transform.localPosition = m.GetColumn(3);
            root.transform.localRotation = m.rotation;
            root.transform.localScale = m.lossyScale;
            // Indices 0 and 1 both use chest parts, 2 is legs, 3 is helmet, and anything else is
            // treated as the cape.
            string kind = index < 2 ? "chest" : index == 2 ? "legs" : index == 3 ? "helmet" : "cape";
            // Bones are matched by name in the stored order; First throws if a name is absent, and
            // Refresh catches that.
            Transform[] bones = Plugin.Data.boneNames.Select(n => vis.m_bodyModel.bones.First(b => b.name == n)).ToArray();
            SkinnedMeshRenderer capeVisual = null;
            Part capePart = null;
            Part fur = null;
            // Only the cape index also pulls in fur parts.
            foreach (Part current in Plugin.Data.parts.Where(p => p.sex == sex && (p.kind == kind || (index == 4 && p.kind == "fur"))))
            {
                if (current.kind == "fur")
                {
                    // Fur gets no renderer of its own here; if several fur parts match, the last
                    // one is kept.
                    fur = current;
                    continue;
                }
                GameObject piece = new GameObject(current.name);
                piece.layer = vis.m_bodyModel.gameObject.layer;
                piece.transform.SetParent(root.transform, false);
                SkinnedMeshRenderer renderer = piece.AddComponent<SkinnedMeshRenderer>();
                renderer.sharedMesh = Plugin.MeshFor(current);
                renderer.sharedMaterials = current.materials.Select(n => Plugin.MaterialFor(n, index == 1)).ToArray();
                renderer.bones = bones;
                renderer.rootBone = vis.m_bodyModel.rootBone;
                renderer.updateWhenOffscreen = true;
                // A fixed large box together with updateWhenOffscreen keeps the part from being
                // culled while the animation moves it.
                renderer.localBounds = new Bounds(new Vector3(0f, 1f, 0f), new Vector3(3f, 3f, 3f));
                if (current.kind == "cape")
                {
                    capeVisual = renderer;
                    capePart = current;
                }
            }
            if (capeVisual && fur != null)
            {
                GameObject woolObject = new GameObject("Nabadi moving wool");
                woolObject.transform.SetParent(root.transform, false);
                MeshFilter woolFilter = woolObject.AddComponent<MeshFilter>();
                // Uses a copy, because FurFollow rewrites this mesh's vertices every frame and
                // destroys it later.
                woolFilter.sharedMesh = Instantiate(Plugin.MeshFor(fur));
                woolObject.AddComponent<MeshRenderer>().sharedMaterials = fur.materials.Select(n => Plugin.MaterialFor(n, false)).ToArray();
                FurFollow follow = woolObject.AddComponent<FurFollow>();
                follow.Setup(capeVisual, woolFilter.sharedMesh, fur.follow);
                MagicaCloth cloth = capeVisual.gameObject.AddComponent<MagicaCloth>();
                // Automatic build is turned off so the settings below are in place before the
                // explicit BuildAndRun call at the end.
                cloth.DisableAutoBuild();
                ClothSerializeData data = cloth.SerializeData;
                data.clothType = ClothProcess.ClothType.MeshCloth;
                data.cullingSettings.cameraCullingMode = CullingSettings.CameraCullingMode.Off;
                data.sourceRenderers.Add(capeVisual);
                data.gravity = 5f;
                data.damping.SetValue(0.18f);
                data.radius.SetValue(0.014f);
                data.triangleBendingConstraint.stiffness = 0.65f;
                data.angleRestorationConstraint.useAngleRestoration = true;
                data.angleRestorationConstraint.stiffness.SetValue(0.35f);
                data.angleLimitConstraint.useAngleLimit = true;
                data.angleLimitConstraint.limitAngle.SetValue(65f);
                data.wind.influence = 0.35f;
                data.reductionSetting.simpleDistance = 0f;
                data.reductionSetting.shapeDistance = 0f;
                data.colliderCollisionConstraint.colliderList.AddRange(vis.m_clothColliders);
                data.colliderCollisionConstraint.mode = ColliderCollisionConstraint.Mode.Point;
                // Each pin value of 1 fixes that cape vertex to the skin; any other value lets it
                // simulate.
                cloth.GetSerializeData2().vertexAttributeList.Add(capePart.pins.Select(p => p == 1 ? VertexAttribute.Fixed : VertexAttribute.Move).ToArray());
                cloth.OnBuildComplete += (c, ok) => Plugin.Log("NABADI_CLOTH_BUILD " + sex + " success=" + ok + " result=" + c.Process.Result.GetResultInformation());
                PlayerClothWindShelter shelter = capeVisual.gameObject.AddComponent<PlayerClothWindShelter>();
                Player player = vis.GetComponentInParent<Player>();
                // Without a Player among the parents, the shelter is added but never given a
                // player.
                if (player) shelter.SetPlayer(player);
                bool accepted = cloth.BuildAndRun();
                Plugin.Log("NABADI_CLOTH_REQUEST " + sex + " accepted=" + accepted + " colliders=" + vis.m_clothColliders.Count);
            }
            Plugin.ProtectLOD(root);
            Plugin.Log("ARMOR_VISUAL " + Plugin.Ids[index] + " " + sex);
            return root;
        }

        /// <summary>
        /// Roots belong to this component, so they go away with it.
        /// </summary>
        private void OnDestroy()
        {
            foreach (GameObject root in roots)
                if (root) Destroy(root);
        }
    }
}
