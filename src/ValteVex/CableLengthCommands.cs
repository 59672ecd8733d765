using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.Exceptions;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using System;
using System.Collections.Generic;
using Sellario.License;
using LicenseManager = Sellario.License.LicenseManager;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace ValteVex
{
    /// <summary>
    /// This command only reads the model and writes to Excel, so no Revit transaction is opened.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class CableLengthFromExcelCommand : IExternalCommand
    {
        private const string RacewayParamName = "Raceway No"; // shared param on conduit/cable tray
        // Excel columns:
        // 1 = Cable No. (output)
        // 2 = From ID (input; e.g. Panel Name like "MDBM-2-L&S-01")
        // 3 = To ID (input; same)
        // 4 = Via (input; raceway numbers like "RD239", "RD82, RD236, RD237")
        // 5 = Length (output, meters)
        // 6 = Remark (output)
        private const int ColCableNo   = 1;
        /// <summary>
        /// Column numbers are 1-based, as Excel COM Cells expects.
        /// </summary>
        private const int ColFromId    = 2;
        private const int ColToId      = 3;
        private const int ColVia       = 4;
        private const int ColLength    = 5;
        private const int ColRemark    = 6;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            // License validation
            var licenseStatus = LicenseManager.ValidateLicense(out var expirationDate);
            if (licenseStatus != LicenseManager.LicenseStatus.Valid)
            {
                if (licenseStatus == LicenseManager.LicenseStatus.NotActivated)
                {
                    using (var activationForm = new ActivationForm())
                    {
                        activationForm.ShowDialog();
                    }
                    licenseStatus = LicenseManager.ValidateLicense(out expirationDate);
                    if (licenseStatus != LicenseManager.LicenseStatus.Valid)
                    {
                        return Autodesk.Revit.UI.Result.Cancelled;
                    }
                }
                else
                {
                    string licenseMessage = licenseStatus == LicenseManager.LicenseStatus.Expired
                        ? "License expired. Please renew your license."
                        : licenseStatus == LicenseManager.LicenseStatus.OfflineExpired
                            ? "Offline usage limit exceeded.\nPlease connect to the internet to revalidate."
                            : "License not valid.";
                    TaskDialog.Show("License", licenseMessage);
                    return Autodesk.Revit.UI.Result.Cancelled;
                }
            }
            return Run(commandData);
        }

        internal Result Run(ExternalCommandData commandData)
        {
            UIDocument uiDoc = commandData?.Application?.ActiveUIDocument;
            if (uiDoc == null)
            {
                TaskDialog.Show("Cable Length", "No active document.");
                return Result.Failed;
            }

            Document doc = uiDoc.Document;

            // Choose Excel file
            string excelPath = AskUserForExcelPath();
            if (string.IsNullOrEmpty(excelPath))
                return Result.Cancelled;

            // Cache raceway elements by their "Raceway No" so it's easy to find them later
            Dictionary<string, List<Element>> racewayIndex = BuildRacewayIndex(doc);

            dynamic excelApp = null;
            dynamic workbook = null;

            // Excel is bound late through its COM ProgID with no interop reference, so every Excel
            // call below is dynamic and resolved at runtime.
            Type excelType = Type.GetTypeFromProgID("Excel.Application");
            if (excelType == null)
            {
                TaskDialog.Show("Cable Length", "Excel is not installed (Excel.Application ProgID not found).");
                return Result.Failed;
            }

            CableProgressForm prog = null;

            try
            {
                excelApp = Activator.CreateInstance(excelType);
                excelApp.Visible = false;

                workbook = excelApp.Workbooks.Open(excelPath);
                // ActiveSheet is whichever sheet was active when the workbook was last saved.
                var ws = workbook.ActiveSheet;

                var used = ws.UsedRange;
                // Row and column indexes are relative to UsedRange's top-left cell. They match
                // sheet coordinates only when the used range starts at A1.
                int lastRow = used.Rows.Count;

                // Count non-empty data rows first (used for the progress dialog)
                int totalRows = 0;
                // Row 1 is the header. Rows without a Cable No are skipped both here and in the
                // main loop, so the progress total matches.
                for (int rowCount = 2; rowCount <= lastRow; rowCount++)
                {
                    string rawCheck = GetCellString(used, rowCount, ColCableNo);
                    if (!string.IsNullOrWhiteSpace(rawCheck))
                        totalRows++;
                }

                if (totalRows > 0)
                {
                    prog = new CableProgressForm(totalRows);
                    prog.Show();
                    // DoEvents lets the progress form paint, since this loop runs on Revit's UI
                    // thread.
                    System.Windows.Forms.Application.DoEvents();
                }

                int processed = 0;
                for (int row = 2; row <= lastRow; row++)
                {
                    string cableNo = GetCellString(used, row, ColCableNo);
                    if (string.IsNullOrWhiteSpace(cableNo))
                        continue;

                    string fromStr = GetCellString(used, row, ColFromId);
                    string toStr   = GetCellString(used, row, ColToId);
                    string viaStr  = GetCellString(used, row, ColVia);

                    // From Element and To Element must exist for success; if either is missing → status "Not found"
                    Element fromEl = FindEndpointElement(doc, fromStr);
                    Element toEl   = FindEndpointElement(doc, toStr);
                    bool endpointsMissing = fromEl == null || toEl == null;

                    // Via path from raceway numbers (e.g. RD239, RD82, RD236, RD237)
                    List<string> missingVias;
                    List<Element> via = ResolveViaElements(doc, racewayIndex, viaStr, out missingVias);

                    // Compute length (may be partial if From/To missing).
                    double lengthInternal = 0;
                    string calcError = "";
                    var longGapWarnings = new List<string>();
                    var veryLongGapsMeters = new List<double>();
                    try
                    {
                        lengthInternal = ComputeCableLength(doc, fromEl, toEl, via);
                        // Also collect remarks about long gaps between consecutive Via items
                        CollectViaToViaGapRemarks(doc, viaStr, racewayIndex, longGapWarnings, veryLongGapsMeters);
                    }
                    catch (Exception exLen)
                    {
                        calcError = "Length calc error: " + exLen.Message;
                    }
                    // The length is written even when calculation failed, as 0 or a partial value,
                    // and the remark then explains it. Internal feet are converted to meters.
                    double meters = UnitUtils.ConvertFromInternalUnits(lengthInternal, UnitTypeId.Meters);

                    // Write length in column 5
                    used.Cells[row, ColLength].Value2 = meters;

                    // Append remark(s) to the existing remark text
                    string remark = GetCellString(used, row, ColRemark);

                    if (missingVias != null && missingVias.Count > 0)
                    {
                        string remarkText = "Via not found: " + string.Join(", ", missingVias);
                        // Existing remark text is kept and new remarks are appended with "; ", so
                        // each run on the same file adds to it.
                        remark = string.IsNullOrWhiteSpace(remark) ? remarkText : remark + "; " + remarkText;
                    }

                    // If From Element or To Element is missing → mark as Not found (success only when both are found)
                    if (endpointsMissing)
                    {
                        string notFoundMsg = "Not found From ID/To ID";
                        remark = string.IsNullOrWhiteSpace(remark) ? notFoundMsg : remark + "; " + notFoundMsg;
                    }

                    if (longGapWarnings != null && longGapWarnings.Count > 0)
                    {
                        string gapList = string.Join(", ", longGapWarnings);
                        // The 2 m here matches the threshold in CollectViaToViaGapRemarks.
                        string remarkText = "Validate via; if absent or length > 2 m, generate conduit. " + gapList;
                        remark = string.IsNullOrWhiteSpace(remark) ? remarkText : remark + "; " + remarkText;
                    }

                    if (!string.IsNullOrWhiteSpace(calcError))
                    {
                        remark = string.IsNullOrWhiteSpace(remark) ? calcError : remark + "; " + calcError;
                    }

                    if (!string.IsNullOrWhiteSpace(remark))
                    {
                        // Write the remark; turn it red when a very long gap was found
                        var remarkCell = used.Cells[row, ColRemark];
                        remarkCell.Value2 = remark;

                        // Only gaps over 5 m turn the remark red. Gaps between 2 and 5 m add text
                        // without colour.
                        if (veryLongGapsMeters != null && veryLongGapsMeters.Count > 0)
                        {
                            try
                            {
                                // ToOle produces the BGR OLE colour value that Excel's Font.Color
                                // expects.
                                remarkCell.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.Red);
                            }
                            catch
                            {
                                // ignore formatting errors
                            }
                        }
                    }

                    // Highlight the From ID / To ID cell in red when its element is not found
                    if (fromEl == null && !string.IsNullOrWhiteSpace(fromStr))
                    {
                        try
                        {
                            var statusCell = used.Cells[row, ColFromId];
                            statusCell.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.Red);
                        }
                        catch
                        {
                            // If formatting fails, continue anyway
                        }
                    }

                    if (toEl == null && !string.IsNullOrWhiteSpace(toStr))
                    {
                        try
                        {
                            var statusCell = used.Cells[row, ColToId];
                            statusCell.Font.Color = System.Drawing.ColorTranslator.ToOle(System.Drawing.Color.Red);
                        }
                        catch
                        {
                            // If formatting fails, continue anyway
                        }
                    }

                    // Update per-row progress only (no uiApp access in this transaction-less context)
                    processed++;

                    // Update cable progress form and keep Excel responsive
                    if (prog != null)
                    {
                        prog.UpdateProgress(processed, cableNo);
                        System.Windows.Forms.Application.DoEvents();
                    }
                }

                // Save overwrites the chosen workbook in place.
                workbook.Save();
                workbook.Close(true);
                excelApp.Quit();

                // Close progress form once Excel work is complete
                if (prog != null)
                {
                    prog.Close();
                    prog.Dispose();
                }
            }
            catch (Exception ex)
            {
                // Ensure progress form is closed on error
                try
                {
                    if (prog != null)
                    {
                        prog.Close();
                        prog.Dispose();
                    }
                }
                catch
                {
                    // ignore
                }

                // Ensure Excel is closed on error
                try
                {
                    // Close(false) discards unsaved edits on error, so a failure mid-loop leaves
                    // the file on disk as it was.
                    if (workbook != null) workbook.Close(false);
                    if (excelApp != null) excelApp.Quit();
                }
                catch
                {
                    // ignore
                }

                TaskDialog.Show("Cable Length", $"Error while processing Excel:\n{ex.Message}");
                return Result.Failed;
            }

            TaskDialog.Show("Cable Length", $"Cable lengths updated in Excel.\nFile:\n{excelPath}");
            return Result.Succeeded;
        }

        // --- File picker --- ///

        private string AskUserForExcelPath()
        {
            using (var dlg = new OpenFileDialog())
            {
                dlg.Title       = "Select cable list Excel file";
                dlg.Filter      = "Excel Files (*.xlsx;*.xls)|*.xlsx;*.xls|All Files (*.*)|*.*";
                dlg.CheckFileExists = true;
                dlg.Multiselect = false;

                if (dlg.ShowDialog() == DialogResult.OK)
                    return dlg.FileName;
            }
            return null;
        }

        // --- Excel helpers via COM --- ///

        private string GetCellString(dynamic usedRange, int row, int col)
        {
            try
            {
                // Value2 returns the raw cell value without date or currency formatting, so dates
                // come back as serial numbers.
                object cell = usedRange.Cells[row, col];
                object val = ((dynamic)cell).Value2;
                return val == null ? "" : val.ToString();
            }
            catch
            {
                return "";
            }
        }

        // --- Revit geometry helpers --- ///

        /// <summary>
        /// Total length from "From" element to "To" element following the via raceways in order.
        /// From/To are at 200 mm distance from raceway; From and To elements can be different.
        /// </summary>
        private double ComputeCableLength(Document doc, Element fromEl, Element toEl, IList<Element> via)
        {
            // All distances are in Revit internal units (feet); the caller converts the total to
            // meters.
            double total = 0;

            if (via == null || via.Count == 0)
            {
                // No via: straight distance from From endpoint to To endpoint
                if (fromEl != null && toEl != null)
                {
                    XYZ pFrom = GetEndpointPoint(fromEl);
                    XYZ pTo = GetEndpointPoint(toEl);
                    if (pFrom != null && pTo != null)
                        total += pFrom.DistanceTo(pTo);
                }
                return total;
            }

            // First raceway: from "From" element
            Element firstRaceway = via[0];
            Curve curve0 = GetRacewayCurve(firstRaceway);
            // If the first raceway has no curve, the whole length is 0, whatever the other
            // raceways hold.
            if (curve0 == null)
                return 0;

            XYZ prevPoint;
            if (fromEl != null)
            {
                XYZ fromPt = GetEndpointPoint(fromEl);
                if (fromPt != null)
                {
                    // The From point is dropped onto the first raceway, and that drop distance is
                    // counted.
                    XYZ onFirst = ProjectPointOnCurve(curve0, fromPt);
                    total += fromPt.DistanceTo(onFirst);
                    prevPoint = onFirst;
                }
                else
                    prevPoint = curve0.GetEndPoint(0);
            }
            else
                prevPoint = curve0.GetEndPoint(0);

            // Raceway to raceway (1 to 2, 2 to 3, ...)
            for (int i = 0; i < via.Count - 1; i++)
            {
                Element raceway1 = via[i];
                Element raceway2 = via[i + 1];

                Curve curve1 = GetRacewayCurve(raceway1);
                Curve curve2 = GetRacewayCurve(raceway2);
                // A pair without curves is skipped and prevPoint is kept, so the next segment is
                // measured from that older point.
                if (curve1 == null || curve2 == null)
                    continue;

                // The nearest endpoint pair decides where the path leaves raceway1 and enters
                // raceway2. Points along the middle of a raceway are not considered here.
                FindClosestConnectionPoints(curve1, curve2, out XYZ r1PointToNext, out XYZ r2PointToPrev);

                // Path on first raceway from previous point to r1PointToNext (follow through elbows)
                total += GetPathLengthOnRaceway(raceway1, curve1, prevPoint, r1PointToNext);
                // This adds the straight jump across the gap between consecutive raceways.
                total += r1PointToNext.DistanceTo(r2PointToPrev);

                prevPoint = r2PointToPrev;
            }

            // Last raceway: to "To" element (From and To can be at different elements)
            Element lastRaceway = via[via.Count - 1];
            Curve curveLast = GetRacewayCurve(lastRaceway);
            if (curveLast != null)
            {
                // When toPt cannot be found for an existing To element, nothing is added for the
                // last raceway.
                if (toEl != null)
                {
                    XYZ toPt = GetEndpointPoint(toEl);
                    if (toPt != null)
                    {
                        XYZ onLast = ProjectPointOnCurve(curveLast, toPt);
                        total += GetPathLengthOnRaceway(lastRaceway, curveLast, prevPoint, onLast);
                        total += onLast.DistanceTo(toPt);
                    }
                }
                else
                {
                    // No To element: add path to far end of last raceway
                    XYZ end0 = curveLast.GetEndPoint(0);
                    XYZ end1 = curveLast.GetEndPoint(1);
                    // Without a To element, the path runs to whichever end of the last raceway
                    // lies farther from where the cable entered.
                    XYZ far = prevPoint.DistanceTo(end0) > prevPoint.DistanceTo(end1) ? end0 : end1;
                    total += GetPathLengthOnRaceway(lastRaceway, curveLast, prevPoint, far);
                }
            }

            return total;
        }

        /// <summary>
        /// Get a representative point from a "From" or "To" element (panel, connector, equipment).
        /// Uses: LocationPoint, LocationCurve endpoint, or bounding box center.
        /// </summary>
        private XYZ GetEndpointPoint(Element el)
        {
            if (el == null) return null;

            try
            {
                // Panels usually have a LocationPoint. Line-based elements use their curve
                // midpoint (normalized 0.5), and anything else uses its bounding-box centre.
                if (el.Location is LocationPoint lp)
                    return lp.Point;
                if (el.Location is LocationCurve lc && lc.Curve != null)
                    return lc.Curve.Evaluate(0.5, true);

                // A null view gives the model bounding box rather than a view-specific one.
                BoundingBoxXYZ bb = el.get_BoundingBox(null);
                if (bb != null)
                    return (bb.Min + bb.Max) * 0.5;
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Get the length curve from a raceway (same logic used by Via length and long-gap remarks).
        /// </summary>
        private Curve GetRacewayCurve(Element e)
        {
            if (e == null) return null;
            try
            {
                if (e is MEPCurve mepCurve
                    && mepCurve.Location is LocationCurve lc1
                    && lc1.Curve != null)
                    return lc1.Curve;

                if (e.Location is LocationCurve lc2 && lc2.Curve != null)
                    return lc2.Curve;
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Project a point onto a curve and return the closest point on the curve.
        /// </summary>
        private XYZ ProjectPointOnCurve(Curve c, XYZ pt)
        {
            if (c == null || pt == null) return null;
            try
            {
                // Project returns the nearest point on the bounded curve. If it fails, the nearer
                // endpoint is used instead.
                var proj = c.Project(pt);
                if (proj != null && proj.XYZPoint != null)
                    return proj.XYZPoint;
            }
            catch { }
            XYZ end0 = c.GetEndPoint(0);
            XYZ end1 = c.GetEndPoint(1);
            if (end0 == null) return end1;
            if (end1 == null) return end0;
            return pt.DistanceTo(end0) <= pt.DistanceTo(end1) ? end0 : end1;
        }

        // --- Raceway connection and path helpers (200 mm offset cancels out when summing path) --- ///

        private void FindClosestConnectionPoints(Curve a, Curve b, out XYZ aPoint, out XYZ bPoint)
        {
            aPoint = null; bPoint = null;
            if (a == null || b == null) return;

            XYZ[] aEnds = { a.GetEndPoint(0), a.GetEndPoint(1) };
            XYZ[] bEnds = { b.GetEndPoint(0), b.GetEndPoint(1) };

            double min = double.MaxValue;
            XYZ bestA = null;
            XYZ bestB = null;

            foreach (var pa in aEnds)
            {
                if (pa == null) continue;
                foreach (var pb in bEnds)
                {
                    if (pb == null) continue;
                    double d = pa.DistanceTo(pb);
                    // The strict less-than keeps the first pair found on ties, trying a's start
                    // before its end.
                    if (d < min) { min = d; bestA = pa; bestB = pb; }
                }
            }

            // This is reached only when every endpoint was null.
            if (bestA == null || bestB == null)
            {
                bestA = a.Evaluate(0.5, true);
                bestB = b.Evaluate(0.5, true);
            }

            aPoint = bestA;
            bPoint = bestB;
        }

        /// <summary>
        /// Sample points along a cable tray, following its geometry (polyline/arc).
        /// Sampling every ~1 m helps capture elbows and emphasizes closest routing on bends.
        /// </summary>
        private IList<XYZ> GetRacewaySampledPoints(Element raceway, Curve curve)
        {
            var list = new List<XYZ>();
            if (raceway == null || curve == null) return list;

            double totalLength = curve.Length;
            if (totalLength <= 0) return list;

            // Only cable trays are sampled; other raceways use their two endpoints.
            bool isCableTray = raceway.Category != null && raceway.Category.Id.IntegerValue == (int)BuiltInCategory.OST_CableTray;
            if (!isCableTray)
            {
                // For other raceways, keep simple: use only the two endpoints
                list.Add(curve.GetEndPoint(0));
                list.Add(curve.GetEndPoint(1));
                return list;
            }

            // Target ~1 m steps along the actual geometry so we capture elbows and curves.
            double stepMeters = 1.0;
            double stepFoot = UnitUtils.ConvertToInternalUnits(stepMeters, UnitTypeId.Meters);

            // Example: a 10.4 m tray gives Round(10.4) = 10 segments and 11 points. A 0.3 m tray
            // gives Max(1, 0) = 1 segment, which is just its endpoints.
            int segments = Math.Max(1, (int)Math.Round(totalLength / stepFoot));
            for (int i = 0; i <= segments; i++)
            {
                double t = (double)i / segments; // parameter 0..1 along the true geometry
                list.Add(curve.Evaluate(t, true));
            }

            return list;
        }

        private int FindNearestPointIndex(IList<XYZ> pts, XYZ target)
        {
            if (pts == null || target == null || pts.Count == 0) return -1;
            double best = double.MaxValue;
            int idx = -1;
            for (int i = 0; i < pts.Count; i++)
            {
                var p = pts[i];
                if (p == null) continue;
                double d = p.DistanceTo(target);
                if (d < best) { best = d; idx = i; }
            }
            return idx;
        }

        /// <summary>
        /// Approximate path length from one point to another along a raceway using its sampled geometry.
        /// For cable trays, this accumulates distance along the polyline rather than a straight line.
        /// For other raceways, this falls back to the straight line between the points.
        /// </summary>
        private double GetPathLengthOnRaceway(Element raceway, Curve curve, XYZ fromPt, XYZ toPt)
        {
            if (curve == null || fromPt == null || toPt == null) return 0;

            bool isCableTray = raceway.Category != null && raceway.Category.Id.IntegerValue == (int)BuiltInCategory.OST_CableTray;
            // Non-tray raceways, such as conduits, are measured as a straight line between the two
            // points.
            if (!isCableTray)
            {
                return fromPt.DistanceTo(toPt);
            }

            var pts = GetRacewaySampledPoints(raceway, curve);
            if (pts == null || pts.Count < 2) return fromPt.DistanceTo(toPt);

            // Both points snap to the nearest sample, so each end can be off by up to half a step.
            // When both snap to the same index the result is 0.
            int iFrom = FindNearestPointIndex(pts, fromPt);
            int iTo   = FindNearestPointIndex(pts, toPt);
            if (iFrom < 0 || iTo < 0) return fromPt.DistanceTo(toPt);

            // Direction along the tray does not matter, so the indices are ordered low to high.
            if (iFrom > iTo)
            {
                int tmp = iFrom;
                iFrom = iTo;
                iTo = tmp;
            }

            double sum = 0;
            for (int i = iFrom; i < iTo; i++)
            {
                XYZ a = pts[i];
                XYZ b = pts[i + 1];
                if (a != null && b != null)
                    sum += a.DistanceTo(b);
            }

            return sum;
        }

        // --- Raceway Number helpers (shared param, values RD1.. RDn) --- ///

        private string GetRacewayNumber(Element e)
        {
            try
            {
                if (e == null) return "";
                Parameter p = e.LookupParameter(RacewayParamName);
                if (p != null && p.StorageType == StorageType.String)
                    return p.AsString();
            }
            catch { }
            return "";
        }

        private void CollectViaToViaGapRemarks(
            Document                       doc,
            string                         viaStr,
            Dictionary<string, List<Element>> racewayIndex,
            List<string>                   longGapWarnings,
            List<double>                   veryLongGapsMeters)
        {
            if (longGapWarnings == null || veryLongGapsMeters == null)
                return;
            if (string.IsNullOrWhiteSpace(viaStr))
                return;

            // The threshold is 2 m in internal units. The 5 m check below compares in meters, so
            // every very long gap also gets a warning.
            double thresholdInternal = UnitUtils.ConvertToInternalUnits(2, UnitTypeId.Meters);

            // Split the Via string preserving the original order and IDs
            var viaKeys      = new List<string>();  // normalized for lookup
            var viaOriginals = new List<string>();  // original numbers for remarks
            // This splits exactly like ResolveViaElements, on commas and semicolons, so the remark
            // text matches the user's Via entries.
            var parts = viaStr.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (var raw in parts)
            {
                var trimmed = raw.Trim();
                if (trimmed.Length == 0) continue;
                viaOriginals.Add(trimmed);
                viaKeys.Add(NormalizeId(trimmed));
            }

            if (viaOriginals.Count < 2)
                return;

            // For each consecutive pair of Via IDs, compute the distance between the
            // closest centreline points (nearest geometry).
            for (int i = 0; i < viaOriginals.Count - 1; i++)
            {
                string key1 = viaKeys[i];
                string key2 = viaKeys[i + 1];
                if (string.IsNullOrEmpty(key1) || string.IsNullOrEmpty(key2))
                    continue;

                // Vias missing from the index are skipped here and reported by ResolveViaElements.
                // The vias on either side of a missing one are not compared to each other.
                if (!racewayIndex.TryGetValue(key1, out var group1) || group1 == null || group1.Count == 0)
                    continue;
                if (!racewayIndex.TryGetValue(key2, out var group2) || group2 == null || group2.Count == 0)
                    continue;

                // Find the minimum distance between ANY pair of elements in the two groups,
                // where each element may consist of both a tray and a conduit. This allows
                // Via pairs like RD85/RD86 that are composed of two Ladder/Trays each.
                double bestGapInternal = double.MaxValue;

                foreach (var e1 in group1)
                {
                    var c1 = GetRacewayCurve(e1);
                    if (c1 == null) continue;
                    foreach (var e2 in group2)
                    {
                        var c2 = GetRacewayCurve(e2);
                        if (c2 == null) continue;

                        // Closest points anywhere along both curves.
                        FindClosestCurvePointsForRemarks(c1, c2, out var pFirst, out var pSecond);
                        if (pFirst == null || pSecond == null) continue;

                        double d = pFirst.DistanceTo(pSecond);
                        if (d < bestGapInternal) bestGapInternal = d;
                    }
                }

                // Neither group had a usable curve, so no gap is recorded.
                if (bestGapInternal >= double.MaxValue) continue;

                double gapMeters = UnitUtils.ConvertFromInternalUnits(bestGapInternal, UnitTypeId.Meters);

                // Normal warning if gap > 2 m
                if (bestGapInternal > thresholdInternal)
                {
                    string fromNo = viaOriginals[i];
                    string toNo = viaOriginals[i + 1];
                    longGapWarnings.Add($"{fromNo} -> {toNo} ({gapMeters:F2} m)");
                }

                // Track very long gaps (> 5 m) to possibly highlight in red
                if (gapMeters > 5.0)
                {
                    veryLongGapsMeters.Add(gapMeters);
                }
            }
        }

        private void FindClosestCurvePointsForRemarks(Curve a, Curve b, out XYZ aPoint, out XYZ bPoint)
        {
            aPoint = null;
            bPoint = null;
            if (a == null || b == null) return;

            // For trays, we want the closest points ANYWHERE along both curves, not just at endpoints.
            // Strategy:
            // - Sample several points along curve A.
            // - For each sample, project it onto curve B (Project does nearest point on B).
            // - Track the pair with the smallest distance.

            double minDist = double.MaxValue;
            XYZ bestA = null;
            XYZ bestB = null;

            // Eleven samples are taken along a, at t = 0, 0.1 … 1. When the true closest point
            // lies between samples, the reported gap can be larger than the real one.
            int sampleCount = 10; // uniform sampling gives good coverage for trays
            for (int i = 0; i <= sampleCount; i++)
            {
                double t = (double)i / sampleCount;
                XYZ pA = a.Evaluate(t, true);
                if (pA == null) continue;

                try
                {
                    var proj = b.Project(pA);
                    if (proj == null || proj.XYZPoint == null) continue;
                    XYZ pB = proj.XYZPoint;

                    double d = pA.DistanceTo(pB);
                    if (d < minDist)
                    {
                        minDist = d;
                        bestA = pA;
                        bestB = pB;
                    }
                }
                catch
                {
                    // ignore projection failures and continue with other samples
                }
            }

            // Fallback: if projection isn't helpful, use the closest endpoints.
            if (bestA == null || bestB == null)
            {
                // This is used only when every projection onto b failed.
                FindClosestConnectionPoints(a, b, out bestA, out bestB);
            }

            aPoint = bestA;
            bPoint = bestB;
        }

        private Dictionary<string, List<Element>> BuildRacewayIndex(Document doc)
        {
            var dict = new Dictionary<string, List<Element>>(StringComparer.OrdinalIgnoreCase);

            BuiltInCategory[] cats =
            {
                // Conduit
                BuiltInCategory.OST_Conduit,
                // Cable Tray
                BuiltInCategory.OST_CableTray
            };

            foreach (var cat in cats)
            {
                var col = new FilteredElementCollector(doc)
                    .OfCategory(cat)
                    .WhereElementIsNotElementType()
                    .ToElements();

                foreach (var e in col)
                {
                    var p = e.LookupParameter(RacewayParamName);
                    // Raceway No must use String storage; other storage is not indexed.
                    if (p == null || p.StorageType != StorageType.String)
                        continue;

                    string val = p.AsString();
                    if (string.IsNullOrWhiteSpace(val))
                        continue;

                    // NormalizeId makes "RD-239", "rd 239" and "RD239" collide on the key "RD239".
                    string key = NormalizeId(val);

                    if (!dict.TryGetValue(key, out var list))
                    {
                        list = new List<Element>();
                        dict[key] = list;
                    }
                    list.Add(e);
                }
            }

            return dict;
        }

        /// <summary>
        /// Resolves "Via" string (e.g. "RD82, RD236, RD237") to raceway elements in order.
        /// If the same raceway number appears more than once, both tray (Ladder Tray) and conduit elements are included.
        /// Missing via IDs are reported in missingVias.
        /// </summary>
        private List<Element> ResolveViaElements(Document doc, Dictionary<string, List<Element>> index, string viaStr, out List<string> missingVias)
        {
            var result = new List<Element>();
            missingVias = new List<string>();
            if (string.IsNullOrWhiteSpace(viaStr))
                return result;

            var tokens = viaStr.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string token in tokens)
            {
                string id = token.Trim();
                if (id.Length == 0) continue;
                string key = NormalizeId(id);

                // All trays for this Via come first, then only the first conduit. Each becomes its
                // own step in ComputeCableLength's ordered path.
                if (index.TryGetValue(key, out var listAtId) && listAtId != null && listAtId.Count > 0)
                {
                    // For this Via ID, add all CABLE TRAY elements and the first CONDUIT element (if present)
                    var cableTrays = new List<Element>();
                    Element conduit = null;
                    foreach (var el in listAtId)
                    {
                        var cat = el.Category;
                        if (cat == null) continue;
                        int catId = cat.Id.IntegerValue;
                        if (catId == (int)BuiltInCategory.OST_CableTray)
                            cableTrays.Add(el);
                        else if (catId == (int)BuiltInCategory.OST_Conduit && conduit == null)
                            conduit = el;
                    }
                    if (cableTrays.Count > 0)
                        result.AddRange(cableTrays);
                    if (conduit != null)
                        result.Add(conduit);
                }
                else
                {
                    // The trimmed original text is reported, not the normalized key.
                    missingVias.Add(id);
                }
            }

            return result;
        }

        private string NormalizeId(string s)
        {
            if (string.IsNullOrWhiteSpace(s)) return "";
            // Only letters and digits survive, in upper case. Example: "MDBM-2-L&S-01" becomes
            // "MDBM2LS01".
            s = s.Trim().ToUpperInvariant();
            var chars = new List<char>(s.Length);
            foreach (char ch in s)
            {
                if (char.IsLetterOrDigit(ch))
                    chars.Add(ch);
            }
            return new string(chars.ToArray());
        }

        // One ID is the other with extra characters after it (e.g. "MDBM-2-L&S-01 EDP")
        private static bool SharesLeadingPart(string a, string b)
            => a.StartsWith(b, StringComparison.Ordinal) || b.StartsWith(a, StringComparison.Ordinal);

        /// <summary>
        /// Finds the element for From ID or To ID (e.g. Element ID or Panel Name). Tries Element ID first, then Panel Name, then Name/Mark.
        /// </summary>
        private Element FindEndpointElement(Document doc, string idStr)
        {
            if (string.IsNullOrWhiteSpace(idStr)) return null;
            idStr = idStr.Trim();

            // Try Element ID first (e.g. "12345")
            if (long.TryParse(idStr, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.InvariantCulture, out long idVal))
            {
                try
                {
                    // Numeric text is tried as an element id first. A purely numeric panel name
                    // that equals an existing id resolves to that element instead.
                    Element el = doc.GetElement(new ElementId(idVal));
                    if (el != null) return el;
                }
                catch { }
            }

            // Try Panel Name (common lighting panel / equipment name) — try exact and normalized
            string[] paramNames = { "Panel Name", "Panel", "Name", "Mark" };
            var panelCol = new FilteredElementCollector(doc)
                .OfCategory(BuiltInCategory.OST_ElectricalEquipment)
                .WhereElementIsNotElementType()
                .ToElements();

            string normalized = NormalizeId(idStr);

            // First pass: exact match (case-insensitive) or exact normalized match
            foreach (var e in panelCol)
            {
                foreach (string pn in paramNames)
                {
                    var p = e.LookupParameter(pn);
                    if (p == null || p.StorageType != StorageType.String) continue;
                    string val = p.AsString();
                    if (string.IsNullOrWhiteSpace(val)) continue;
                    // Within one element, the parameter order Panel Name, Panel, Name, Mark
                    // decides which match is tried first. Across elements, collector order
                    // decides.
                    if (string.Equals(val.Trim(), idStr, StringComparison.OrdinalIgnoreCase))
                        return e;
                    string normVal = NormalizeId(val);
                    if (string.Equals(normVal, normalized, StringComparison.OrdinalIgnoreCase))
                        return e;
                }
            }

            // Second pass: leading-part match (excel has extra chars e.g. "MDBM-2-L&S-01 EDP")
            foreach (var e in panelCol)
            {
                foreach (string pn in paramNames)
                {
                    var p = e.LookupParameter(pn);
                    if (p == null || p.StorageType != StorageType.String) continue;
                    string val = p.AsString();
                    if (string.IsNullOrWhiteSpace(val)) continue;
                    string normVal = NormalizeId(val);
                    if (normVal.Length == 0 || normalized.Length == 0) continue;
                    // A prefix in either direction matches, and the first element in collector
                    // order wins. A short value that is a prefix of the ID can therefore match
                    // before a closer one.
                    if (SharesLeadingPart(normVal, normalized))
                        return e;
                }
            }

            // Try from/to ID on any element (generic: Panel Name, Name, Mark, or Tag)
            if (normalized.Length == 0) return null;
            string[] nameParams = { "Panel Name", "Panel", "Name", "Mark", "Tag" };
            // This collects every non-type element in the document on each call, which happens for
            // both From and To on every row that reaches here.
            var allCol = new FilteredElementCollector(doc).WhereElementIsNotElementType().ToElements();
            foreach (var e in allCol)
            {
                foreach (string pn in nameParams)
                {
                    var p = e.LookupParameter(pn);
                    if (p == null || p.StorageType != StorageType.String) continue;
                    string val = p.AsString();
                    if (string.IsNullOrWhiteSpace(val)) continue;
                    string normVal = NormalizeId(val);
                    if (string.Equals(normVal, normalized, StringComparison.OrdinalIgnoreCase))
                        return e;
                }
            }
            // The prefix pass runs only after no exact normalized match was found anywhere in the
            // document.
            foreach (var e in allCol)
            {
                foreach (string pn in nameParams)
                {
                    var p = e.LookupParameter(pn);
                    if (p == null || p.StorageType != StorageType.String) continue;
                    string val = p.AsString();
                    if (string.IsNullOrWhiteSpace(val)) continue;
                    string normVal = NormalizeId(val);
                    if (normVal.Length == 0) continue;
                    if (SharesLeadingPart(normVal, normalized))
                        return e;
                }
            }

            return null;
        }
    }
}
