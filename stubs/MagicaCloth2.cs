// Stand-in for the MagicaCloth2 cloth library: the settings that the plug-in sets, and a build that checks
// the request (a source renderer with a mesh, one vertex attribute per vertex) and reports its result through
// OnBuildComplete. It simulates nothing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace MagicaCloth2
{
    public enum VertexAttribute { Move, Fixed }
    public class ColliderComponent : MonoBehaviour { }
    public class CurveSerializeData { public float value; public void SetValue(float v) => value = v; }
    public class CullingSettings { public enum CameraCullingMode { Off } public CameraCullingMode cameraCullingMode; }
    public class ColliderCollisionConstraint { public enum Mode { None, Point } public Mode mode; public List<ColliderComponent> colliderList = new(); }
    public class TriangleBendingSettings { public float stiffness; }
    public class AngleRestorationSettings { public bool useAngleRestoration; public CurveSerializeData stiffness = new(); }
    public class AngleLimitSettings { public bool useAngleLimit; public CurveSerializeData limitAngle = new(); }
    public class WindSettings { public float influence; }
    public class ReductionSettings { public float simpleDistance, shapeDistance; }
    public class ClothSerializeData
    {
        public ClothProcess.ClothType clothType;
        public CullingSettings cullingSettings = new();
        public List<Renderer> sourceRenderers = new();
        public float gravity;
        public CurveSerializeData damping = new(), radius = new();
        public TriangleBendingSettings triangleBendingConstraint = new();
        public AngleRestorationSettings angleRestorationConstraint = new();
        public AngleLimitSettings angleLimitConstraint = new();
        public WindSettings wind = new();
        public ReductionSettings reductionSetting = new();
        public ColliderCollisionConstraint colliderCollisionConstraint = new();
    }
    public class ClothSerializeData2 { public List<VertexAttribute[]> vertexAttributeList = new(); }
    public class ClothProcess { public enum ClothType { MeshCloth } public BuildResult Result; }
    public class BuildResult { readonly string information; public BuildResult(string information) => this.information = information; public string GetResultInformation() => information; }

    public class MagicaCloth : MonoBehaviour
    {
        public ClothSerializeData SerializeData = new();
        readonly ClothSerializeData2 serializeData2 = new();
        public ClothProcess Process = new();
        bool autoBuild = true;
        public event Action<MagicaCloth, bool> OnBuildComplete;
        public ClothSerializeData2 GetSerializeData2() => serializeData2;
        /// <summary>
        /// Nothing in this stub reads the flag; in MagicaCloth2 it stops the automatic build when
        /// the component starts.
        /// </summary>
        public void DisableAutoBuild() => autoBuild = false;
        /// <summary>Checks the request, reports the result through OnBuildComplete and returns whether it was built.</summary>
        public bool BuildAndRun()
        {
            // OnBuildComplete fires before BuildAndRun returns, whereas MagicaCloth2 builds in the
            // background and raises the event later.
            var mesh = (SerializeData.sourceRenderers.FirstOrDefault() as SkinnedMeshRenderer)?.sharedMesh;
            var attributes = serializeData2.vertexAttributeList.FirstOrDefault();
            string error = mesh == null ? "Error: no source renderer with a mesh" : attributes?.Length != mesh.vertices.Length ? "Error: vertex attributes do not match the mesh" : null;
            Process.Result = new BuildResult(error ?? $"Success: {attributes.Count(a => a == VertexAttribute.Fixed)} fixed, {attributes.Count(a => a == VertexAttribute.Move)} moving");
            OnBuildComplete?.Invoke(this, error == null);
            return error == null;
        }
    }
}
