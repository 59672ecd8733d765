/*
 * Drives the cable size, conduit/tray and power calculator commands end to end through their
 * WinForms dialogs and checks the text each one reports. A test hands Calculate a fill action.
 * Calculate wraps it in a first step that fills the form, clicks Calculate and reads the result
 * box. Any further steps, such as dismissing a warning, are queued after it for Dialogs, which
 * matches each step to an open form by its title, in order. The logo test instead checks that each
 * form frees its image on close. The Excel test checks that the cross-check command fails with a
 * message when no workbook is present.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.UI;
using ValteVex;
using Xunit;

namespace Sellario.Tests
{
    public class CalculatorTests
    {
        /// <summary>
        /// Dialogs matches a form by exact equality with its Text, so these titles, dashes and
        /// spacing included, must match the forms character for character.
        /// </summary>
        const string CableSize = "Sellario Cable Size Calculator (NEC)";
        const string ConduitTray = "Sellario Conduit / Tray Size Calculator";
        const string Power = "Sellario – Electrical, Motor & HVAC Calculator";

        /// <summary>
        /// Only counts combo boxes placed directly on the form, in the order they were added.
        /// Dialogs.Type, by contrast, counts text boxes at every nesting depth, so the two index
        /// schemes differ.
        /// </summary>
        static ComboBox Combo(Form f, int index) => f.Controls.OfType<ComboBox>().ElementAt(index);
        /// <summary>
        /// Takes the last text box placed directly on the form as the output box. A form that adds
        /// another top-level text box after it would shift this.
        /// </summary>
        static string ResultBox(Form f) => f.Controls.OfType<TextBox>().Last().Text;

        /// <summary>Runs the command; act fills the form and returns its result box after each Calculate.</summary>
        static string Calculate(IExternalCommand command, string title, Action<Form> fill, params (string, Action<Form>)[] more)
        {
            // Stays null if the first step never runs. It is written from inside the step, after
            // the click handler has returned.
            string result = null;
            // The fill-and-calculate step always runs first. The extra steps follow in the order
            // given.
            var steps = new (string, Action<Form>)[] { (title, f =>
            {
                fill(f);
                // PerformClick runs the handler synchronously. If the handler opens a modal
                // warning, this call waits inside that warning's loop while the next queued step
                // answers it.
                Dialogs.Click(f, "Calculate");
                result = ResultBox(f);
                // When more steps follow, the last of them is responsible for closing the
                // calculator form, as Warning's after action does.
                if (more.Length == 0)
                    f.Close();
            }) }.Concat(more).ToArray();
            // Disposing Dialogs asserts that every queued step ran, so a form or warning that
            // never appeared fails the test here.
            using (new Dialogs(steps))
                Assert.Equal(Result.Succeeded, Dialogs.Run(command, RevitHost.SampleModel.Build()));
            return result;
        }

        /// <summary>
        /// Clicks OK on the message box with the given caption, then runs after. That is usually
        /// closing the calculator form that stays open behind the warning.
        /// </summary>
        static (string, Action<Form>) Warning(string caption, Action after) => (caption, f =>
        {
            Dialogs.Click(f, "OK");
            after();
        });

        [Fact]
        public void CableSizeWithTheFormDefaultsSelectsCableRunsDropAndGround()
        {
            // An empty fill leaves every input at the form's defaults, so these four lines pin
            // those defaults together with the sizing, the voltage drop and the ground size.
            string result = Calculate(new CableSizeCalculatorCommand(), CableSize, f => { });

            Assert.Contains("Selected Cable    : 1 AWG AL", result);
            Assert.Contains("Parallel Runs     : 1", result);
            Assert.Contains("Voltage Drop      : 8.78 V (1.83 %)", result);
            Assert.Contains("Ground (NEC 250-122): 6 AWG", result);
        }

        [Fact]
        public void CableSizeSpecificSizeGivesParallelRunsAndBadInputShowsAnError()
        {
            // Choosing a size in combo 4 switches to checking that size. 4 AWG is smaller than the
            // 1 AWG picked by default, so the report needs 2 parallel runs and shows a drop of
            // 8.80 V instead of 8.78 V.
            string specific = Calculate(new CableSizeCalculatorCommand(), CableSize, f => Combo(f, 4).SelectedItem = "4 AWG");
            Assert.Contains("Selection Mode    : Specific size check", specific);
            Assert.Contains("Selected Cable    : 4 AWG AL", specific);
            Assert.Contains("Parallel Runs     : 2", specific);
            Assert.Contains("Voltage Drop      : 8.80 V (1.83 %)", specific);

            // 65 A at 40 °C: 3 AWG AL carries 75 A x 0.88 = 66 A, so one run is enough.
            string derated = Calculate(new CableSizeCalculatorCommand(), CableSize, f =>
            {
                // Box 0 takes the current and box 2 the ambient temperature, as in the case
                // described above.
                Dialogs.Type(f, 0, "65");
                Dialogs.Type(f, 2, "40");
                Combo(f, 4).SelectedItem = "3 AWG";
            });
            Assert.Contains("Parallel Runs     : 1", derated);

            // A non-numeric current and a very large one both end in a warning instead of a
            // result.
            foreach (string amps in new[] { "abc", "5000" })
            {
                // The fill captures the calculator form so that the warning step, which acts on
                // the message box, can close it afterwards.
                Form form = null;
                string result = Calculate(new CableSizeCalculatorCommand(), CableSize,
                    f => { form = f; Dialogs.Type(f, 0, amps); },
                    Warning("Cable Size Calculator", () => form.Close()));
                // The result box was never written, so it still reads empty after the warning.
                Assert.Equal("", result);
            }
        }

        [Fact]
        public void ConduitCalculatorRecommendsAnExposedConduitForTheCableRows()
        {
            // Box 1 set to 3 gives a total of 3 cables. The conduit kind named in the result is
            // whatever the form selects by default.
            string result = Calculate(new ConduitTrayCalculatorCommand(), ConduitTray, f =>
            {
                Dialogs.Type(f, 0, "20");
                Dialogs.Type(f, 1, "3");
            });

            Assert.Contains("Total cables: 3", result);
            Assert.Contains("Recommended conduit: 2 1/2\" (Rigid Galvanized Steel)", result);
        }

        [Fact]
        public void ConduitTrayCalculatorBranches()
        {
            // Index 0 of combo 5 selects embedded conduit, which recommends 4" for the same 20/3
            // inputs that give 2 1/2" exposed.
            Assert.Contains("Recommended embedded conduit: 4\"", Calculate(new ConduitTrayCalculatorCommand(), ConduitTray, f =>
            {
                Dialogs.Type(f, 0, "20");
                Dialogs.Type(f, 1, "3");
                Combo(f, 5).SelectedIndex = 0;
            }));

            // For the same 12 cables of 1 inch, layout index 0 gives a 9" tray and index 1 a 12"
            // tray.
            foreach (var (layout, width) in new[] { (0, "9\""), (1, "12\"") })
            {
                string tray = Calculate(new ConduitTrayCalculatorCommand(), ConduitTray, f =>
                {
                    Dialogs.Type(f, 0, "1");
                    // Combo 0 sets the unit of the size in box 0. Combo 4 switches the calculation
                    // from conduit to cable tray.
                    Combo(f, 0).SelectedItem = "inch";
                    Dialogs.Type(f, 1, "12");
                    Combo(f, 4).SelectedItem = "Cable Tray";
                    Combo(f, 7).SelectedIndex = layout;
                });
                Assert.Contains("Recommended tray width: " + width, tray);
            }

            // With only box 0 filled, the calculator warns and writes no result.
            Form form = null;
            Assert.Equal("", Calculate(new ConduitTrayCalculatorCommand(), ConduitTray,
                f => { form = f; Dialogs.Type(f, 0, "20"); },
                Warning("Conduit / Tray Calculator", () => form.Close())));
        }

        [Fact]
        public void PowerCalculatorComputesCurrentFromKilowatts()
        {
            string result = Calculate(new PowerCalculatorCommand(), Power, f =>
            {
                // Before filling, this checks that the visible inputs in the group box sit on 4
                // different rows, so no two are drawn over each other.
                var visible = f.Controls.OfType<GroupBox>().Single().Controls.OfType<TextBox>().Where(t => t.Visible).ToList();
                Assert.Equal(4, visible.Select(t => t.Top).Distinct().Count());
                Combo(f, 0).SelectedIndex = 1;
                Dialogs.Type(f, 0, "400");
                // Box 0 takes the voltage and box 2 the power in kW.
                Dialogs.Type(f, 2, "10");
            });

            Assert.Contains("Current (FLA)  : 16.04 A", result);
            // The design current is 1.25 times the full-load current: 16.04 × 1.25 = 20.05.
            Assert.Contains("Design Current : 20.05 A", result);
        }

        [Fact]
        public void PowerCalculatorModes()
        {
            // Inputs go to boxes 0 to 6 in order: box 0 volts, 1 amps, 2 kW, 3 HP, 4 power factor,
            // 6 tons. The expected figures carry the three-phase √3 factor. Power is √3 × 400 × 10
            // × 1 = 6928 W, shown as 6.93 kW. Voltage is 6928 / (√3 × 10) = 400.0 V. Motor current
            // is 10 × 746 W / (√3 × 400 × 0.85) = 12.67 A. Cooling is 10 TR × 3.517 = 35.17 kW.
            var cases = new[]
            {
                ("Power (kW)", new[] { "400", "10", "", "", "1", "0", "" }, "Power          : 6.93 kW"),
                ("Voltage (V)", new[] { "", "10", "6.928", "", "1", "0", "" }, "Voltage        : 400.0 V"),
                ("Motor current from HP", new[] { "400", "", "", "10", "0.85", "0", "" }, "Current (FLA)  : 12.67 A"),
                ("Cooling load (TR → kW)", new[] { "", "", "", "", "", "", "10" }, "Cooling kW   : 35.17 kW")
            };
            foreach (var (mode, inputs, expected) in cases)
            {
                string result = Calculate(new PowerCalculatorCommand(), Power, f =>
                {
                    // Combo 0 index 1 is the setting under which the figures above include the √3
                    // factor. Combo 1 picks the mode by its exact item text.
                    Combo(f, 0).SelectedIndex = 1;
                    Combo(f, 1).SelectedItem = mode;
                    for (int i = 0; i < inputs.Length; i++)
                        Dialogs.Type(f, i, inputs[i]);
                });
                Assert.Contains(expected, result);
            }

            // An empty or misspelt input is named in an error, not computed as zero (a division by zero)
            foreach (string volts in new[] { "", "4O0" })
            {
                Form form = null;
                Assert.Equal("", Calculate(new PowerCalculatorCommand(), Power,
                    f => { form = f; Dialogs.Type(f, 0, volts); Dialogs.Type(f, 2, "10"); },
                    Warning("Calculation Error", () => form.Close())));
            }
        }

        [Fact]
        public void LogoImageIsReleasedWhenTheFormCloses()
        {
            // Writes a small bitmap where the forms load their logo, so each form's PictureBox
            // gets a real image to hold.
            const string logo = @"C:\ProgramData\Sellario\Icons\logo.png";
            using (var bitmap = new System.Drawing.Bitmap(8, 8))
                bitmap.Save(logo);
            try
            {
                foreach (var (command, title) in new (IExternalCommand, string)[] { (new CableSizeCalculatorCommand(), CableSize),
                    (new ConduitTrayCalculatorCommand(), ConduitTray), (new PowerCalculatorCommand(), Power), (new SheetExportCommand(), "Sellario – CAD / PDF Export") })
                {
                    System.Drawing.Image image = null;
                    // The step keeps a reference to the image shown, then closes the form, so the
                    // check below runs on the image after the form is gone.
                    using (new Dialogs((title, f => { image = Dialogs.Find<PictureBox>(f).Image; f.Close(); })))
                        Dialogs.Run(command, RevitHost.SampleModel.Build());
                    // Reading Width of a disposed System.Drawing image throws ArgumentException,
                    // so this passes only if closing the form disposed its logo.
                    Assert.Throws<ArgumentException>(() => image.Width);
                }
            }
            finally
            {
                // Removes the shared logo file whether or not an assertion failed.
                System.IO.File.Delete(logo);
            }
        }

        [Fact]
        public void ExcelCrossCheckerFailsWithTheReasonWhenTheWorkbookIsMissing()
        {
            string message = "";
            // The command gets null command data and a null element set. It must report the
            // missing workbook and fail before it uses either.
            var result = new SellarioOpenExcelCommand().Execute(null, ref message, null);
            Assert.Equal(Result.Failed, result);
            Assert.NotEmpty(message);
        }
    }
}
