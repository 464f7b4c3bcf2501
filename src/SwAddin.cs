namespace JSONExporter
{
    using System.IO;
    using SolidWorks.Interop.sldworks;
    using SolidWorks.Interop.swconst;
    using SolidWorks.Interop.swpublished;

    /// <summary>
    /// The add-in that SolidWorks loads. Its menu item on assemblies writes each top-level component
    /// as an OBJ file beside the assembly, sharing one MTL file named after the assembly.
    /// </summary>
    public class SwAddin : ISwAddin
    {
        SldWorks swApp;

        public bool ConnectToSW(object ThisSW, int Cookie)
        {
            swApp = (SldWorks)ThisSW;
            swApp.SetAddinCallbackInfo(0, this, Cookie);
            swApp.AddMenuItem4((int)swDocumentTypes_e.swDocASSEMBLY, Cookie, "Export OBJ@JSONExporter", -1, "ExportObj", "", "Export each component as an OBJ file", "");
            return true;
        }

        public bool DisconnectFromSW()
        {
            return true;
        }

        public void ExportObj()
        {
            AssemblyDoc swAssy = (AssemblyDoc)swApp.ActiveDoc;
            string folder = Path.GetDirectoryName(swAssy.GetPathName());

            ObjWriter.reset();
            ObjWriter.beginCreatingMaterials(folder, Path.GetFileNameWithoutExtension(swAssy.GetPathName()) + ".mtl");
            try
            {
                foreach (Component2 swComp in (object[])swAssy.GetComponents(true))
                    ObjWriter.Convert(swComp, Path.Combine(folder, swComp.Name2 + ".obj"));
            }
            finally
            {
                ObjWriter.finishMaterials();
            }
        }
    }
}
