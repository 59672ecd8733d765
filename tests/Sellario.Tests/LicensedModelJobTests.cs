/*
 * Calls the licensed commands' Run methods directly on a fresh sample model and checks the
 * geometry, parameters and selection they leave behind. Picked elements reach a command as ids
 * through Dialogs.Data. Dialogs are answered by step helpers that type into a form and click its
 * confirming button. SetParam writes each value in its own transaction, so a test can seed
 * parameters before a command reads them. The ids are fixed elements of the sample model.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using ValteVex;
using Xunit;

namespace Sellario.Tests
{
    /// <summary>The licensed model jobs, from Run: behind the licence gate, which never opens here.</summary>
    public class LicensedModelJobTests
    {
        /// <summary>
        /// Conduits A and B form one run that also shares a raceway number. C is outside that run
        /// and starts with serial 007. Tray1 and Tray2 are two cable trays.
        /// </summary>
        const long ConduitA = 1006, ConduitB = 1008, ConduitC = 1009, Tray1 = 1010, Tray2 = 1011;
        /// <summary>
        /// Each test gets its own instance and so its own model, so parameter writes never leak
        /// between tests.
        /// </summary>
        readonly Document doc = RevitHost.SampleModel.Build();

        string Param(long id, string name) => doc.GetElement(new ElementId(id)).LookupParameter(name).AsString();

        void SetParam(long id, string name, string value)
        {
            using (var t = new Transaction(doc, "test"))
            {
                t.Start();
                doc.GetElement(new ElementId(id)).LookupParameter(name).Set(value);
                t.Commit();
            }
        }

        /// <summary>
        /// Converts feet to inches, rounded to 6 places so floating-point noise in the geometry
        /// does not break exact equality.
        /// </summary>
        static double Inches(double feet) => Math.Round(feet * 12, 6);

        [Fact]
        public void EncasementIsExtrudedAroundThePickedConduits()
        {
            using (var dialogs = new Dialogs())
            {
                Assert.Equal(Result.Succeeded, new ConduitConcreteEncasement().Run(Dialogs.Data(doc, ConduitA)));
                Assert.Contains("Success: Concrete encasement created successfully.", dialogs.Shown);
            }

            // Single requires that picking one conduit produces exactly one encasement shape.
            var shape = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).Cast<DirectShape>().Single();
            Assert.Equal("ConduitEncasement", shape.ApplicationId);
            Assert.Equal((long)BuiltInCategory.OST_GenericModel, shape.Category.Id.Value);
            BoundingBoxXYZ box = shape.get_BoundingBox(null);
            // 3 m conduit of 2 in: 6 in shorter at each end, 3 in wider on each side, top and bottom.
            Assert.Equal(Inches(UnitUtils.ConvertToInternalUnits(3, UnitTypeId.Meters)) + 2 - 12, Inches(box.Max.X - box.Min.X));
            // The cross section is the 2 in conduit plus 3 in on each side: 2 + 3 + 3 = 8 in.
            Assert.Equal(8, Inches(box.Max.Y - box.Min.Y));
            Assert.Equal(8, Inches(box.Max.Z - box.Min.Z));
        }

        [Fact]
        public void EncasementRunsAlongYAndNeedsAConduit()
        {
            using (new Dialogs())
                Assert.Equal(Result.Succeeded, new ConduitConcreteEncasement().Run(Dialogs.Data(doc, ConduitB)));
            BoundingBoxXYZ box = new FilteredElementCollector(doc).OfClass(typeof(DirectShape)).First().get_BoundingBox(null);
            Assert.Equal(8, Inches(box.Max.X - box.Min.X));
            // Along Y the length is 3 m less 10 in, the same net as the +2 - 12 along X.
            Assert.Equal(Inches(UnitUtils.ConvertToInternalUnits(3, UnitTypeId.Meters)) - 10, Inches(box.Max.Y - box.Min.Y));

            using (var dialogs = new Dialogs())
            {
                // Picking only a tray finds no conduit, so the command reports an error and
                // cancels.
                Assert.Equal(Result.Cancelled, new ConduitConcreteEncasement().Run(Dialogs.Data(doc, Tray1)));
                Assert.Contains("Error: No conduits selected.", dialogs.Shown);
            }
        }

        static (string, Action<Form>) RacewayNo(string text) => ("Enter Raceway No", f =>
        {
            Dialogs.Type(f, 0, text);
            Dialogs.Click(f, "OK");
        });

        [Fact]
        public void SelectRacewaySelectsTheConduitsWhoseNumberMatchesAfterNormalising()
        {
            var data = Dialogs.Data(doc);
            using (var dialogs = new Dialogs(RacewayNo("rd-1")))
            {
                // "rd-1" matches both conduits of the run, so matching ignores case after
                // normalising.
                Assert.Equal(Result.Succeeded, new SelectRacewayByNumberCommand().Run(data));
                Assert.Contains("Selected 2 element(s)", dialogs.Shown);
            }
            // The selection holds A then B, in that order.
            Assert.Equal(new[] { ConduitA, ConduitB }, data.Application.ActiveUIDocument.Selection.GetElementIds().Select(i => i.Value));
        }

        [Fact]
        public void SelectRacewayFindsTraysAndReportsEmptyOrUnmatchedEntries()
        {
            var data = Dialogs.Data(doc);
            // Leading, trailing and inner spaces are ignored, so " tr 2 " matches Tray2 alone.
            using (new Dialogs(RacewayNo(" tr 2 ")))
                Assert.Equal(Result.Succeeded, new SelectRacewayByNumberCommand().Run(data));
            Assert.Equal(new[] { Tray2 }, data.Application.ActiveUIDocument.Selection.GetElementIds().Select(i => i.Value));

            // "-" normalises to nothing and is reported as an empty entry, which cancels the
            // command.
            using (var dialogs = new Dialogs(RacewayNo("-")))
            {
                Assert.Equal(Result.Cancelled, new SelectRacewayByNumberCommand().Run(Dialogs.Data(doc)));
                Assert.Contains("Select Raceway: Raceway No is empty.", dialogs.Shown);
            }
            // A number with no match still succeeds, after a message that names the number.
            using (var dialogs = new Dialogs(RacewayNo("RD9")))
            {
                Assert.Equal(Result.Succeeded, new SelectRacewayByNumberCommand().Run(Dialogs.Data(doc)));
                Assert.Contains("No Conduit or Cable Tray elements with \"Raceway No\" = \"RD9\"", dialogs.Shown);
            }
        }

        /// <summary>Answers the CN No dialog: checks its prefill, chooses the mode, then types (null keeps a box).</summary>
        static (string, Action<Form>) CnNo(bool entireLoop, string[] prefill, params string[] typed) => ("Sellario_Conduit_No", f =>
        {
            // EM numbers the whole run of the picked conduit and EX only the picked conduit. The
            // radio button is chosen by that leading text.
            Dialogs.Find<RadioButton>(f, r => r.Text.StartsWith(entireLoop ? "EM" : "EX")).Checked = true;
            var boxes = f.Controls.OfType<TextBox>().ToList();
            // The prefill is checked before anything is typed. The five boxes are, in order: Area
            // Code, Noise Rating, Serial No, From ID, To ID.
            Assert.Equal(prefill, boxes.Select(b => b.Text));
            for (int i = 0; i < typed.Length; i++)
                if (typed[i] != null)
                    boxes[i].Text = typed[i];
            Dialogs.Click(f, "Run");
        });

        [Fact]
        public void ConduitRunNumberingWritesTheNextSerialToTheWholeRun()
        {
            // The run is still empty, and the serial box is prefilled with 008, one past C's 007.
            using (new Dialogs(CnNo(true, new[] { "", "", "008", "", "" }, "A1", "H", null, "MDB-01", "LP-02")))
                Assert.Equal(Result.Succeeded, new CNNoCommand().Run(Dialogs.Data(doc, ConduitA)));

            foreach (long id in new[] { ConduitA, ConduitB })
            {
                Assert.Equal("008", Param(id, "Serial No"));
                Assert.Equal("A1", Param(id, "Area Code"));
                Assert.Equal("H", Param(id, "Noise Rating"));
                Assert.Equal("MDB-01", Param(id, "From ID"));
                Assert.Equal("LP-02", Param(id, "To ID"));
            }
            // C is outside the run, so it keeps its own serial and an empty area code.
            Assert.Equal("007", Param(ConduitC, "Serial No"));
            Assert.Equal("", Param(ConduitC, "Area Code"));
        }

        [Fact]
        public void ConduitRunNumberingPrefillsFromTheRunAndWritesOnlyThePickedConduitInEx()
        {
            SetParam(ConduitA, "Serial No", "042");
            SetParam(ConduitA, "Area Code", "X1");
            SetParam(ConduitB, "Area Code", "X2");
            SetParam(ConduitA, "From ID", "MDB-01");
            SetParam(ConduitB, "From ID", "MDB-01");

            // A and B disagree on area code (X1 and X2), so that box is blank. They agree on From
            // ID, so it is prefilled as MDB-01. The serial shows A's 042.
            using (new Dialogs(CnNo(false, new[] { "", "", "042", "MDB-01", "" }, "A2", null, "043")))
                Assert.Equal(Result.Succeeded, new CNNoCommand().Run(Dialogs.Data(doc, ConduitB)));
            // EX writes only the picked conduit B. A keeps 042 and X1.
            Assert.Equal("043", Param(ConduitB, "Serial No"));
            Assert.Equal("A2", Param(ConduitB, "Area Code"));
            Assert.Equal("042", Param(ConduitA, "Serial No"));
            Assert.Equal("X1", Param(ConduitA, "Area Code"));

            // A serial of a single space counts as empty, and the command cancels.
            using (var dialogs = new Dialogs(CnNo(false, new[] { "", "", "007", "", "" }, null, null, " ")))
            {
                Assert.Equal(Result.Cancelled, new CNNoCommand().Run(Dialogs.Data(doc, ConduitC)));
                Assert.Contains("CN_no: Serial No cannot be empty.", dialogs.Shown);
            }
        }

        [Fact]
        public void ConduitRunNumberingSetsNumberParametersOnlyFromNumbers()
        {
            long id;
            using (var t = new Transaction(doc, "number parameters"))
            {
                t.Start();
                // A new conduit whose parameters are numeric: Serial No an integer and Noise
                // Rating a double.
                var conduit = new Autodesk.Revit.DB.Electrical.Conduit(doc, Line.CreateBound(new XYZ(0, 0, 0), new XYZ(0, 5, 0)), 0.1);
                conduit.AddParameter("Serial No", 0);
                conduit.AddParameter("Noise Rating", 12.5);
                id = conduit.Id.Value;
                t.Commit();
            }
            Parameter Number(string name) => doc.GetElement(new ElementId(id)).LookupParameter(name);

            // Text is not stored in a number, and a conduit where nothing was set is not counted
            using (var dialogs = new Dialogs(CnNo(false, new[] { "", "12.5", "0", "", "" }, null, "", "A7")))
            {
                Assert.Equal(Result.Succeeded, new CNNoCommand().Run(Dialogs.Data(doc, id)));
                // "A7" is not an integer, and the emptied noise box is not written, so nothing is
                // assigned and the serial stays 0.
                Assert.Contains("Assigned values to 0 conduit element(s).", dialogs.Shown);
            }
            Assert.Equal(0, Number("Serial No").AsInteger());

            // The prefill is in the invariant culture: a comma-decimal culture keeps its value
            var culture = CultureInfo.CurrentCulture;
            // de-DE writes decimals with a comma, yet the prefill must still read 12.5 and write
            // back unchanged.
            CultureInfo.CurrentCulture = new CultureInfo("de-DE");
            try
            {
                using (new Dialogs(CnNo(false, new[] { "", "12.5", "0", "", "" }, null, null, "7")))
                    Assert.Equal(Result.Succeeded, new CNNoCommand().Run(Dialogs.Data(doc, id)));
            }
            finally
            {
                // The culture is restored in finally, so later tests do not run under de-DE.
                CultureInfo.CurrentCulture = culture;
            }
            Assert.Equal(12.5, Number("Noise Rating").AsDouble());
            Assert.Equal(7, Number("Serial No").AsInteger());
        }

        static (string, Action<Form>) Numbering(string area, string start, Action<Form> check = null) => ("Tray Numbering", f =>
        {
            // The check runs before typing, so it sees the prefilled values.
            check?.Invoke(f);
            Dialogs.Type(f, 0, area);
            Dialogs.Type(f, 1, start);
            Dialogs.Click(f, "OK");
        });

        [Fact]
        public void TrayNumberingNumbersThePickedTraysAndWritesTheChosenNoiseRating()
        {
            Form noiseForm = null;
            // The noise-rating dialog opens before the numbering dialog, so its step is queued
            // first.
            var noise = ("Select Noise Rating", (Action<Form>)(f =>
            {
                noiseForm = f;
                Dialogs.Find<ComboBox>(f).SelectedItem = "P";
                Dialogs.Click(f, "OK");
            }));
            using (var dialogs = new Dialogs(noise, Numbering("ZN", "5")))
            {
                // Two trays numbered from 5 get 5 and 6. The raceway number is the area code, then
                // "-TR", then the serial.
                Assert.Equal(Result.Succeeded, new TrayNumberingCommand().Run(Dialogs.Data(doc, Tray1, Tray2)));
                Assert.Contains("Success: Tray numbering completed successfully.", dialogs.Shown);
            }
            // The noise-rating form has been disposed by the time the command returns.
            Assert.True(noiseForm.IsDisposed);

            Assert.Equal(new[] { "5", "ZN-TR5", "P" }, new[] { "Serial No", "Raceway No", "Noise Rating" }.Select(p => Param(Tray1, p)));
            Assert.Equal(new[] { "6", "ZN-TR6", "P" }, new[] { "Serial No", "Raceway No", "Noise Rating" }.Select(p => Param(Tray2, p)));
        }

        [Fact]
        public void TrayNumberingTakesThePreselectedTraysAndRemembersTheAreaCode()
        {
            // Both trays already carry noise rating C, and no noise-rating step is queued for
            // these runs.
            SetParam(Tray1, "Noise Rating", "C");
            SetParam(Tray2, "Noise Rating", "C");
            using (new Dialogs(Numbering("QA", "7")))
                Assert.Equal(Result.Succeeded, new TrayNumberingCommand().Run(Dialogs.Data(doc, Tray1)));

            var data = Dialogs.Data(doc, Tray1);
            // The picked element is Tray1, but Tray2 is already selected. The results below show
            // that the selection is numbered and the pick is not.
            data.Application.ActiveUIDocument.Selection.SetElementIds(new[] { new ElementId(Tray2) });
            // The area box is prefilled with QA from the previous run.
            using (new Dialogs(Numbering("QA", "1", f => Assert.Equal("QA", f.Controls.OfType<TextBox>().First().Text))))
                Assert.Equal(Result.Succeeded, new TrayNumberingCommand().Run(data));

            Assert.Equal("QA-TR7", Param(Tray1, "Raceway No"));
            Assert.Equal("QA-TR1", Param(Tray2, "Raceway No"));
            // Tray2 keeps its seeded noise rating C.
            Assert.Equal("C", Param(Tray2, "Noise Rating"));
        }
    }
}
