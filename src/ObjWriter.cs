/*
 * Exports SolidWorks component geometry as Wavefront OBJ text and gathers the colors it uses into
 * one shared MTL file. All state is static and shared across calls. reset clears the material set
 * and MTL name, and beginCreatingMaterials opens the MTL file and starts its text buffer. Convert
 * is then called once per component and writes one OBJ file each, calling setmaterial for every
 * face. finishMaterials writes the buffered MTL text and closes the file. setmaterial appends to
 * the MTL buffer, so beginCreatingMaterials must run before any Convert.
 */
namespace JSONExporter
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;
    using SolidWorks.Interop.sldworks;
    using SolidWorks.Interop.swconst;
    using System.IO;
    using System.Globalization;

    class ObjWriter
    {
        /// <summary>
        /// Set of material names already written to the MTL buffer, with each name as both key and
        /// value, so each color is declared once per scene until reset replaces it.
        /// </summary>
        static Dictionary<string ,string> rgbMaterials = new Dictionary<string,string>();
        /// <summary>
        /// Name written after mtllib in each OBJ; while it is still empty, OBJ files get no mtllib
        /// line.
        /// </summary>
        static string scenemtlfilename = "" ;
       
        /// <summary>
        /// Clears only the material set and the MTL name, leaving the buffer and streams as they
        /// are; colors seen before are declared again in the next MTL file.
        /// </summary>
        public static void reset()
        {
            scenemtlfilename = "";
            ObjWriter.rgbMaterials = new Dictionary<string, string>();
        }
        static StringBuilder mtlTextBuilder;
        static System.IO.FileStream mtlstream;
        static System.IO.StreamWriter mtlwriter;

        /// <summary>
        /// Records the MTL name for later mtllib lines and creates or truncates the file at outpath
        /// combined with outfilename. The file stays open until finishMaterials.
        /// </summary>
        public static void beginCreatingMaterials(string outpath, string outfilename)
        {
            scenemtlfilename = outfilename;
            string mtlout_file_path = Path.Combine(outpath, outfilename);

            mtlTextBuilder = new StringBuilder();
            mtlTextBuilder.Append("# MTL File \n\n");
            
            mtlstream = new FileStream(mtlout_file_path, FileMode.Create, FileAccess.ReadWrite);
            mtlwriter = new StreamWriter(mtlstream);
        }
        /// <summary>
        /// Writes the whole MTL buffer at once; the finally block closes the stream even when the
        /// write throws.
        /// </summary>
        public static void finishMaterials()
        {
            try
            {
                mtlwriter.Write(mtlTextBuilder.ToString());
                mtlwriter.Flush();
            }
            finally
            {
                mtlstream.Close();
            }
        }

        /// <summary>
        /// Builds the entire OBJ text in memory and writes it to filename at the end.
        /// </summary>
        public static void Convert(Component2 swComp, string filename)
        {
            StringBuilder textbuilder = new StringBuilder();

            Body2 swBody;
            object[] bodies = null;
            object[] solidBodies; object[] sheetBodies;
            object bodiesInfo;
            int i;

            FileStream objstream;
            StreamWriter objwriter;
            var text = "";

            solidBodies = (object[])swComp.GetBodies3((int)swBodyType_e.swSolidBody, out bodiesInfo);
            sheetBodies = (object[])swComp.GetBodies3((int)swBodyType_e.swSheetBody, out bodiesInfo);

            if (solidBodies != null && sheetBodies == null) bodies = solidBodies;
            if (solidBodies == null && sheetBodies != null) bodies = sheetBodies;
            if (solidBodies != null && sheetBodies != null)
            {
                // Sheet bodies come before solids in the combined list. Both lists may be null,
                // which leaves bodies null so the file gets no geometry.
                bodies = sheetBodies.Concat(solidBodies).ToArray();
            }

            // The file is created before bodies are checked, so a component with no bodies still
            // yields an empty OBJ file.
            objstream = new FileStream(filename, FileMode.Create, FileAccess.ReadWrite);
            objwriter = new StreamWriter(objstream);

            if (bodies != null)
            {
                int bodyCount = bodies.Length;
                int solidCount = 0; //number of solids in parent
                int sheetCount = 0; //number of sheets in parent
                int exportedCount = 0; //number of exported bodies in parent

                // The header comment is added only when there is at least one body.
                if (bodyCount > 0)
                    text += "# Wavefront .OBJ file for tesselated shape: " + swComp.Name2 + "\n\n";

                if (scenemtlfilename != "")
                    text += "mtllib  " + scenemtlfilename + "\n\n";

                // Running counts of v and vn lines written by earlier bodies. OBJ indices are
                // global and 1-based, so each body's local indices are shifted by these plus one.
                int verticesOffset = 0;
                int normalsOffset = 0;

                for (i = 0; i <= bodies.Length - 1; i++)
                {
                    swBody = (Body2)bodies[i];
                    // Assigning to int means this is the SolidWorks body-type method reached
                    // through the IBody2 cast, not object.GetType.
                    int bodyType = ((IBody2)swBody).GetType();

                    if (bodyType == (int)swBodyType_e.swSolidBody) solidCount++;
                    if (bodyType == (int)swBodyType_e.swSheetBody) sheetCount++;
                    
                    // Only solid and sheet bodies are exported; any other type leaves the offsets
                    // unchanged.
                    if (bodyType == (int)swBodyType_e.swSolidBody || bodyType == (int)swBodyType_e.swSheetBody)
                    {
                        
                        // Bodies whose names start with "COLL." and hidden bodies are skipped.
                        // Skipped bodies are not counted, so object names stay consecutive.
                        if (!swBody.Name.StartsWith("COLL.") &&  swBody.Visible )
                        {
                            exportedCount++;
                            // A fixed culture keeps number formatting independent of the machine's
                            // regional settings.
                            CultureInfo numberCulture = new CultureInfo("en-BZ");

                            // Object names count exported bodies only, so the first exported body
                            // is body_1.
                            textbuilder.Append("o body_" + exportedCount + "\n");

                            Face2 swFace = null;

                            Tessellation vTess;
                            // The face-facet map, vertex normals and vertex parameters are
                            // requested because the f, vn and vt output below reads them.
                            vTess = swBody.GetTessellation(null);
                            vTess.NeedFaceFacetMap = true;
                            vTess.NeedVertexParams = true;
                            vTess.NeedVertexNormal = true;
                            vTess.ImprovedQuality = true;
                            vTess.MatchType = 0;

                            vTess.Tessellate();

                            int[] facets;
                            int facetIndx;
                            int[] fins; int[] finVertices; double[] p; double[] norm; double[] uv;

                            int vertexcount = vTess.GetVertexCount();

                            for (int j = 0; j < vertexcount; j++)
                            {
                                p = vTess.GetVertexPoint(j);
                                // Positions are multiplied by ScalingParameters.L and printed with
                                // six decimals.
                                String pline = "v " + (p[0] * ScalingParameters.L).ToString("f6",numberCulture) + " " + (p[1] * ScalingParameters.L).ToString("f6",numberCulture) + " " + (p[2] * ScalingParameters.L).ToString("f6",numberCulture) + "\n";
                                textbuilder.Append(pline);
                            }

                            for (int j = 0; j < vertexcount; j++)
                            {
                                norm = vTess.GetVertexNormal(j);
                                String pline = "vn " + norm[0].ToString("f3",numberCulture) + " " + norm[1].ToString("f3",numberCulture) + " " + norm[2].ToString("f3",numberCulture) + "\n";
                                textbuilder.Append(pline);
                            }

                            // Sheet bodies get a second, negated normal set right after the first,
                            // for the back side written later, which doubles their vn count.
                            if (bodyType == (int)swBodyType_e.swSheetBody)
                            {
                                for (int j = 0; j < vertexcount; j++)
                                {
                                    norm = vTess.GetVertexNormal(j);
                                    String pline = "vn " + (-norm[0]).ToString("f3",numberCulture) + " " + (-norm[1]).ToString("f3",numberCulture) + " " + (-norm[2]).ToString("f3",numberCulture) + "\n";
                                    textbuilder.Append(pline);
                                }
                            }


                            // One vt per vertex, with 0 as the third value. Because v and vt
                            // counts match, a vertex and its vt share one index.
                            for (int j = 0; j < vertexcount; j++)
                            {
                                uv = vTess.GetVertexParams(j);
                                String pline = "vt " + uv[0].ToString("f4",numberCulture) + " " + uv[1].ToString("f4",numberCulture) + " 0\n";
                                textbuilder.Append(pline);
                            }

                            int counter = 0;
                            swFace = (Face2)swBody.GetFirstFace();
                            while (swFace != null)
                            {
                                // Group names use a per-body face counter, so names such as FACE_0
                                // repeat across bodies.
                                textbuilder.Append("g FACE_" + counter.ToString() + "\n");
                                // Adds a usemtl line before this face's facets and may add a
                                // newmtl entry to the MTL buffer.
                                setmaterial(ref swBody,ref swFace, ref  swComp , ref textbuilder);

                                facets = (int[])(vTess.GetFaceFacets(swFace));
                                int ub = 0;
                                // A face with no facets yields a group with a material but no f
                                // lines.
                                if (facets != null)
                                    ub = facets.Length;

                                for (facetIndx = 0; facetIndx <= ub - 1; facetIndx++)
                                {
                                    String pline = "f";
                                    fins = (int[])(vTess.GetFacetFins(facets[facetIndx]));

                                    for (int j = 0; j <= 2; j++)
                                    {
                                        finVertices = (int[])(vTess.GetFinVertices(fins[j]));
                                        // Each facet has three fins, and each fin's first vertex
                                        // is used as a corner, written as v/vt/vn. Example: after
                                        // a 100-vertex solid, local vertex 4 of the next body
                                        // gives 105/105/105.
                                        pline += " " + (finVertices[0] + verticesOffset + 1) + "/" + (finVertices[0] + verticesOffset + 1) + "/" + (finVertices[0] + normalsOffset + 1);
                                    }

                                    pline += "\n";
                                    textbuilder.Append(pline);
                                }

                                swFace = (Face2)swFace.GetNextFace();
                                counter += 1;
                            }

                            // The face walk restarts for the back side, and the reset counter
                            // makes the back groups reuse the front group names.
                            counter = 0;
                            swFace = (Face2)swBody.GetFirstFace();
                            if (bodyType == (int)swBodyType_e.swSheetBody)
                            {
                                while (swFace != null)
                                {
                                    textbuilder.Append("g FACE_" + counter.ToString() + "\n");
                                    setmaterial(ref swBody, ref swFace, ref swComp, ref textbuilder);
                                   
                                    facets = (int[])(vTess.GetFaceFacets(swFace));
                                    int ub = 0;
                                    if (facets != null)
                                        ub = facets.Length;

                                    for (facetIndx = 0; facetIndx <= ub - 1; facetIndx++)
                                    {
                                        String pline = "f";
                                        fins = (int[])(vTess.GetFacetFins(facets[facetIndx]));

                                        // Reading the fins in reverse gives the back faces the
                                        // opposite winding.
                                        for (int j = 2; j >= 0; j--)
                                        {
                                            finVertices = (int[])(vTess.GetFinVertices(fins[j]));
                                            // The normal index skips this body's front normals to
                                            // reach the negated set. Example: for a first sheet
                                            // body with 100 vertices, local vertex 4 gives 5/5/5
                                            // on the front and 5/5/105 on the back.
                                            pline += " " + (finVertices[0] + verticesOffset + 1) + "/" + (finVertices[0] + verticesOffset + 1) + "/" + (finVertices[0] + vTess.GetVertexCount() + normalsOffset + 1);
                                        }

                                        pline += "\n";
                                        textbuilder.Append(pline);
                                    }

                                    swFace = (Face2)swFace.GetNextFace();
                                    counter += 1;
                                } // while face
                            } // if sheet


                            // Advances the offsets for the next body: by the vertex count for v
                            // and vt, and by twice that for vn on sheets. A 100-vertex sheet
                            // leaves offsets of 100 and 200.
                            verticesOffset += vTess.GetVertexCount();
                            normalsOffset += vTess.GetVertexCount();
                            if (bodyType == (int)swBodyType_e.swSheetBody)
                            {
                                normalsOffset += vTess.GetVertexCount();
                            }
                        }
                    }
                }
            }

            // The header lines go before the body text; with no bodies, both are empty.
            text += textbuilder.ToString();

            // The finally block closes the stream even if writing fails.
            try
            {
                objwriter.Write(text);
                objwriter.Flush();
            }
            finally
            {
                objstream.Close();
            }
        }

        /// <summary>
        /// Picks a face color, emits a usemtl line into the OBJ text, and declares the color in the
        /// MTL buffer the first time it is seen.
        /// </summary>
        private static void setmaterial(ref Body2 swBody, ref Face2 swFace, ref Component2 swComp, ref StringBuilder textbuilder)
        {
            // Get material properties
            int red = 0;
            int green = 0;
            int blue = 0;
            

           
            // The component's model document is the last place the color is looked up.
            ModelDoc2 swDoc = (ModelDoc2)swComp.GetModelDoc2();

            Feature swFeat = swFace.GetFeature();

            double[] props;

            // The first source with non-null values wins, in the order face, the face's feature,
            // body, component, document. With none, the color stays 0,0,0.
            if (swFace != null && swFace.MaterialPropertyValues != null)
            {

                props = swFace.MaterialPropertyValues;

                if (props != null)
                {
                    // The first three values are used as red, green and blue fractions. Scaling by
                    // 255 and casting to int truncates, so 0.5 gives 127.
                    red = (int)(255 * props[0]);
                    green = (int)(255 * props[1]);
                    blue = (int)(255 * props[2]);
                }
                
            }
            else if (swFeat != null && swFeat.GetMaterialPropertyValues() != null)
            {
                props = swFeat.GetMaterialPropertyValues();
                if (props != null)
                {
                    red = (int)(255 * props[0]);
                    green = (int)(255 * props[1]);
                    blue = (int)(255 * props[2]);
                }
            }
            else if (swBody != null && swBody.MaterialPropertyValues != null)
            {
                props = swBody.MaterialPropertyValues;

                if (props != null)
                {
                    red = (int)(255 * props[0]);
                    green = (int)(255 * props[1]);
                    blue = (int)(255 * props[2]);
                }
            }
            else if (swComp != null && swComp.MaterialPropertyValues != null)
            {
                props = swComp.MaterialPropertyValues;

                if (props != null)
                {
                    red = (int)(255 * props[0]);
                    green = (int)(255 * props[1]);
                    blue = (int)(255 * props[2]);
                }
            }
            else if (swDoc != null && swDoc.MaterialPropertyValues != null)
            {
                props = swDoc.MaterialPropertyValues;

                if (props != null)
                {
                    red = (int)(255 * props[0]);

                    green = (int)(255 * props[1]);

                    blue = (int)(255 * props[2]);
                }
            }

            // The name holds the truncated integer color, so faces whose colors truncate alike
            // share one material.
            string materialname = String.Format("RGB:{0},{1},{2}", red, green, blue);

            if (ObjWriter.rgbMaterials.ContainsKey(materialname))
            {
                textbuilder.Append(String.Format("usemtl {0}\n", materialname));
            }
            else
            {
                // A new color is declared once, with its diffuse Kd written as fractions in
                // invariant culture; for example, 127 gives 127/255 ≈ 0.498.
                mtlTextBuilder.Append("newmtl " + materialname + "\n");
                ObjWriter.rgbMaterials[materialname] = materialname;
                mtlTextBuilder.Append(String.Format(CultureInfo.InvariantCulture, "Kd {0} {1} {2}\n", red / 255.0, green / 255.0, blue / 255.0));
                // Both branches emit the same usemtl line; only the first sight of a color adds to
                // the MTL.
                textbuilder.Append(String.Format("usemtl {0}\n", materialname));
            }
        }
    }
}
