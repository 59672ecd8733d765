/*
 * Revit command that reads a comma-separated list of raceway numbers and finds the elements whose
 * "Raceway No" parameter matches each entry. It then draws a preview route through them as model
 * lines. Each entry becomes one group of elements, and each group is turned into candidate points.
 * The route visits the groups in the order typed, taking from each the point nearest the previous
 * choice. The summed straight-line length is reported in feet and metres, together with any
 * entries that matched nothing.
 */
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace ValteVex
{
    [Transaction(TransactionMode.Manual)]
    public class CableRoutePreviewCommand : IExternalCommand
    {
        private const string RacewayParam = "Raceway No";
        /// <summary>
        /// Spacing, in metres, between sample points along non-conduit raceways.
        /// </summary>
        private const double TraySamplingMeters = 1.0;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            var uidoc = commandData.Application.ActiveUIDocument;
            var doc = uidoc.Document;

            if (doc.ActiveView.ViewType != ViewType.ThreeD &&
                doc.ActiveView.ViewType != ViewType.FloorPlan)
            {
                TaskDialog.Show("BRIVAVIK Cable Preview", "Run this in 3D or plan view.");
                return Result.Cancelled;
            }

            string viaStr;
            using (var form = new SimpleViaInputForm())
            {
                if (form.ShowDialog() != DialogResult.OK) return Result.Cancelled;
                viaStr = form.Via.Trim();
            }

            var raceways = BuildRacewayIndex(doc);
            // Unmatched entries are collected in missing and do not stop the command. The route
            // uses only the matched groups.
            var viaGroups = ResolveVia(raceways, viaStr, out var missing);

            if (viaGroups.Count < 2)
            {
                TaskDialog.Show("BRIVAVIK Cable Preview", "At least two VIA entries are required.");
                return Result.Cancelled;
            }

            var totalLength = ComputeShortestRoute(viaGroups, out var finalPointChain);

            // This happens when fewer than two matched groups contain raceways with a location
            // curve. In that case ComputeShortestRoute returns with an empty chain.
            if (finalPointChain.Count < 2)
            {
                TaskDialog.Show("BRIVAVIK Cable Preview", "No valid routed chain found.");
                return Result.Failed;
            }

            using (var t = new Transaction(doc, "Cable Preview"))
            {
                t.Start();

                for (int i = 0; i < finalPointChain.Count - 1; i++)
                {
                    // Joined raceways share their point: no step to draw there
                    if (finalPointChain[i].DistanceTo(finalPointChain[i + 1]) < doc.Application.ShortCurveTolerance) continue;
                    Line line = Line.CreateBound(finalPointChain[i], finalPointChain[i + 1]);
                    // The sketch plane holds the line: level steps keep the horizontal plane, rising ones stand on it
                    XYZ normal = XYZ.BasisZ - line.Direction * line.Direction.Z;
                    // A vertical step has Direction.Z of 1, so the formula gives zero. A plane
                    // with an X normal still contains a vertical line.
                    if (normal.IsZeroLength()) normal = XYZ.BasisX;
                    doc.Create.NewModelCurve(line,
                        SketchPlane.Create(doc,
                        Plane.CreateByNormalAndOrigin(normal, finalPointChain[i])));
                }

                t.Commit();
            }

            // Revit lengths are in feet internally, which is why the report labels the raw total
            // as ft.
            var lengthMeters = UnitUtils.ConvertFromInternalUnits(totalLength, UnitTypeId.Meters);

            var output = $"✔ Cable Route Created\n\n" +
                         $"Length: {totalLength:F2} ft ({lengthMeters:F2} m)\n";

            if (missing.Count > 0)
            {
                output += "\n⚠ Missing VIA:\n - " + string.Join("\n - ", missing);
            }

            TaskDialog.Show("BRIVAVIK Cable Preview", output);
            return Result.Succeeded;
        }

        // --- Core Shortest Path Logic ---

        private double ComputeShortestRoute(
            List<List<Element>> viaGroups,
            out List<XYZ> finalPoints)
        {
            // Builds a greedy chain with one point per group, in group order. The first point is
            // the one in group 0 closest to the first point of group 1. Each later group
            // contributes its point closest to the point just chosen, and the result is the sum of
            // those hops; three groups give three points and two hops.
            finalPoints = new List<XYZ>();
            var processedGroups = viaGroups
                .Select(g => ExpandRacewayToPoints(g))
                .Where(g => g.Count > 0) // raceways without a location curve give no points
                .ToList();
            // With fewer than two usable groups the chain stays empty, and Execute reports that as
            // no valid chain.
            if (processedGroups.Count < 2) return 0;

            var prev = processedGroups[0]
                .OrderBy(p => p.DistanceTo(processedGroups[1][0]))
                .First();

            finalPoints.Add(prev);

            double total = 0;

            for (int i = 1; i < processedGroups.Count; i++)
            {
                var group = processedGroups[i];

                var next = group
                    .OrderBy(p => p.DistanceTo(prev))
                    .First();

                total += prev.DistanceTo(next);

                finalPoints.Add(next);
                prev = next;
            }

            return total;
        }

        /// <summary>
        /// Collects candidate points from every raceway in a group, in element order. Conduits give
        /// only their two ends. Any other category with a curve gets its ends plus points every
        /// TraySamplingMeters between them.
        /// </summary>
        private List<XYZ> ExpandRacewayToPoints(List<Element> raceways)
        {
            var pts = new List<XYZ>();

            foreach (var raceway in raceways)
            {
                var curve = GetCurve(raceway);
                if (curve == null) continue;

                var category = raceway.Category.Id.IntegerValue;

                if (category == (int)BuiltInCategory.OST_Conduit)
                {
                    pts.Add(curve.GetEndPoint(0));
                    pts.Add(curve.GetEndPoint(1));
                }
                else
                {
                    double p0 = curve.GetEndParameter(0);
                    double p1 = curve.GetEndParameter(1);

                    double totalLength = curve.Length;
                    double lenMeters = UnitUtils.ConvertFromInternalUnits(totalLength, UnitTypeId.Meters);

                    pts.Add(curve.GetEndPoint(0));

                    // Example: a 3.5 m tray adds points at 1, 2 and 3 m, placed at fractions
                    // 1/3.5, 2/3.5 and 3/3.5 of the parameter range, giving five points with the
                    // ends. A tray of 1 m or less gets only its ends.
                    for (double m = TraySamplingMeters; m < lenMeters; m += TraySamplingMeters)
                    {
                        double param = p0 + ((m / lenMeters) * (p1 - p0));
                        pts.Add(curve.Evaluate(param, false));
                    }

                    pts.Add(curve.GetEndPoint(1));
                }
            }

            return pts;
        }

        /// <summary>
        /// Maps normalized "Raceway No" values to every non-type element carrying them. Elements
        /// whose values match after normalizing share one list, and elements with a blank value are
        /// skipped.
        /// </summary>
        private Dictionary<string, List<Element>> BuildRacewayIndex(Document doc)
        {
            var dict = new Dictionary<string, List<Element>>(StringComparer.OrdinalIgnoreCase);

            var els = new FilteredElementCollector(doc)
                .WhereElementIsNotElementType()
                .Where(e => e.LookupParameter(RacewayParam) != null)
                .ToList();

            foreach (var e in els)
            {
                var raw = e.LookupParameter(RacewayParam).AsString();
                if (string.IsNullOrWhiteSpace(raw)) continue;

                var key = Normalize(raw);
                if (!dict.ContainsKey(key))
                    dict[key] = new List<Element>();

                dict[key].Add(e);
            }
            return dict;
        }

        private List<List<Element>> ResolveVia(
            Dictionary<string, List<Element>> index,
            string viaStr,
            out List<string> missing)
        {
            missing = new List<string>();
            var output = new List<List<Element>>();

            // Each entry is looked up on its own, so a repeated entry adds the same group twice
            // and the route visits it again. Missing entries keep their typed spelling, trimmed.
            var split = viaStr.Split(',');

            foreach (var raw in split)
            {
                var key = Normalize(raw);

                if (index.ContainsKey(key))
                    output.Add(index[key]);
                else
                    missing.Add(raw.Trim());
            }

            return output;
        }

        /// <summary>
        /// Example: "tr-01 a" becomes "TR01A". Index keys and VIA entries both pass through here,
        /// so punctuation and spaces never affect a match.
        /// </summary>
        private static string Normalize(string s)
            => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();

        /// <summary>
        /// Returns null for elements whose location is not a LocationCurve, and
        /// ExpandRacewayToPoints skips those.
        /// </summary>
        private Curve GetCurve(Element e)
            => (e.Location as LocationCurve)?.Curve;
    }
}
