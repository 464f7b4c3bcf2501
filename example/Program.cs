// Plays SolidWorks' part: opens an assembly, loads the add-in and clicks its menu item, which writes
// Block-1.obj, Panel-1.obj and Bracket.mtl into the folder given as the argument.
using System.Collections.Generic;
using System.IO;
using JSONExporter;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

static class Program
{
    static void Main(string[] args)
    {
        // A unit block: each side has its own four corners, with that side's normal, and is one face
        // of two triangles wound counter-clockwise seen from outside.
        var vertices = new List<double[]>();
        var faces = new List<Face2>();
        for (int axis = 0; axis < 3; axis++)
            for (int side = 0; side < 2; side++)
            {
                int n = vertices.Count;
                for (int k = 0; k < 4; k++)
                {
                    double u = k == 1 || k == 2 ? 1 : 0, v = k / 2;
                    var vertex = new double[] { 0, 0, 0, 0, 0, 0, u, v };
                    vertex[axis] = side;
                    vertex[(axis + 1) % 3] = u;
                    vertex[(axis + 2) % 3] = v;
                    vertex[3 + axis] = 2 * side - 1;
                    vertices.Add(vertex);
                }
                faces.Add(side == 1 ? new Face2(n, n + 1, n + 2, n, n + 2, n + 3) : new Face2(n, n + 2, n + 1, n, n + 3, n + 2));
            }
        faces[1].MaterialPropertyValues = new[] { 1.0, 0, 0 };
        var block = new Body2(swBodyType_e.swSolidBody, vertices.ToArray(), faces.ToArray()) { MaterialPropertyValues = new[] { 0.5, 0.5, 0.5 } };

        // A square panel beside the block, a sheet of two triangular faces, coloured on its component.
        var panel = new Body2(swBodyType_e.swSheetBody, new[]
        {
            new double[] { 2, 0, 0, 0, 0, 1, 0, 0 }, new double[] { 3, 0, 0, 0, 0, 1, 1, 0 },
            new double[] { 3, 1, 0, 0, 0, 1, 1, 1 }, new double[] { 2, 1, 0, 0, 0, 1, 0, 1 },
        }, new Face2(0, 1, 2), new Face2(0, 2, 3));

        var sw = new SldWorks();
        sw.ActiveDoc = new AssemblyDoc(Path.Combine(Path.GetFullPath(args[0]), "Bracket.SLDASM"),
            new Component2("Block-1", new ModelDoc2("Block.SLDPRT"), block),
            new Component2("Panel-1", new ModelDoc2("Panel.SLDPRT"), panel) { MaterialPropertyValues = new[] { 0, 0, 1.0 } });

        var addin = new SwAddin();
        addin.ConnectToSW(sw, 1);
        sw.ClickMenuItem("Export OBJ@JSONExporter");
        addin.DisconnectFromSW();
    }
}
