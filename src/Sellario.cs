/*
 * Sizes and lays out luminaires for a room by the lumen method and saves the result as a PNG
 * report, running as a Revit external command. Execute drives the flow: the user picks curve
 * elements, BuildOrderedBoundary chains them into one polygon, and the shoelace area times the
 * target lux gives the lumens required. Candela values parsed from a chosen IES file give the
 * output per luminaire. The resulting count is spread on a grid inside the polygon, illuminance is
 * summed on a 1 m working-plane grid, and GenerateReportImage draws the figures and a false-colour
 * plan. Geometry stays in Revit internal units and is converted to metres only for area, distances
 * and heights.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Autodesk.Revit.DB;
using Color = System.Drawing.Color;
using Form = System.Windows.Forms.Form;
using TextBox = System.Windows.Forms.TextBox;

namespace ValteVex
{
    /// <summary>
    /// Command entry class; the shown code only reads the model and writes an image file, so it
    /// opens no transaction.
    /// </summary>
    [Transaction(TransactionMode.Manual)]
    public class SellarioIESLightingDesigner : IExternalCommand
    {
        const double WORK_PLANE_M = 0.8;
        /// <summary>
        /// Used twice: it reduces the per-luminaire lumens when counting fittings, and it scales
        /// every computed point illuminance.
        /// </summary>
        const double MAINTENANCE_FACTOR = 0.8;
        /// <summary>
        /// Counts above this make Execute stop and explain, rather than lay out the grid.
        /// </summary>
        const int MAX_LUMINAIRES = 200;

        public Result Execute(ExternalCommandData commandData, ref string message, ElementSet elements)
        {
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;

            try
            {
                // Only CurveElements pass the filter; pressing Esc during the pick raises Revit's
                // OperationCanceledException, which is caught below as a cancel.
                IList<Reference> refs = uiDoc.Selection.PickObjects(
                    ObjectType.Element,
                    new CurveOnlyFilter(),
                    "Select CLOSED room boundary");

                List<XYZ> boundary = BuildOrderedBoundary(doc, refs);
                double area = CalculateAreaSqM(boundary);
                // A degenerate or open pick can give near-zero area, and that would make every
                // later figure meaningless.
                if (area < 0.1) throw new Exception("Computed area is too small.");

                using InputDialog dlg = new InputDialog();
                if (dlg.ShowDialog() != DialogResult.OK) return Result.Cancelled;

                string ies = AskIES();
                IESData data = IESParser.Parse(ies);
                if (data.TotalLumens <= 0) throw new Exception("IES file has invalid lumen data.");

                double UF = CalculateUtilisationFactor(dlg.MountHeight);
                double requiredLumen = dlg.TargetLux * area;
                double achievedPerLamp = data.TotalLumens * UF * MAINTENANCE_FACTOR;

                // Worked example: 20 m² at 300 lux needs 6000 lm; an average of 300 cd gives
                // 1884.96 lm, times UF 0.55 (3 m mount) and 0.8 gives 829.38 lm, so qty =
                // ceil(7.23) = 8.
                int qty = (int)Math.Ceiling(requiredLumen / achievedPerLamp);
                // A target of zero or below gives a quotient of zero or less, so at least one
                // luminaire is always placed.
                if (qty < 1) qty = 1;

                if (qty > MAX_LUMINAIRES)
                {
                    TaskDialog.Show(
                        "Sellario – Design Not Achievable",
                        "Lumen method check failed.\n\n" +
                        $"Area              : {area:F2} m²\n" +
                        $"Target illuminance: {dlg.TargetLux} lux\n" +
                        $"Luminaire output  : {data.TotalLumens:F0} lm\n\n" +
                        "Use higher output luminaire\nor reduce target lux.");
                    return Result.Cancelled;
                }

                List<XYZ> lights = GenerateLightGrid(boundary, qty, dlg.MountHeight);
                List<LuxPoint> lux = CalculateLuxGrid(boundary, lights, data);

                // If no 1 m grid point lies inside the room the list is empty, Average throws, and
                // the general handler reports the message.
                double avg = lux.Average(p => p.Lux);
                double min = lux.Min(p => p.Lux);
                double max = lux.Max(p => p.Lux);

                using SaveFileDialog sfd = new SaveFileDialog
                {
                    Filter = "PNG Image (*.png)|*.png",
                    FileName = "Sellario_Lighting_Report.png"
                };

                if (sfd.ShowDialog() != DialogResult.OK) return Result.Cancelled;

                // The bitmap is owned and disposed here, after it is saved.
                using (Bitmap img = GenerateReportImage(
                    boundary, lux, area, dlg, Path.GetFileName(ies),
                    data.TotalLumens, UF, qty,
                    avg, min, max))
                    img.Save(sfd.FileName, ImageFormat.Png);
                TaskDialog.Show("Sellario", "Lighting calculation completed successfully.");

                return Result.Succeeded;
            }
            catch (Autodesk.Revit.Exceptions.OperationCanceledException)
            {
                return Result.Cancelled;
            }
            catch (Exception ex)
            {
                TaskDialog.Show("Sellario Error", ex.Message);
                return Result.Failed;
            }
        }

        // ======================== REPORT =========================

        static Bitmap GenerateReportImage(
            List<XYZ> boundary,
            List<LuxPoint> lux,
            double area,
            InputDialog dlg,
            string iesFile,
            double lumens,
            double UF,
            int qty,
            double avg,
            double min,
            double max)
        {
            // Fixed canvas: the text block fills the left side, and the plan is drawn from pixel x
            // 900 with the legend near the bottom.
            int W = 1800, H = 1100;
            Bitmap bmp = new Bitmap(W, H);

            using (Graphics g = Graphics.FromImage(bmp))
            {
                g.Clear(Color.White);

                using (Font title = new Font("Arial", 22, FontStyle.Bold))
                    g.DrawString("SELLARIO – LIGHTING CALCULATION REPORT (LUMEN METHOD)", title, Brushes.Black, 40, 30);

                // Each DrawKV call advances y by 24, so the eight input rows end at y 302 and a 10
                // px gap separates the result rows.
                int y = 110;
                DrawKV(g, "Area", $"{area:F2} m²", ref y);
                DrawKV(g, "Target Lux", dlg.TargetLux.ToString(), ref y);
                DrawKV(g, "Mount Height", $"{dlg.MountHeight:F2} m", ref y);
                DrawKV(g, "Working Plane", $"{WORK_PLANE_M:F2} m", ref y);
                DrawKV(g, "Maintenance Factor", MAINTENANCE_FACTOR.ToString("F2"), ref y);
                DrawKV(g, "Utilisation Factor", UF.ToString("F2"), ref y);
                DrawKV(g, "Luminaire Lumens", $"{lumens:F0} lm", ref y);
                DrawKV(g, "IES File", iesFile, ref y);

                y += 10;
                DrawKV(g, "Luminaires", qty.ToString(), ref y);
                DrawKV(g, "Average Lux", avg.ToString("F1"), ref y);
                DrawKV(g, "Minimum Lux", min.ToString("F1"), ref y);
                DrawKV(g, "Maximum Lux", max.ToString("F1"), ref y);
                // Uniformity is min/avg; for example, min 180 and avg 300 show 0.60.
                DrawKV(g, "Uniformity (U₀)", (min / avg).ToString("F2"), ref y);

                DrawFalseColourPlan(g, boundary, lux, dlg.TargetLux);
                DrawLegend(g, 1000, 950);
            }
            return bmp;
        }

        // ======================== PLAN DRAW =========================

        static void DrawFalseColourPlan(
            Graphics g,
            List<XYZ> boundary,
            List<LuxPoint> pts,
            double target)
        {
            // O and B are the pixel origin of the plan, and S is both the pixels per internal
            // length unit and the dot size.
            int O = 900, B = 140, S = 10;

            // The plan is shifted so the lowest lux-point X and Y sit at the origin; the boundary
            // is drawn with the same shift, so both layers line up.
            double minX = pts.Min(p => p.Point.X);
            double minY = pts.Min(p => p.Point.Y);

            foreach (var p in pts)
            {
                int x = O + (int)((p.Point.X - minX) * S);
                // Image y grows downward, so larger plan Y values are drawn lower on the page.
                int y = B + (int)((p.Point.Y - minY) * S);
                using (Brush b = new SolidBrush(FalseColour(p.Lux, target)))
                    g.FillEllipse(b, x, y, S, S);
            }

            for (int i = 0; i < boundary.Count; i++)
            {
                XYZ a = boundary[i];
                // The modulo joins the last vertex back to the first to close the outline.
                XYZ c = boundary[(i + 1) % boundary.Count];
                g.DrawLine(Pens.Black,
                    O + (float)((a.X - minX) * S),
                    B + (float)((a.Y - minY) * S),
                    O + (float)((c.X - minX) * S),
                    B + (float)((c.Y - minY) * S));
            }
        }

        // ======================== LIGHTING =========================

        static List<LuxPoint> CalculateLuxGrid(
            List<XYZ> boundary,
            List<XYZ> lights,
            IESData ies)
        {
            BoundingBoxXYZ bb = new BoundingBoxXYZ
            {
                Min = new XYZ(boundary.Min(p => p.X), boundary.Min(p => p.Y), 0),
                Max = new XYZ(boundary.Max(p => p.X), boundary.Max(p => p.Y), 0)
            };

            // Sample spacing and working-plane height are converted from metres into Revit
            // internal units, so that they match the boundary coordinates.
            double step = UnitUtils.ConvertToInternalUnits(1.0, UnitTypeId.Meters);
            double z = UnitUtils.ConvertToInternalUnits(WORK_PLANE_M, UnitTypeId.Meters);

            List<LuxPoint> result = new List<LuxPoint>();

            // Both loops include the max edge and start at the bounding-box minimum; points
            // outside the polygon (tested in plan at z 0) are skipped.
            for (double x = bb.Min.X; x <= bb.Max.X; x += step)
            {
                for (double y = bb.Min.Y; y <= bb.Max.Y; y += step)
                {
                    if (!IsInside(boundary, new XYZ(x, y, 0))) continue;
                    XYZ w = new XYZ(x, y, z);
                    double lux = 0;

                    foreach (XYZ l in lights)
                    {
                        double d = l.DistanceTo(w);
                        if (d <= 0) continue;

                        // The cosine of incidence is the vertical drop over the distance, clamped
                        // to zero for a light below the working plane.
                        double cosA = Math.Max(0, (l.Z - w.Z) / d);
                        // Every direction uses the file's mean candela, so the light
                        // distribution's shape does not affect the result.
                        double I = ies.AverageCandela;

                        double dm = UnitUtils.ConvertFromInternalUnits(d, UnitTypeId.Meters);
                        // Inverse-square law in metres: 300 cd at 2 m straight overhead adds 300 /
                        // 4 × 1 = 75 lux.
                        lux += (I / (dm * dm)) * cosA;
                    }

                    result.Add(new LuxPoint
                    {
                        Point = new XYZ(x, y, 0),
                        Lux = lux * MAINTENANCE_FACTOR
                    });
                }
            }
            return result;
        }

        // ======================== GEOMETRY =========================

        static List<XYZ> BuildOrderedBoundary(Document doc, IList<Reference> refs)
        {
            List<Curve> curves = new List<Curve>();
            foreach (Reference r in refs)
                if (doc.GetElement(r) is CurveElement ce && ce.GeometryCurve != null)
                    curves.Add(ce.GeometryCurve);

            List<XYZ> pts = new List<XYZ>();
            while (curves.Count > 0)
            {
                // Next the curve with an end nearest the loop's last point, followed from that end
                XYZ last = pts.Count > 0 ? pts[pts.Count - 1] : curves[0].GetEndPoint(0);
                // OrderBy is stable, so on the first pass curves[0] wins even if another curve
                // shares its start point at distance zero.
                Curve c = curves.OrderBy(k => Math.Min(last.DistanceTo(k.GetEndPoint(0)), last.DistanceTo(k.GetEndPoint(1)))).First();
                curves.Remove(c);
                IList<XYZ> seg = c.Tessellate();
                // Tessellate runs from end 0 to end 1, so the points are reversed when end 1 joins
                // the loop; shared joint points repeat, which adds nothing to the shoelace sum.
                pts.AddRange(last.DistanceTo(c.GetEndPoint(0)) <= last.DistanceTo(c.GetEndPoint(1)) ? seg : seg.Reverse());
            }

            return pts;
        }

        static double CalculateAreaSqM(List<XYZ> pts)
        {
            double sum = 0;
            for (int i = 0; i < pts.Count; i++)
            {
                XYZ a = pts[i];
                XYZ b = pts[(i + 1) % pts.Count];
                // Shoelace term; taking the absolute value below makes the result independent of
                // loop direction.
                sum += a.X * b.Y - b.X * a.Y;
            }
            double internalArea = Math.Abs(sum) * 0.5;
            // Internal area is in square feet; for example, a 10 × 10 ft square gives 100 and
            // converts to 9.29 m².
            return UnitUtils.ConvertFromInternalUnits(
                internalArea,
                UnitTypeId.SquareMeters);
        }
        static List<XYZ> GenerateLightGrid(List<XYZ> b, int q, double h)
        {
            BoundingBoxXYZ bb = new BoundingBoxXYZ
            {
                Min = new XYZ(b.Min(p => p.X), b.Min(p => p.Y), 0),
                Max = new XYZ(b.Max(p => p.X), b.Max(p => p.Y), 0)
            };

            // The grid starts as the smallest square with at least q cells; for example, q 8 gives
            // 3 × 3.
            int n = (int)Math.Ceiling(Math.Sqrt(q));
            double zh = UnitUtils.ConvertToInternalUnits(h, UnitTypeId.Meters);

            List<XYZ> res = new List<XYZ>();
            // A finer grid until q of its points lie inside the room
            for (; res.Count < q; n++)
            {
                res.Clear();
                for (int i = 0; i < n; i++)
                    for (int j = 0; j < n && res.Count < q; j++)
                    {
                        // Cell centres sit at (i + 0.5)/n of the box; filling runs column by
                        // column and stops at q, so the last column may be partial.
                        XYZ p = new XYZ(
                            bb.Min.X + (bb.Max.X - bb.Min.X) * (i + 0.5) / n,
                            bb.Min.Y + (bb.Max.Y - bb.Min.Y) * (j + 0.5) / n,
                            zh);
                        // In an L-shaped room some centres fall outside; the outer loop then
                        // retries with n + 1 until q points fit.
                        if (IsInside(b, p)) res.Add(p);
                    }
            }
            return res;
        }

        // In plan, p lies inside the boundary loop or on it (crossing count)
        static bool IsInside(List<XYZ> loop, XYZ p)
        {
            bool inside = false;
            for (int i = 0, k = loop.Count - 1; i < loop.Count; k = i++)
            {
                XYZ a = loop[i], c = loop[k];
                // A zero cross product means p is collinear with the edge, and the product tests
                // confine p between its ends, so points on the boundary count as inside.
                if (Math.Abs((c.X - a.X) * (p.Y - a.Y) - (c.Y - a.Y) * (p.X - a.X)) < 1e-6
                    && (p.X - a.X) * (p.X - c.X) <= 1e-9 && (p.Y - a.Y) * (p.Y - c.Y) <= 1e-9)
                    return true;
                // Ray cast toward +X; the division runs only when the edge straddles p.Y, so c.Y −
                // a.Y is never zero there.
                if ((a.Y > p.Y) != (c.Y > p.Y) && p.X < (c.X - a.X) * (p.Y - a.Y) / (c.Y - a.Y) + a.X)
                    inside = !inside;
            }
            return inside;
        }

        // ======================== UTILITIES =========================

        static double CalculateUtilisationFactor(double mountHeight)
        {
            // Stepped utilisation factor by mounting height in metres: for example, 3 m falls in
            // the 2.5–4.0 band and gives 0.55.
            if (mountHeight <= 2.5) return 0.50;
            if (mountHeight <= 4.0) return 0.55;
            if (mountHeight <= 6.0) return 0.60;
            return 0.65;
        }

        static string AskIES()
        {
            using OpenFileDialog ofd = new OpenFileDialog { Filter = "IES Files (*.ies)|*.ies" };
            // Cancelling the file dialog aborts the command through the error handler, not as a
            // Cancelled result.
            if (ofd.ShowDialog() != DialogResult.OK)
                throw new Exception("IES file selection is mandatory.");
            return ofd.FileName;
        }

        static void DrawKV(Graphics g, string k, string v, ref int y)
        {
            using (Font bold = new Font("Arial", 11, FontStyle.Bold))
                g.DrawString(k, bold, Brushes.Black, 60, y);
            using (Font font = new Font("Arial", 11))
                g.DrawString(v, font, Brushes.Black, 300, y);
            // Row height is fixed; long values are not wrapped.
            y += 24;
        }

        static void DrawLegend(Graphics g, int x, int y)
        {
            // The labels match FalseColour's bands as fractions of the target lux.
            DrawLegendBox(g, x, y, Color.Red, "< 0.5 ×");
            DrawLegendBox(g, x + 160, y, Color.Yellow, "0.5 – 0.8");
            DrawLegendBox(g, x + 320, y, Color.Green, "0.8 – 1.0");
            DrawLegendBox(g, x + 480, y, Color.Cyan, "> 1.0");
        }

        static void DrawLegendBox(Graphics g, int x, int y, Color c, string t)
        {
            using (Brush b = new SolidBrush(c))
                g.FillRectangle(b, x, y, 30, 18);
            using (Font font = new Font("Arial", 10))
                g.DrawString(t, font, Brushes.Black, x + 40, y);
        }

        static Color FalseColour(double lux, double target)
        {
            // Thresholds are relative to the target; at 300 lux, 149 is red, 200 yellow, 260 green
            // and 300 or more cyan.
            if (lux < target * 0.5) return Color.Red;
            if (lux < target * 0.8) return Color.Yellow;
            if (lux < target) return Color.Green;
            return Color.Cyan;
        }

        // ======================== CLASSES =========================

        class IESData
        {
            public List<double> Candelas = new List<double>();
            /// <summary>
            /// An empty list yields zero, so TotalLumens is zero and Execute rejects the file.
            /// </summary>
            public double AverageCandela => Candelas.Count == 0 ? 0 : Candelas.Average();
            /// <summary>
            /// Output is taken as the mean intensity over a solid angle of 2π; for example, 300 cd
            /// gives 1884.96 lm.
            /// </summary>
            public double TotalLumens => AverageCandela * 2 * Math.PI;
        }

        class IESParser
        {
            public static IESData Parse(string path)
            {
                IESData d = new IESData();
                // The numbers follow the TILT= line: lamps, lumens, candela multiplier, vertical and horizontal
                // angle counts and 8 more header values, then both angle lists, then the candela values.
                List<double> n = new List<double>();
                string tilt = null;
                // Splitting on whitespace only, so tokens before the TILT= token, such as keyword
                // lines, are never collected.
                foreach (string t in File.ReadAllText(path)
                    .Split(new[] { ' ', '\n', '\r', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (t.StartsWith("TILT=")) tilt = t;
                    else if (tilt != null && double.TryParse(t, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double v))
                        n.Add(v);
                }
                // TILT=INCLUDE puts its geometry, pair count and the pairs first
                if (tilt == "TILT=INCLUDE") n = n.Skip(2 + 2 * (int)n.ElementAtOrDefault(1)).ToList();
                // ElementAtOrDefault returns 0 for a short file, leaving the candela list empty
                // instead of throwing.
                int vertical = (int)n.ElementAtOrDefault(3), horizontal = (int)n.ElementAtOrDefault(4);
                // Skipping 13 header values plus both angle lists lands on the first candela, and
                // every value is scaled by the multiplier at n[2].
                d.Candelas.AddRange(n.Skip(13 + vertical + horizontal).Take(vertical * horizontal).Select(c => c * n[2]));
                return d;
            }
        }

        class LuxPoint
        {
            public XYZ Point;
            public double Lux;
        }
    }

    // ======================== SELECTION FILTER =========================

    class CurveOnlyFilter : ISelectionFilter
    {
        public bool AllowElement(Element e) => e is CurveElement;
        /// <summary>
        /// Every reference on an allowed element is accepted.
        /// </summary>
        public bool AllowReference(Reference r, XYZ p) => true;
    }

    // ======================== INPUT DIALOG =========================

    class InputDialog : Form
    {
        public double TargetLux { get; private set; }
        public double MountHeight { get; private set; }

        public InputDialog()
        {
            Text = "Lighting Inputs";
            Width = 260;
            Height = 180;

            // The defaults of 300 lux and 3 m let the user accept a typical design directly.
            TextBox lux = new TextBox { Left = 20, Top = 40, Width = 200, Text = "300" };
            TextBox h = new TextBox { Left = 20, Top = 95, Width = 200, Text = "3" };

            Controls.Add(new Label { Text = "Target Lux", Left = 20, Top = 20 });
            Controls.Add(lux);
            Controls.Add(new Label { Text = "Mount Height (m)", Left = 20, Top = 75 });
            Controls.Add(h);

            Button ok = new Button { Text = "Design", Left = 90, Top = 125 };
            ok.Click += (a, b) =>
            {
                // Parsing uses the current culture, so the decimal separator follows the user's
                // regional settings.
                if (!double.TryParse(lux.Text, out double targetLux) || !double.TryParse(h.Text, out double mountHeight))
                {
                    TaskDialog.Show("Sellario Error", "Target lux and mount height must be numbers.");
                    // On bad input the form stays open for correction, and its properties keep
                    // their previous values.
                    return;
                }
                TargetLux = targetLux;
                MountHeight = mountHeight;
                // Setting OK is what Execute checks after ShowDialog returns.
                DialogResult = DialogResult.OK;
                Close();
            };
            Controls.Add(ok);
        }
    }
}
