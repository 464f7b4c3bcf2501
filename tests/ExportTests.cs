/*
 * Runs the add-in end to end against the stub host. Each test builds components from plain vertex
 * and face data, makes Assy.SLDASM the active document in a fresh temp folder, clicks the menu
 * item and compares the OBJ and MTL text that comes out. Lines cuts a file down to the lines that
 * start with given prefixes, so each assertion pins only the part under test.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using JSONExporter;
using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;
using Xunit;

// One class, so that tests of the shared static state never run side by side.
public class ExportTests : IDisposable
{
    /// <summary>
    /// Each test instance gets its own random folder, so files from one test never meet another's;
    /// Dispose deletes it recursively.
    /// </summary>
    readonly string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
    readonly SldWorks sw = new SldWorks();

    public void Dispose() => Directory.Delete(folder, true);

    // Vertex i sits at (i, 2i, 3i) with normal (0.5, 1, i + 1) and uv (i / 10, 1).
    static double[][] Vertices(int count) =>
        Enumerable.Range(0, count).Select(i => new double[] { i, 2 * i, 3 * i, 0.5, 1, i + 1, i / 10.0, 1 }).ToArray();

    static Body2 Body(swBodyType_e type, int vertexCount, params Face2[] faces) => new Body2(type, Vertices(vertexCount), faces);

    // Does SolidWorks' part: makes the assembly active, connects the add-in and clicks its menu item.
    void Export(params Component2[] components)
    {
        Directory.CreateDirectory(folder);
        // The assembly's name names the shared material file Assy.mtl, which every OBJ file points
        // to through mtllib.
        sw.ActiveDoc = new AssemblyDoc(Path.Combine(folder, "Assy.SLDASM"), components);
        // A new add-in re-registers the same menu name on the shared host, so a click reaches the
        // add-in connected last.
        new SwAddin().ConnectToSW(sw, 1);
        sw.ClickMenuItem("Export OBJ@JSONExporter");
    }

    string Read(string file) => File.ReadAllText(Path.Combine(folder, file));

    /// <summary>
    /// File order is kept, and the prefix "v" also matches the vn and vt lines.
    /// </summary>
    string[] Lines(string file, params string[] starts) =>
        File.ReadAllLines(Path.Combine(folder, file)).Where(l => starts.Any(l.StartsWith)).ToArray();

    [Fact]
    public void ExportsOneObjPerComponent()
    {
        Export(new Component2("Solid-1", null, Body(swBodyType_e.swSolidBody, 3, new Face2(0, 1, 2))),
               new Component2("Sheet-1", null, Body(swBodyType_e.swSheetBody, 3, new Face2(0, 1, 2))));

        // In each f entry a/b/c is the 1-based vertex, uv and normal index, so Face2(0, 1, 2)
        // becomes 1/1/1 2/2/2 3/3/3. A face with no colour anywhere gets RGB:0,0,0.
        Assert.Equal(@"# Wavefront .OBJ file for tesselated shape: Solid-1

mtllib  Assy.mtl

o body_1
v 0.000000 0.000000 0.000000
v 1.000000 2.000000 3.000000
v 2.000000 4.000000 6.000000
vn 0.500 1.000 1.000
vn 0.500 1.000 2.000
vn 0.500 1.000 3.000
vt 0.0000 1.0000 0
vt 0.1000 1.0000 0
vt 0.2000 1.0000 0
g FACE_0
usemtl RGB:0,0,0
f 1/1/1 2/2/2 3/3/3
", Read("Solid-1.obj"));
        // A sheet gets a second, negated normal block (vn 4 to 6) and each face again with its
        // corners reversed on it, so 3/3/6 is vertex 3 with the negation of normal 3.
        Assert.Equal(@"# Wavefront .OBJ file for tesselated shape: Sheet-1

mtllib  Assy.mtl

o body_1
v 0.000000 0.000000 0.000000
v 1.000000 2.000000 3.000000
v 2.000000 4.000000 6.000000
vn 0.500 1.000 1.000
vn 0.500 1.000 2.000
vn 0.500 1.000 3.000
vn -0.500 -1.000 -1.000
vn -0.500 -1.000 -2.000
vn -0.500 -1.000 -3.000
vt 0.0000 1.0000 0
vt 0.1000 1.0000 0
vt 0.2000 1.0000 0
g FACE_0
usemtl RGB:0,0,0
f 1/1/1 2/2/2 3/3/3
g FACE_0
usemtl RGB:0,0,0
f 3/3/6 2/2/5 1/1/4
", Read("Sheet-1.obj"));
    }

    [Fact]
    public void MaterialsComeFromFaceFeatureBodyComponentDocumentOnce()
    {
        double[] red = { 1, 0, 0 }, green = { 0, 1, 0 }, blue = { 0, 0, 1 }, yellow = { 1, 1, 0 };
        var doc = new ModelDoc2("Part.SLDPRT") { MaterialPropertyValues = new[] { 0.5, 0.5, 0.5 } };
        var feature = new Feature { MaterialPropertyValues = green };
        // A culture with a decimal comma must not reach the MTL numbers.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            Export(new Component2("A", doc, new Body2(swBodyType_e.swSolidBody, Vertices(3),
                       new Face2(0, 1, 2) { MaterialPropertyValues = red, Feature = feature },
                       new Face2(0, 1, 2) { Feature = feature },
                       new Face2(0, 1, 2) { Feature = new Feature() }) { MaterialPropertyValues = blue }) { MaterialPropertyValues = yellow },
                   new Component2("B", doc, Body(swBodyType_e.swSolidBody, 3, new Face2(0, 1, 2))) { MaterialPropertyValues = yellow },
                   new Component2("C", doc, Body(swBodyType_e.swSolidBody, 3, new Face2(0, 1, 2))),
                   new Component2("D", null, Body(swBodyType_e.swSolidBody, 3, new Face2(0, 1, 2), new Face2(0, 1, 2) { MaterialPropertyValues = red })));
        }
        finally { CultureInfo.CurrentCulture = culture; }

        // A's faces take red from the face itself, green from the feature, and blue from the body
        // when the feature has no values. B takes the component's yellow ahead of the document's
        // grey, C falls back to the grey, and D, with no document, gets black.
        Assert.Equal(new[] { "usemtl RGB:255,0,0", "usemtl RGB:0,255,0", "usemtl RGB:0,0,255" }, Lines("A.obj", "usemtl"));
        Assert.Equal(new[] { "usemtl RGB:255,255,0" }, Lines("B.obj", "usemtl"));
        Assert.Equal(new[] { "usemtl RGB:127,127,127" }, Lines("C.obj", "usemtl"));
        Assert.Equal(new[] { "usemtl RGB:0,0,0", "usemtl RGB:255,0,0" }, Lines("D.obj", "usemtl"));
        // Each colour is listed once, in first-use order across all the files. The byte is
        // truncated, so 0.5 × 255 = 127.5 gives 127, and Kd is 127/255 written with points even
        // under de-DE.
        Assert.Equal(@"# MTL File 

newmtl RGB:255,0,0
Kd 1 0 0
newmtl RGB:0,255,0
Kd 0 1 0
newmtl RGB:0,0,255
Kd 0 0 1
newmtl RGB:255,255,0
Kd 1 1 0
newmtl RGB:127,127,127
Kd 0.498039215686275 0.498039215686275 0.498039215686275
newmtl RGB:0,0,0
Kd 0 0 0
", Read("Assy.mtl"));
    }

    [Fact]
    public void SecondClickWritesFullMtlAgain()
    {
        Export(new Component2("A", null, Body(swBodyType_e.swSolidBody, 3, new Face2(0, 1, 2))));
        string first = Read("Assy.mtl");
        // A second click on the add-in already connected must write the same MTL again, with its
        // one material neither lost nor doubled.
        sw.ClickMenuItem("Export OBJ@JSONExporter");

        Assert.Contains("newmtl RGB:0,0,0", first);
        Assert.Equal(first, Read("Assy.mtl"));
    }

    [Fact]
    public void LengthScaleMultipliesPositionsOnly()
    {
        // L is static, so finally restores 1 before another test can see 2.
        ScalingParameters.L = 2;
        try { Export(new Component2("A", null, Body(swBodyType_e.swSolidBody, 2, new Face2()))); }
        finally { ScalingParameters.L = 1; }

        // Only positions are doubled: vertex 1 at (1, 2, 3) becomes (2, 4, 6), while vn and vt
        // keep their values.
        Assert.Equal(new[] { "v 0.000000 0.000000 0.000000", "v 2.000000 4.000000 6.000000", "vn 0.500 1.000 1.000",
            "vn 0.500 1.000 2.000", "vt 0.0000 1.0000 0", "vt 0.1000 1.0000 0" }, Lines("A.obj", "v"));
    }

    [Fact]
    public void SkippedBodiesAndEmptyComponentsWriteNoGeometry()
    {
        // The body named COLL.Box and the invisible one are skipped, so the remaining two become
        // body_1 and body_2. The second one's indices continue after the first's three vertices,
        // so Face2(2, 1, 0) gives 6/5/4.
        Export(new Component2("A", null,
                   new Body2(swBodyType_e.swSolidBody, Vertices(3), new Face2(0, 1, 2)) { Name = "COLL.Box" },
                   Body(swBodyType_e.swSolidBody, 3, new Face2(0, 1, 2)),
                   new Body2(swBodyType_e.swSolidBody, Vertices(3), new Face2(0, 1, 2)) { Visible = false },
                   Body(swBodyType_e.swSolidBody, 3, new Face2(2, 1, 0))),
               new Component2("Empty", null));

        Assert.Equal(new[] { "o body_1", "f 1/1/1 2/2/2 3/3/3", "o body_2", "f 6/6/6 5/5/5 4/4/4" }, Lines("A.obj", "o ", "f "));
        // A component without bodies still gets its file, empty, with not even a header.
        Assert.Equal("", Read("Empty.obj"));
    }

    [Fact]
    public void SheetBackFacesReverseWindingOnNegatedNormals()
    {
        Export(new Component2("A", null,
            Body(swBodyType_e.swSolidBody, 3, new Face2(0, 1, 2)),
            Body(swBodyType_e.swSheetBody, 4, new Face2(0, 1, 2) { MaterialPropertyValues = new[] { 1.0, 0, 0 } }, new Face2(0, 2, 3))));

        // Sheets come first; the solid's normals follow both of the sheet's normal blocks.
        Assert.Equal(new[] { "o body_1",
            "g FACE_0", "usemtl RGB:255,0,0", "f 1/1/1 2/2/2 3/3/3", "g FACE_1", "usemtl RGB:0,0,0", "f 1/1/1 3/3/3 4/4/4",
            "g FACE_0", "usemtl RGB:255,0,0", "f 3/3/7 2/2/6 1/1/5", "g FACE_1", "usemtl RGB:0,0,0", "f 4/4/8 3/3/7 1/1/5",
            "o body_2", "g FACE_0", "usemtl RGB:0,0,0", "f 5/5/9 6/6/10 7/7/11" }, Lines("A.obj", "o ", "g ", "usemtl", "f "));
        // Index 4 comes after the sheet's four front normals, so it is the negation of vertex 0's
        // normal (0.5, 1, 1).
        Assert.Equal("vn -0.500 -1.000 -1.000", Lines("A.obj", "vn")[4]);
    }
}
