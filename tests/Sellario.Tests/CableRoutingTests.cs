/*
 * Checks two cable commands against the sample model. The preview tests run
 * CableRoutePreviewCommand through Dialogs, scripting the "Cable VIA Input" dialog with a VIA
 * list, and check the returned Result and the text the run showed. Some cases first add raceways,
 * parameters or a new active view inside their own transactions. The row tests call
 * CableLengthFromExcelCommand's private methods by reflection in sequence: index the raceways,
 * find both endpoints, resolve the VIAs, compute the length, then collect gap remarks. Lengths
 * come back in feet and are converted to metres for the assertions.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ValteVex;
using Xunit;

namespace Sellario.Tests
{
    public class CableRoutingTests
    {
        /// <summary>
        /// xUnit makes a new class instance for every test, so each test starts from a freshly
        /// built sample model and the transactions below never carry over into other tests.
        /// </summary>
        readonly Document doc = RevitHost.SampleModel.Build();

        (Result, string) Preview(string via)
        {
            // A null VIA scripts no dialog step at all; otherwise the one step types the VIA text
            // into field 0 of that dialog and presses OK.
            var steps = via == null ? new (string, Action<Form>)[0] : new[] { ("Cable VIA Input", (Action<Form>)(f =>
            {
                Dialogs.Type(f, 0, via);
                Dialogs.Click(f, "OK");
            })) };
            // The tuple is built inside the using, so Shown is read before the Dialogs object is
            // disposed.
            using (var dialogs = new Dialogs(steps))
                return (Dialogs.Run(new CableRoutePreviewCommand(), doc), dialogs.Shown);
        }

        [Fact]
        public void RoutePreviewDrawsTheChainAndShowsItsLength()
        {
            var (result, shown) = Preview("RD1, TR1");

            Assert.Equal(Result.Succeeded, result);
            // 1 m is 1 / 0.3048 = 3.2808 ft, shown rounded to 3.28.
            Assert.Contains("Length: 3.28 ft (1.00 m)", shown);
            // Skip(4) passes over model curves already in the sample model, which come first in id
            // order; Single then asserts that the preview drew exactly one curve.
            var drawn = new FilteredElementCollector(doc).OfClass(typeof(ModelCurve)).Cast<ModelCurve>().Skip(4).Single();
            Assert.Equal(1.0, UnitUtils.ConvertFromInternalUnits(drawn.GeometryCurve.Length, UnitTypeId.Meters), 6);
        }

        [Fact]
        public void RoutePreviewSamplesTraysAlongTheirLengthAndReportsWhatItCannotUse()
        {
            // The conduit's near end (6.5, 1) is nearest to the tray's sample at (6, 5), between its ends (4, 5) and (9, 5).
            var (result, shown) = Preview("RD2, TR1, XX9");
            Assert.Equal(Result.Succeeded, result);
            Assert.Contains("Length: 13.23 ft (4.03 m)", shown);
            Assert.Contains("Missing VIA:\n - XX9", shown);

            // Two entries are given, but only RD1 resolves because XX9 is unknown, and the run is
            // cancelled as having fewer than two.
            var (one, oneShown) = Preview("RD1, XX9");
            Assert.Equal(Result.Cancelled, one);
            Assert.Contains("At least two VIA entries are required.", oneShown);

            // A fitting has no location curve, so it gives the route no point
            using (var t = new Transaction(doc, "fitting"))
            {
                t.Start();
                doc.GetElement(new ElementId(1007)).AddParameter("Raceway No", "FT1");
                t.Commit();
            }
            var (fitting, fittingShown) = Preview("RD1, FT1");
            Assert.Equal(Result.Failed, fitting);
            Assert.Contains("No valid routed chain found.", fittingShown);

            using (var t = new Transaction(doc, "sheet view"))
            {
                t.Start();
                // Makes the first sheet the active view, so the next run meets the view check.
                doc.ActiveView = new FilteredElementCollector(doc).OfClass(typeof(ViewSheet)).Cast<Autodesk.Revit.DB.View>().First();
                t.Commit();
            }
            var (sheet, sheetShown) = Preview(null);
            Assert.Equal(Result.Cancelled, sheet);
            Assert.Contains("Run this in 3D or plan view.", sheetShown);
        }

        [Fact]
        public void RoutePreviewDrawsJoinedAndRisingSteps()
        {
            // m is about 3.2808, the number of feet in a metre, so each point below is written in
            // metres and scaled to feet.
            double m = UnitUtils.ConvertToInternalUnits(1, UnitTypeId.Meters);
            using (var t = new Transaction(doc, "raceways"))
            {
                t.Start();
                // RD5 starts where TR1 ends; RD6 rises straight above that point; RD7 is a step up and across.
                new Autodesk.Revit.DB.Electrical.Conduit(doc, Line.CreateBound(new XYZ(9, 5, 3) * m, new XYZ(9, 6, 3) * m), 0.1).AddParameter("Raceway No", "RD5");
                new Autodesk.Revit.DB.Electrical.Conduit(doc, Line.CreateBound(new XYZ(9, 5, 4) * m, new XYZ(9, 5, 5) * m), 0.1).AddParameter("Raceway No", "RD6");
                new Autodesk.Revit.DB.Electrical.Conduit(doc, Line.CreateBound(new XYZ(9, 6, 5) * m, new XYZ(9, 7, 5) * m), 0.1).AddParameter("Raceway No", "RD7");
                t.Commit();
            }

            var (result, shown) = Preview("TR1, RD5, RD6, RD7");

            Assert.Equal(Result.Succeeded, result);
            Assert.Contains("Length: 7.92 ft (2.41 m)", shown);
            // As in the first test, four curves come with the sample model, so the preview drew
            // two here.
            Assert.Equal(2, new FilteredElementCollector(doc).OfClass(typeof(ModelCurve)).Count() - 4);
        }

        /// <summary>Calls the command's own row methods, as its Excel row loop does.</summary>
        static object Call(CableLengthFromExcelCommand command, string method, params object[] args) =>
            typeof(CableLengthFromExcelCommand).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(command, args);

        (double Meters, List<string> MissingVias, List<string> Gaps, Element From, Element To) Row(string from, string to, string via)
        {
            var command = new CableLengthFromExcelCommand();
            // Call looks these methods up by name; if one is renamed, GetMethod returns null and
            // Invoke throws a NullReferenceException.
            var index = Call(command, "BuildRacewayIndex", doc);
            var fromEl = (Element)Call(command, "FindEndpointElement", doc, from);
            var toEl = (Element)Call(command, "FindEndpointElement", doc, to);
            // ResolveViaElements fills its fourth argument as an out or ref parameter; Invoke
            // copies that value back into this array, so resolve[3] holds the missing VIA names
            // afterwards.
            object[] resolve = { doc, index, via, null };
            var viaElements = (List<Element>)Call(command, "ResolveViaElements", resolve);
            double length = (double)Call(command, "ComputeCableLength", doc, fromEl, toEl, viaElements);
            var gaps = new List<string>();
            // Gap remarks are added to gaps; nothing that the call puts into the list of doubles
            // is checked.
            Call(command, "CollectViaToViaGapRemarks", doc, via, index, gaps, new List<double>());
            return (UnitUtils.ConvertFromInternalUnits(length, UnitTypeId.Meters), (List<string>)resolve[3], gaps, fromEl, toEl);
        }

        [Fact]
        public void CableLengthRunsFromPanelAlongTheRacewaysToPanel()
        {
            var row = Row("MDB-01", "LP-02", "RD1, TR1");

            // 2 up to the conduit, 3 along it, 4 across to the tray, 5 along it, 2.83 down to the panel.
            Assert.Equal(14 + Math.Sqrt(8), row.Meters, 6);
            Assert.Empty(row.MissingVias);
            Assert.Empty(row.Gaps);
        }

        [Fact]
        public void CableLengthRowRemarksAndLookups()
        {
            // The endpoint "1012" is found by element id, and "mdb 01" still finds MDB-01 despite
            // the different case and separator.
            var gap = Row("1012", "mdb 01", "RD1, RD2");
            Assert.Equal(new[] { "RD1 -> RD2 (2.50 m)" }, gap.Gaps);
            Assert.Equal(1012, gap.From.Id.Value);
            Assert.Equal("MDB-01", gap.To.Name);

            // An unknown VIA is listed in MissingVias instead of failing the row, and an unknown
            // panel gives a null endpoint.
            var unknown = Row("MDB-01", "NOPE-99", "RD1, XX9");
            Assert.Equal(new[] { "XX9" }, unknown.MissingVias);
            Assert.Null(unknown.To);

            // Short marks, as Revit numbers elements, are no part of a panel name.
            using (var t = new Transaction(doc, "marks"))
            {
                t.Start();
                new FilteredElementCollector(doc).First(e => e.Name == "MDB-01").AddParameter("Mark", "2");
                new FilteredElementCollector(doc).First(e => e.LookupParameter("Raceway No")?.AsString() == "TR2").AddParameter("Mark", "3");
                t.Commit();
            }
            var marked = Row("LP-03", "LP-02 EDP", "RD1");
            Assert.Null(marked.From);
            Assert.Equal("LP-02", marked.To.Name);
        }
    }
}
