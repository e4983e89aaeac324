/*
 * Prints spine and spacing statistics for a list of fill strands to the Rhino console, so they can
 * be set beside the metrics MeshAnalyser reports. Report measures each strand's polyline from its
 * first point, treated as the root, and gets root spacing from
 * MeshAnalyser.MeanNearestNeighbourDist.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using Rhino;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;
using Rhino.Commands;

namespace WoollyRhino.FillTool
{
    internal static class FillDiagnostics
    {
        /// <summary>
        /// Computes spine and spacing metrics comparable to MeshAnalyser over a
        /// raw strand list, so their values can be compared against the console
        /// [diag] block.
        /// </summary>
        public static void Report(List<StrandData> strands)
        {
            if (strands.Count == 0) return;

            // Sample strands for spine stats
            var rng = new Random(1);
            // The fixed seed gives the same shuffled sample on every run, and at most 200 strands
            // are measured.
            var sampled = strands.OrderBy(_ => rng.Next()).Take(Math.Min(strands.Count, 200)).ToList();

            var spineLengths = new List<double>(sampled.Count);
            var spineDroops  = new List<double>(sampled.Count);
            var spineCurls   = new List<double>(sampled.Count);
            var rootPositions = new List<Point3d>(sampled.Count);

            foreach (var st in sampled)
            {
                var pts = st.Pts;
                int n   = pts.Length;
                if (n < 2) continue;

                // Arc length
                double arcLen = 0;
                for (int i = 1; i < n; i++) arcLen += pts[i].DistanceTo(pts[i-1]);
                // Zero-length strands are skipped before any list is filled, so they add neither a
                // root nor a droop.
                if (arcLen < 1e-10) continue;
                spineLengths.Add(arcLen);

                var rootPt = pts[0];
                rootPositions.Add(rootPt);

                // Droop: how far the tip deviates from the root-tangent line
                var tipDir  = pts[1] - pts[0]; tipDir.Unitize();
                var yVec    = pts[n-1] - pts[0];
                double proj = yVec * tipDir;
                // Droop is the share of arc length not covered along the first segment's
                // direction. For example, arc 10 with the tip 8 along that direction gives (10 -
                // 8) / 10 = 0.2.
                spineDroops.Add(Math.Max(0, (arcLen - proj) / arcLen));

                // Curl: mean deviation from the root direction along the strand
                double dc = 0;
                for (int i = 2; i < n; i++)
                {
                    var d1 = pts[i] - pts[i-1]; d1.Unitize();
                    // Each term compares a unit segment direction with the root direction: 0 when
                    // aligned, up to 2 when reversed. Starting at i = 2 skips the first segment,
                    // which would always add 0.
                    dc += (d1 - tipDir).Length;
                }
                if (n > 2) spineCurls.Add(dc / (n - 2));
            }

            // With fewer than 4 roots, both spacing lines print 0.
            double meanNND    = rootPositions.Count >= 4 ? MeshAnalyser.MeanNearestNeighbourDist(rootPositions) : 0;
            // No Poisson factor is applied here, so a spacing of 0.1 prints 100.
            double rawDensity = meanNND > 1e-10 ? 1.0 / (meanNND * meanNND) : 0;

            RhinoApp.WriteLine("FillFurStrands: Fill mesh diagnostics —");
            RhinoApp.WriteLine($"  Fill strands       : {strands.Count}");
            RhinoApp.WriteLine($"  [fill] meanLen     : {(spineLengths.Count>0?spineLengths.Average():0):F4}");
            RhinoApp.WriteLine($"  [fill] meanDroop   : {(spineDroops.Count>0? spineDroops.Average() :0):F4}");
            RhinoApp.WriteLine($"  [fill] meanCurl    : {(spineCurls.Count>0?  spineCurls.Average()  :0):F4}");
            RhinoApp.WriteLine($"  [fill] meanNND     : {meanNND:F6}");
            RhinoApp.WriteLine($"  [fill] raw 1/NND²  : {rawDensity:F4}");
            RhinoApp.WriteLine("  Compare [fill] to [diag] above to assess match.");
        }
    }
}
