/*
 * Holds three public static scaling factors, each starting at 1.0, that any code in the process
 * can read or reassign.
 */
using System.Runtime.CompilerServices;

using System.Windows.Forms;

using SolidWorks.Interop.sldworks;
using SolidWorks.Interop.swconst;

using System.Xml.Serialization;
using System.Web.Script.Serialization;


using Microsoft.CSharp;

namespace JSONExporter
{
    public static class ScalingParameters
    {
        /// <summary>
        /// None of these fields is readonly, so a reassignment is seen by every later reader.
        /// </summary>
        public static double L = 1e0;
        public static double M = 1e0;
        public static double T = 1e0;
    }

}
