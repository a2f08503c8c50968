/*
 * Replaces an item's colliders with a display model built in code, then fits one box collider and
 * a rigidbody around that model. Build takes one of two paths by index. Indices below 2 assemble a
 * folded garment from scaled cubes laid over a custom fold mesh. Higher indices copy matching male
 * mesh parts from Plugin.Data and scale them to a target size. Both paths then share the same
 * bounds measurement, collider fitting and layer assignment, and Icon loads a PNG for the same
 * index as a sprite.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
namespace GeorgianArmorSet;
public static class DroppedItems
{
/// <summary>
/// The index follows the order of MountainGuardian.Names: 0 and 1 are the chokha colours, 2 the
/// trousers, 3 the papakha and 4 the nabadi.
/// </summary>
public static GameObject Build(GameObject item, int index)
{
// Colliders are destroyed, including those on inactive children, so the BoxCollider added at the
// end is the only collision shape.
foreach (var c in item.GetComponentsInChildren<Collider>(true)) UnityEngine.Object.DestroyImmediate(c);
var holder = new GameObject("Mountain Guardian dropped model");
holder.transform.SetParent(item.transform, false);
if (index < 2)
{
// The material is copied so that the texture scale and offset below change this model without
// altering the material MaterialFor returned.
var m = new Material(Plugin.MaterialFor("V3 Art skirt", index == 1));
m.mainTextureScale = new(.72f, .6f); m.mainTextureOffset = new(.14f, .1f);
var chokha = Box(holder.transform, "Folded chokha", Vector3.zero, new(.40f,.11f,.48f), m);
// The cube mesh is swapped for FoldMesh's shape, which spans -.5 to .5 like the cube, so the box's
// scale still sets the folded size.
chokha.GetComponent<MeshFilter>().sharedMesh = FoldMesh();
var black = Plugin.MaterialFor("V3 Art black leather"); var brass = Plugin.MaterialFor("V3 Art antique brass");
Box(holder.transform, "Black front placket", new Vector3(0,.061f,0), new(.075f,.012f,.48f), black);
foreach (var x in new[] { -.044f, .044f })
Box(holder.transform, "Gold piping", new Vector3(x,.069f,0), new(.009f,.006f,.48f), brass);
Box(holder.transform, "Folded hem", new Vector3(0,.058f,-.205f), new(.40f,.015f,.065f), black);
Box(holder.transform, "Hem piping", new Vector3(0,.070f,-.225f), new(.40f,.006f,.008f), brass);
foreach (var side in new[] { -1f, 1f }) for (int i = 0; i < 5; i++)
{ var x = side * (.075f + i * .023f); var y = .070f - i * .010f;
 Box(holder.transform, "Silver gazyr", new Vector3(x,.086f,y), new(.017f,.021f,.17f), Plugin.MaterialFor("V3 Art gazyr silver"));
 Box(holder.transform, "Gazyr gold tip", new Vector3(x,.086f,y+.093f), new(.017f,.021f,.018f), brass); }
}
else
{
string kind = index == 2 ? "legs" : index == 3 ? "helmet" : "cape";
// When nothing matches, parts is empty and parts[0] below throws.
var parts = Plugin.Data.parts.Where(p => p.sex == "Male"
&& (p.kind == kind || (index == 4 && p.kind == "fur"))
&& (index != 2 || p.name.Contains("Forged"))).ToArray();
var bounds = Plugin.MeshFor(parts[0]).bounds; foreach (var p in parts) bounds.Encapsulate(Plugin.MeshFor(p).bounds);
// The largest side of the combined bounds is mapped to a per-piece target: for index 3 with a
// largest side of .76, scale is .38/.76 = .5.
float scale = (index == 2 ? .52f : index == 3 ? .38f : .64f) / Mathf.Max(bounds.size.x, Mathf.Max(bounds.size.y, bounds.size.z));
foreach (var p in parts)
{
var child = new GameObject(p.name); child.transform.SetParent(holder.transform, false);
var filter = child.AddComponent<MeshFilter>(); filter.sharedMesh = Plugin.MeshFor(p);
var renderer = child.AddComponent<MeshRenderer>();
renderer.sharedMaterials = p.materials.Select(n => Plugin.MaterialFor(n)).ToArray();
child.transform.localScale = Vector3.one * scale;
// Offsetting by the scaled bounds centre places the middle of all parts at the holder's origin.
child.transform.localPosition = -bounds.center * scale; }
// The cape is laid flat by the 90 degree turn about X and then flattened to 36% along the holder's
// local Y.
if (index == 4) { holder.transform.localRotation = Quaternion.Euler(90, 0, 0); holder.transform.localScale = new(1,.36f,1); }
}
// Bounds start from the first renderer because a default Bounds sits at the origin, and
// Encapsulate would stretch it to include that point.
var combined = new Bounds(); bool first = true;
foreach (var r in holder.GetComponentsInChildren<Renderer>()) { var b = r.bounds; if (first) { combined = b; first = false; } else combined.Encapsulate(b); }
var localCenter = item.transform.InverseTransformPoint(combined.center); var size = combined.size;
// The holder is raised so that the model's centre lands at half its height, which puts its bottom
// at the item's origin: a height of .2 with a centre at -.03 lifts it by .13.
holder.transform.localPosition += new Vector3(0, size.y * .5f - localCenter.y, 0);
var collider = item.AddComponent<BoxCollider>(); collider.center = new(localCenter.x, size.y * .5f, localCenter.z);
// Each side is at least .08, so very thin models still get a collider of some size.
collider.size = Vector3.Max(size, new(.08f,.08f,.08f));
var body = item.GetComponent<Rigidbody>() ?? item.AddComponent<Rigidbody>(); body.mass = index == 4 ? 4 : index == 3 ? 1 : 5; body.useGravity = true; body.isKinematic = false;
body.collisionDetectionMode = CollisionDetectionMode.Continuous;
// New GameObjects start on the default layer, so every generated child is moved to the item's
// layer.
foreach (var t in holder.GetComponentsInChildren<Transform>()) t.gameObject.layer = item.layer;
Plugin.ProtectLOD(holder);
return holder;
}
/// <summary>
/// Builds a chamfered octagonal prism with flat side walls from y=-.5 to .28, a band that tapers
/// inward to y=.5, and fans that close the top and bottom. Every triangle has its own three
/// vertices, so RecalculateNormals gives flat facets, and UVs project x and z into the 0 to 1
/// range.
/// </summary>
static Mesh FoldMesh()
{
var outline = new[] { new Vector2(-.40f,-.50f), new Vector2(.40f,-.50f), new Vector2(.50f,-.40f), new Vector2(.50f,.40f), new Vector2(.40f,.50f), new Vector2(-.40f,.50f), new Vector2(-.50f,.40f), new Vector2(-.50f,-.40f) };
var vertices = new List<Vector3>(); var uv = new List<Vector2>(); var triangles = new List<int>();
Action<Vector3,Vector3,Vector3> Add = (a,b,c) => { int i = vertices.Count; vertices.AddRange(new[]{a,b,c}); uv.AddRange(new[]{new Vector2(a.x+.5f,a.z+.5f), new Vector2(b.x+.5f,b.z+.5f), new Vector2(c.x+.5f,c.z+.5f)}); triangles.AddRange(new[]{i,i+1,i+2}); };
for (int i = 0; i < 8; i++)
{
var a = outline[i]; var b = outline[(i+1)%8];
var top0 = new Vector3(a.x, -.50f, a.y); var top1 = new Vector3(b.x, -.50f, b.y);
var neck0 = new Vector3(a.x, .28f, a.y); var neck1 = new Vector3(b.x, .28f, b.y);
var shoulder0 = new Vector3(a.x*.91f, .50f, a.y*.94f); var shoulder1 = new Vector3(b.x*.91f, .50f, b.y*.94f);
Add(top0, neck0, neck1); Add(top0, neck1, top1); Add(neck0, shoulder0, shoulder1); Add(neck0, shoulder1, neck1); Add(new Vector3(0,.5f,0), shoulder1, shoulder0); Add(new Vector3(0,-.5f,0), top0, top1);
}
var mesh = new Mesh { name = "Folded cloth with softened corners" }; mesh.SetVertices(vertices); mesh.SetUVs(0,uv); mesh.SetTriangles(triangles,0); mesh.RecalculateNormals(); mesh.RecalculateBounds();
return mesh;
}
static GameObject Box(Transform parent, string name, Vector3 pos, Vector3 size, Material material)
{
var go = GameObject.CreatePrimitive(PrimitiveType.Cube); go.name = name; go.transform.SetParent(parent, false);
go.transform.localPosition = pos; go.transform.localScale = size;
UnityEngine.Object.DestroyImmediate(go.GetComponent<Collider>()); go.GetComponent<MeshRenderer>().sharedMaterial = material; return go;
}
/// <summary>
/// Returns null if no Icon file exists for this Id. Otherwise the texture is clamped so its edges
/// do not wrap, and the whole image becomes a sprite with a centred pivot at 100 pixels per unit.
/// </summary>
public static Sprite Icon(int index)
{
string file = Path.Combine(Plugin.Folder, $"Icon_{Plugin.Ids[index]}.png");
if (!File.Exists(file)) return null; var texture = Plugin.Texture(Path.GetFileName(file)); texture.wrapMode = TextureWrapMode.Clamp;
return Sprite.Create(texture, new(0,0,texture.width,texture.height), new(.5f,.5f), 100f);
}
}
