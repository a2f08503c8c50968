/*
 * Plain data classes that Newtonsoft.Json fills from the armor asset file. Plugin checks the
 * schema and part count, builds materials from MaterialData and builds skinned meshes from each
 * Part's flat arrays, with bindPoses turned into matrices by Plugin.Mat.
 */
namespace GeorgianArmorSet
{
    public class AssetData
    {
        public int schema;
        public string[] boneNames;
        public string[] linearTextures;
        /// <summary>
        /// A flattened 4x4 matrix like bindPoses, row-major with 16 floats, read by Plugin.Mat.
        /// </summary>
        public float[] rendererToPlayer;
        public float[][] bindPoses;
        public MaterialData[] materials;
        public Part[] parts;
    }
    public class MaterialData { public string name; public string texture; public string blackTexture; public float[] color; }
    public class Part
    {
        public string name; public string sex; public string kind;
        /// <summary>
        /// Flat per-vertex arrays read by Plugin.MeshFor: positions and normals hold 3 floats per
        /// vertex, uv holds 2, and boneWeights holds 4 that pair with 4 boneIndices.
        /// </summary>
        public string[] materials;public float[] positions;public float[] normals;public float[] uv;public float[] boneWeights;
        public float[] follow;
        public int[] boneIndices;public int[] triangles;public int[] materialIndices;public int[] sourceIndices;
        public int[] fixedVertices;
        /// <summary>
        /// The JSON key "fixed" is mapped onto this field.
        /// </summary>
        [Newtonsoft.Json.JsonProperty("fixed")]public int[] pins;
    }
}
