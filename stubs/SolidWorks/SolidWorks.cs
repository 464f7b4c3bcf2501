// A stand-in for SolidWorks' interop assemblies, not SolidWorks: only the members that the add-in
// calls, over plain data built by whoever plays SolidWorks (the example and the tests).
namespace SolidWorks.Interop.swconst
{
    public enum swBodyType_e { swSolidBody, swSheetBody }

    public enum swDocumentTypes_e { swDocASSEMBLY = 2 }
}

namespace SolidWorks.Interop.swpublished
{
    public interface ISwAddin
    {
        bool ConnectToSW(object ThisSW, int Cookie);
        bool DisconnectFromSW();
    }
}

namespace SolidWorks.Interop.sldworks
{
    using System.Collections.Generic;
    using System.Linq;
    using SolidWorks.Interop.swconst;

    public class SldWorks
    {
        public object ActiveDoc;
        object callbacks;
        readonly Dictionary<string, string> menuCallbacks = new Dictionary<string, string>();

        public bool SetAddinCallbackInfo(int ModuleHandle, object handle, int Cookie)
        {
            callbacks = handle;
            return true;
        }

        public int AddMenuItem4(int DocumentType, int Cookie, string MenuItem, int Position, string MenuCallback, string MenuEnableMethod, string HintString, string BitmapFilePath)
        {
            menuCallbacks[MenuItem] = MenuCallback;
            return Position;
        }

        /// <summary>
        /// The host's side: a click calls the menu item's callback by name on the add-in's object.
        /// </summary>
        public void ClickMenuItem(string MenuItem)
        {
            callbacks.GetType().GetMethod(menuCallbacks[MenuItem]).Invoke(callbacks, null);
        }
    }

    public class ModelDoc2
    {
        public double[] MaterialPropertyValues;
        readonly string pathName;

        public ModelDoc2(string pathName) { this.pathName = pathName; }

        public string GetPathName() => pathName;
    }

    public class AssemblyDoc : ModelDoc2
    {
        readonly Component2[] components;

        public AssemblyDoc(string pathName, params Component2[] components) : base(pathName) { this.components = components; }

        /// <summary>
        /// ToplevelOnly is ignored here. The stub's components have no children, so true and false
        /// give the same list; in SolidWorks the two differ once there are subassemblies.
        /// </summary>
        public object GetComponents(bool ToplevelOnly) => components.ToArray<object>();
    }

    public class Component2
    {
        public string Name2;
        public double[] MaterialPropertyValues;
        readonly ModelDoc2 doc;
        readonly Body2[] bodies;

        public Component2(string name, ModelDoc2 doc, params Body2[] bodies) { Name2 = name; this.doc = doc; this.bodies = bodies; }

        public object GetBodies3(int BodyType, out object BodiesInfo)
        {
            BodiesInfo = null;
            object[] found = bodies.Where(b => (int)b.Type == BodyType).ToArray<object>();
            return found.Length == 0 ? null : found;
        }

        public object GetModelDoc2() => doc;
    }

    public interface IBody2
    {
        int GetType();
    }

    public class Body2 : IBody2
    {
        public string Name = "Body";
        public bool Visible = true;
        public double[] MaterialPropertyValues;
        public readonly swBodyType_e Type;
        /// <summary>Each vertex is x, y, z, nx, ny, nz, u, v.</summary>
        public readonly double[][] Vertices;
        public readonly Face2[] Faces;

        public Body2(swBodyType_e type, double[][] vertices, params Face2[] faces)
        {
            Type = type;
            Vertices = vertices;
            Faces = faces;
            foreach (Face2 face in faces) face.Body = this;
        }

        int IBody2.GetType() => (int)Type;

        public object GetFirstFace() => Faces.FirstOrDefault();

        /// <summary>
        /// FaceList is ignored and every face of the body is covered, whereas SolidWorks
        /// tessellates only the faces in the list.
        /// </summary>
        public Tessellation GetTessellation(object FaceList) => new Tessellation(this);
    }

    public class Face2
    {
        public double[] MaterialPropertyValues;
        public Feature Feature;
        internal Body2 Body;
        /// <summary>Three vertex indices a triangle.</summary>
        public readonly int[] Triangles;

        public Face2(params int[] triangles) { Triangles = triangles; }

        public Feature GetFeature() => Feature;

        public object GetNextFace() => Body.Faces.SkipWhile(f => f != this).ElementAtOrDefault(1);
    }

    public class Feature
    {
        public double[] MaterialPropertyValues;

        public double[] GetMaterialPropertyValues() => MaterialPropertyValues;
    }

    /// <summary>
    /// Facet n is the body's n-th triangle in face order; its fin k runs from corner k to the next.
    /// </summary>
    public class Tessellation
    {
        /// <summary>
        /// These flags are never read: this stub always serves face facets, vertex parameters and
        /// normals, which SolidWorks returns only when the matching flag is set before Tessellate.
        /// </summary>
        public bool NeedFaceFacetMap, NeedVertexParams, NeedVertexNormal, ImprovedQuality;
        public int MatchType;
        readonly Body2 body;
        int[] corners;

        public Tessellation(Body2 body) { this.body = body; }

        public bool Tessellate()
        {
            corners = body.Faces.SelectMany(f => f.Triangles).ToArray();
            return true;
        }

        public int GetVertexCount() => body.Vertices.Length;

        public double[] GetVertexPoint(int index) => body.Vertices[index].Take(3).ToArray();

        public double[] GetVertexNormal(int index) => body.Vertices[index].Skip(3).Take(3).ToArray();

        public double[] GetVertexParams(int index) => body.Vertices[index].Skip(6).ToArray();

        public object GetFaceFacets(object face)
        {
            Face2 swFace = (Face2)face;
            int first = body.Faces.TakeWhile(f => f != swFace).Sum(f => f.Triangles.Length) / 3;
            return swFace.Triangles.Length == 0 ? null : Enumerable.Range(first, swFace.Triangles.Length / 3).ToArray();
        }

        public object GetFacetFins(int facet) => new[] { 3 * facet, 3 * facet + 1, 3 * facet + 2 };

        public object GetFinVertices(int fin) => new[] { corners[fin], corners[fin - fin % 3 + (fin + 1) % 3] };
    }
}
