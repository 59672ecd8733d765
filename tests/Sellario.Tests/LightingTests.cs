/*
 * Runs the IES lighting designer command end to end against a sample Revit model, with its dialogs
 * answered by scripted steps. Each step pairs a window title with an action on that form, and
 * Design runs the command with a set of picked line ids and returns its result with the text of
 * the messages shown. Lamp files and PNG reports are written to a fresh temporary folder. The
 * tests cover a successful report, the failure and cancel messages, and an L-shaped room whose
 * lights and plan must stay inside its boundary.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ValteVex;
using Xunit;

namespace Sellario.Tests
{
    public class LightingTests
    {
        static readonly long[] RoomLines = { 1001, 1002, 1003, 1004 };
        /// <summary>
        /// One metre in Revit internal units (feet). Coordinates in metres are multiplied by it
        /// before they reach the model.
        /// </summary>
        static readonly double M = UnitUtils.ConvertToInternalUnits(1, UnitTypeId.Meters);
        const string Lamp = "IESNA:LM-63-2002\n[TEST] 12345\nTILT=NONE\n1 1000 1 3 1 1 2 0.6 0.6 0\n1 1 40\n0 45 90\n0\n300 200 0\n";
        /// <summary>
        /// xUnit creates a new instance for each test, so every test gets its own model.
        /// </summary>
        readonly Document doc = RevitHost.SampleModel.Build();
        /// <summary>
        /// The Guid makes the folder unique to each test instance, so report and lamp files never
        /// collide between tests.
        /// </summary>
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "sellario-light-" + Guid.NewGuid())).FullName;

        string Ies(string content)
        {
            // The name is fixed, so each call overwrites the lamp written before it.
            string path = Path.Combine(folder, "lamp.ies");
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Types the target lux into the form's first input and presses Design.
        /// </summary>
        static (string, Action<Form>) Inputs(string lux) => ("Lighting Inputs", f =>
        {
            Dialogs.Type(f, 0, lux);
            Dialogs.Click(f, "Design");
        });

        (Result, string) Design(long[] picks, params (string, Action<Form>)[] steps)
        {
            using (var dialogs = new Dialogs(steps))
            {
                var result = Dialogs.Run(new SellarioIESLightingDesigner(), doc, picks);
                // Shown is read while the dialogs object is still alive, before the using block
                // disposes it.
                return (result, dialogs.Shown);
            }
        }

        [Fact]
        public void RoomBoundaryGivesTheReportPng()
        {
            string png = Path.Combine(folder, "report.png");
            var (result, shown) = Design(RoomLines,
                Inputs("300"),
                ("Open", Dialogs.ChooseFile(Ies(Lamp), "Open")),
                ("Save As", Dialogs.ChooseFile(png, "Save")));

            Assert.Equal(Result.Succeeded, result);
            Assert.Contains("Sellario: Lighting calculation completed successfully.", shown);
            using (var image = Image.FromFile(png))
                Assert.Equal(new Size(1800, 1100), image.Size);
        }

        [Fact]
        public void ErrorPathsOfTheDesign()
        {
            // A single line encloses no area, so the command stops before any dialog and needs no
            // steps.
            var (tooSmall, shown) = Design(new long[] { 1001 });
            Assert.Equal(Result.Failed, tooSmall);
            Assert.Contains("Sellario Error: Computed area is too small.", shown);

            Form inputs = null;
            // The first step enters text that is not a number and triggers the error. The second
            // step handles the inputs form when it is shown again: it keeps that form and closes
            // it, so the command ends as Cancelled.
            var (notANumber, notANumberShown) = Design(RoomLines, Inputs("abc"), ("Lighting Inputs", f => { inputs = f; f.Close(); }));
            Assert.Equal(Result.Cancelled, notANumber);
            Assert.Contains("Sellario Error: Target lux and mount height must be numbers.", notANumberShown);
            // Closing the form must also dispose it.
            Assert.True(inputs.IsDisposed);

            var (noLumens, noLumensShown) = Design(RoomLines, Inputs("300"),
                ("Open", Dialogs.ChooseFile(Ies("IESNA:LM-63-2002\nTILT=NONE\n"), "Open")));
            Assert.Equal(Result.Failed, noLumens);
            Assert.Contains("IES file has invalid lumen data.", noLumensShown);

            // A target of 100000 lux cannot be met with this lamp, so the command reports the
            // lumen check and cancels.
            var (tooMany, tooManyShown) = Design(RoomLines, Inputs("100000"),
                ("Open", Dialogs.ChooseFile(Ies(Lamp), "Open")));
            Assert.Equal(Result.Cancelled, tooMany);
            Assert.Contains("Sellario – Design Not Achievable: Lumen method check failed.", tooManyShown);
            Assert.Contains("Area              : 80.00 m²", tooManyShown);
            // Only the candela values count: (300 + 200 + 0) / 3 cd x 2π.
            Assert.Contains("Luminaire output  : 1047 lm", tooManyShown);
        }

        /// <summary>An L-shaped room, 10 m x 8 m less its 5 m x 4 m corner, its lines picked out of order and drawn both ways.</summary>
        long[] LRoom()
        {
            // Each tuple is (x1, y1, x2, y2) in metres.
            var ends = new[] { (5, 4, 10, 4), (0, 0, 10, 0), (5, 8, 0, 8), (10, 4, 10, 0), (0, 0, 0, 8), (5, 8, 5, 4) };
            // Model curves can only be created inside an open transaction.
            using (var t = new Transaction(doc, "room"))
            {
                t.Start();
                var ids = ends.Select(e => new ModelCurve(doc, Line.CreateBound(new XYZ(e.Item1, e.Item2, 0) * M, new XYZ(e.Item3, e.Item4, 0) * M)).Id.Value).ToArray();
                t.Commit();
                return ids;
            }
        }

        [Fact]
        public void NonRectangularRoomIsDesignedInsideItsBoundary()
        {
            long[] lRoom = LRoom();
            // The unreachable target is used only to get the report that prints the area: 80 m²
            // less the 20 m² corner gives 60 m².
            var (_, shown) = Design(lRoom, Inputs("100000"), ("Open", Dialogs.ChooseFile(Ies(Lamp), "Open")));
            Assert.Contains("Area              : 60.00 m²", shown);

            string png = Path.Combine(folder, "report.png");
            var (result, _) = Design(lRoom, Inputs("300"),
                ("Open", Dialogs.ChooseFile(Ies(Lamp), "Open")), ("Save As", Dialogs.ChooseFile(png, "Save")));
            Assert.Equal(Result.Succeeded, result);
            using (var image = new Bitmap(png))
            {
                // The plan draws a point a foot in 10 px from (900, 140): (2 m, 2 m) is in the room, (8 m, 6 m) is not.
                Assert.NotEqual(Color.White.ToArgb(), image.GetPixel(900 + 66 + 5, 140 + 66 + 5).ToArgb());
                // For (8 m, 6 m): 8 m ≈ 26.2 ft, or 262 px, and 6 m ≈ 19.7 ft, or 197 px, so this
                // pixel falls in the cut-away corner.
                Assert.Equal(Color.White.ToArgb(), image.GetPixel(900 + 262 + 5, 140 + 197 + 5).ToArgb());
            }

            var room = new[] { (0, 0), (10, 0), (10, 4), (5, 4), (5, 8), (0, 8) }.Select(p => new XYZ(p.Item1, p.Item2, 0) * M).ToList();
            // The grid method is private and static, so it is reached through reflection with the
            // polygon, a count of 9 and 3.0.
            var lights = (List<XYZ>)typeof(SellarioIESLightingDesigner).GetMethod("GenerateLightGrid", BindingFlags.NonPublic | BindingFlags.Static)
                .Invoke(null, new object[] { room, 9, 3.0 });
            Assert.Equal(9, lights.Count);
            // No light may fall in the missing corner where x > 5 m and y > 4 m.
            Assert.DoesNotContain(lights, l => l.X > 5 * M && l.Y > 4 * M);
        }
    }
}
