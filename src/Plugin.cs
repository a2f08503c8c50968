/*
 * BepInEx plugin built on Jotunn that registers five armor items once vanilla prefabs are
 * available. Awake applies all Harmony patches and subscribes Register, which loads armor.json
 * into Data and takes a Custom/Creature material from CapeLox as a template. For each id, Register
 * clones a base item, strips its visuals, configures it through MountainGuardian and DroppedItems,
 * and records a hash-to-slot map. Textures, materials and meshes are cached by name so that
 * repeated calls share one instance. After Ready is set, a VisEquipment patch attaches
 * ArmorVisuals and refreshes it on each visual update.
 */
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using HarmonyLib;
using BepInEx;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Rendering;

namespace GeorgianArmorSet
{
    /// <summary>
    /// Jotunn requires every peer to run this mod at a matching patch version.
    /// </summary>
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    [BepInPlugin("private.georgian.armortest", "Mountain Guardian", "1.0.1")][BepInDependency(Jotunn.Main.ModGuid)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Order matters: index p selects the base prefab, name, textures and slot in Register.
        /// </summary>
        public static readonly string[] Ids={"SGC_ChokhaBurgundy","SGC_ChokhaBlack","SGC_ChokhaLegs","SGC_Papakha","SGC_Nabadi"};
        /// <summary>
        /// Slots maps each id's stable hash to its index in Ids.
        /// </summary>
        public static Plugin Instance; public static AssetData Data; public static string Folder; public static readonly Dictionary<int,int> Slots=new Dictionary<int,int>();
        static readonly Dictionary<string,Texture2D> Textures=new Dictionary<string,Texture2D>();
        static readonly Dictionary<string,Material> Materials=new Dictionary<string,Material>();
        static readonly Dictionary<string,Mesh> Meshes=new Dictionary<string,Mesh>();
        /// <summary>
        /// Ready becomes true only after all five items are registered.
        /// </summary>
        static Material source; public static bool Ready;
        void Awake(){Instance=this;Folder=Path.Combine(Path.GetDirectoryName(Info.Location),"Assets");new Harmony("private.georgian.armortest").PatchAll();PrefabManager.OnVanillaPrefabsAvailable+=Register;}
        void OnDestroy(){PrefabManager.OnVanillaPrefabsAvailable-=Register;}
        public static void Log(string text)=>Instance.Logger.LogInfo(text); public static void Error(Exception e)=>Instance.Logger.LogError(e);
        void Register()
        {
            // Unsubscribing first makes registration run once. On any exception the error is
            // logged and Ready stays false, which turns off the visual patch; items added before
            // the failure stay registered.
            PrefabManager.OnVanillaPrefabsAvailable-=Register;
            try
            {
                Data=JsonConvert.DeserializeObject<AssetData>(File.ReadAllText(Path.Combine(Folder,"armor.json")));
                if(Data.schema!=1||Data.parts.Length==0)throw new Exception("Invalid armor asset schema");
                // First throws if CapeLox has no material using this shader, which aborts
                // registration.
                source=PrefabManager.Instance.GetPrefab("CapeLox").GetComponentsInChildren<SkinnedMeshRenderer>(true).SelectMany(r=>r.sharedMaterials).First(m=>m&&m.shader.name=="Custom/Creature");
                // Parallel to Ids: both chokhas clone ArmorRagsChest.
                string[]baseNames={"ArmorRagsChest","ArmorRagsChest","ArmorRagsLegs","HelmetLeather","CapeLox"};
                for(int p=0;p<Ids.Length;p++)
                {
                    var item=new CustomItem(Ids[p],baseNames[p],new ItemConfig{Name=MountainGuardian.Names[p],Description="Mountain Guardian armor.",Requirements=new RequirementConfig[0]});
                    var prefab=item.ItemPrefab;
                    var shared=item.ItemDrop.m_itemData.m_shared;
                    // Children are snapshotted with ToArray before they are destroyed.
                    foreach(Transform transform in prefab.transform.Cast<Transform>().ToArray())if(transform.name.StartsWith("attach"))UnityEngine.Object.DestroyImmediate(transform.gameObject);
                    foreach(var group in prefab.GetComponentsInChildren<LODGroup>(true))UnityEngine.Object.DestroyImmediate(group);
                    // Particle renderers stay enabled; all other original visuals are hidden.
                    foreach(var renderer in prefab.GetComponentsInChildren<Renderer>(true))if(!(renderer is ParticleSystemRenderer))renderer.enabled=false;
                    MountainGuardian.Configure(item,p);
                    // Only the first three items swap body textures. The material is copied first
                    // so the base item is left unchanged: p=0 gets Burgundy_Chest_Male.png, p=1
                    // gets Black_Burgundy_Chest_Male.png, and p=2 puts the legs texture into
                    // _LegsTex.
                    if(p<3){shared.m_armorMaterial=new Material(shared.m_armorMaterial);shared.m_armorMaterial.SetTexture(p==2?"_LegsTex":"_ChestTex",Texture(p==2?"Georgian_Legs_Male.png":(p==1?"Black_":"")+"Burgundy_Chest_Male.png"));}
                    DroppedItems.Build(prefab,p);var sprite=DroppedItems.Icon(p);
                    // For p=3, the set effect shares the item's icon.
                    if(sprite){shared.m_icons=new[]{sprite};if(p==3&&shared.m_setStatusEffect)shared.m_setStatusEffect.m_icon=sprite;}
                    if(!ItemManager.Instance.AddItem(item))throw new Exception("Registration failed: "+Ids[p]);
                    // Dictionary.Add throws on a duplicate hash, which aborts registration.
                    Slots.Add(Ids[p].GetStableHashCode(),p);MountainGuardian.Recipe(item,p);
                }
                Ready=true;Log("MOUNTAIN_GUARDIAN_REGISTERED: "+string.Join(", ",Ids));
            }
            catch(Exception e){Error(e);}
        }
        /// <summary>
        /// Replaces the LODs with one level holding every enabled mesh or skinned renderer; at a
        /// 0.001 threshold the object is culled only below 0.1% of screen height. Nothing changes
        /// when no renderer qualifies.
        /// </summary>
        public static void ProtectLOD(GameObject root)
        {
            var renderers=root.GetComponentsInChildren<Renderer>(true).Where(r=>r.enabled&&(r is MeshRenderer||r is SkinnedMeshRenderer)).ToArray();
            if(renderers.Length==0)return;
            LODGroup group=root.GetComponent<LODGroup>()??root.AddComponent<LODGroup>();
            group.SetLODs(new[]{new LOD(.001f,renderers)});
            group.RecalculateBounds();
        }
        /// <summary>
        /// Cached by file name, and the texture is linear when listed in linearTextures. LoadImage
        /// resizes the 2x2 placeholder; when decoding fails it throws before caching.
        /// </summary>
        public static Texture2D Texture(string file)
        {
            if(Textures.TryGetValue(file,out var t))return t;
            t=new Texture2D(2,2,TextureFormat.RGBA32,false,Data.linearTextures!=null&&Data.linearTextures.Contains(file));
            if(!ImageConversion.LoadImage(t,File.ReadAllBytes(Path.Combine(Folder,file))))throw new Exception("Invalid texture "+file);
            t.name=file;t.filterMode=FilterMode.Point;t.wrapMode=TextureWrapMode.Repeat;Textures[file]=t;return t;
        }
        /// <summary>
        /// Row-major: a[r*4+c] goes to m[r,c], so a[3] lands in m[0,3], the x translation.
        /// </summary>
        public static Matrix4x4 Mat(float[]a){var m=new Matrix4x4();for(int r=0;r<4;r++)for(int c=0;c<4;c++)m[r,c]=a[r*4+c];return m;}
        /// <summary>
        /// Cached per name with a "_black" suffix for the black variant, which falls back to the
        /// plain texture when blackTexture is empty. First throws for an unknown name.
        /// </summary>
        public static Material MaterialFor(string name,bool black=false)
        {
            string id=name+(black?"_black":"");
            if(Materials.TryGetValue(id,out var material))return material;
            var data=Data.materials.First(x=>x.name==name);
            material=new Material(source);material.name=id;
            string textureName=black&&!string.IsNullOrEmpty(data.blackTexture)?data.blackTexture:data.texture;
            material.mainTexture=string.IsNullOrEmpty(textureName)?null:Texture(textureName);
            material.mainTextureScale=Vector2.one;
            material.mainTextureOffset=Vector2.zero;
            // Without a texture the data color tints the material; with one the tint is white.
            if(material.HasProperty("_Color"))material.SetColor("_Color",string.IsNullOrEmpty(textureName)?new Color(data.color[0],data.color[1],data.color[2],data.color[3]):Color.white);
            // Clears maps inherited from the template so that only the main texture shows.
            foreach(var map in new[]{"_BumpMap","_MetallicGlossMap","_EmissionMap"})if(material.HasProperty(map))material.SetTexture(map,null);
            if(material.HasProperty("_Glossiness"))material.SetFloat("_Glossiness",.08f);
            if(material.HasProperty("_Metallic"))material.SetFloat("_Metallic",0f);
            // A value of 0 is CullMode.Off, so both faces render.
            if(material.HasProperty("_Cull"))material.SetFloat("_Cull",0f);
            material.DisableKeyword("_NORMALMAP");material.DisableKeyword("_METALLICGLOSSMAP");
            Materials[id]=material;return material;
        }
        public static Mesh MeshFor(Part p)
        {
            // Cached by part name, so parts with the same name share one mesh. The vertex count is
            // positions.Length/3, for example 300 floats give 100 vertices; UInt32 indices allow
            // more than 65535 vertices.
            if(Meshes.TryGetValue(p.name,out var mesh))return mesh;
            int n=p.positions.Length/3;var vertices=new Vector3[n];var normals=new Vector3[n];var uvs=new Vector2[n];var bones=new BoneWeight[n];
            for(int i=0;i<n;i++){vertices[i]=new Vector3(p.positions[3*i],p.positions[3*i+1],p.positions[3*i+2]);normals[i]=new Vector3(p.normals[3*i],p.normals[3*i+1],p.normals[3*i+2]);uvs[i]=new Vector2(p.uv[2*i],p.uv[2*i+1]);bones[i]=new BoneWeight{boneIndex0=p.boneIndices[4*i],boneIndex1=p.boneIndices[4*i+1],boneIndex2=p.boneIndices[4*i+2],boneIndex3=p.boneIndices[4*i+3],weight0=p.boneWeights[4*i],weight1=p.boneWeights[4*i+1],weight2=p.boneWeights[4*i+2],weight3=p.boneWeights[4*i+3]};}
            mesh=new Mesh{name=p.name,indexFormat=IndexFormat.UInt32,vertices=vertices,normals=normals,uv=uvs,boneWeights=bones,bindposes=Data.bindPoses.Select(Mat).ToArray(),subMeshCount=p.materials.Length};
            // Builds one submesh per material: triangle tri takes three entries from triangles and
            // goes to submesh materialIndices[tri]. Triangles whose index is out of range are
            // dropped.
            for(int m=0;m<p.materials.Length;m++){var t=new List<int>();for(int tri=0;tri<p.materialIndices.Length;tri++)if(p.materialIndices[tri]==m){t.Add(p.triangles[3*tri]);t.Add(p.triangles[3*tri+1]);t.Add(p.triangles[3*tri+2]);}mesh.SetTriangles(t,m);}
            mesh.RecalculateBounds();Meshes[p.name]=mesh;return mesh;
        }
        [HarmonyPatch(typeof(VisEquipment),"UpdateEquipmentVisuals")]
        class VisualPatch{static void Postfix(VisEquipment __instance){if(!Ready||SystemInfo.graphicsDeviceType==GraphicsDeviceType.Null||!__instance.m_bodyModel)return;var v=__instance.GetComponent<ArmorVisuals>();if(!v)v=__instance.gameObject.AddComponent<ArmorVisuals>();v.Refresh(__instance);}}
    }
}
