/*
 * Windows form that takes load, conductor and installation inputs and reports a conductor size,
 * parallel run count, voltage drop and equipment ground. Controls sit in one column of rows, and
 * all work happens in the Calculate click. There, the ambient factor times the extra derating
 * divides the load. That result goes to CableDatabase, either to size automatically or to check a
 * chosen size, while GroundDatabase picks the ground from the raw load. Any parse or lookup
 * exception is caught and shown in a warning box instead of a result.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Globalization;

namespace ValteVex
{
    internal class CableSizeForm : Form
    {
        // ---------------- UI ----------------
        private TextBox txtAmps;
        private TextBox txtVoltage;
        private TextBox txtAmbient;
        private TextBox txtExtraDF;
        private TextBox txtDistance;
        private TextBox txtResult;

        private ComboBox cboType;
        private ComboBox cboCores;
        private ComboBox cboUse;
        private ComboBox cboTemp;
        private ComboBox cboPhase;
        private ComboBox cboSpecific;
        private Button btnCalculate;

        private PictureBox picLogo;

        public CableSizeForm()
        {
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            Text = "Sellario Cable Size Calculator (NEC)";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(720, 680);
            MaximizeBox = false;
            MinimizeBox = false;

            // Labels sit at x 20 and inputs at x 270, and each row moves down by step.
            int labelX = 20, inputX = 270;
            int y = 20, step = 30;

            AddLabel("Load current (A):", labelX, y);
            txtAmps = AddText("100", inputX, y); y += step;

            AddLabel("System voltage (V):", labelX, y);
            txtVoltage = AddText("480", inputX, y); y += step;

            AddLabel("Conductor type:", labelX, y);
            // The last argument is the preselected index, so the defaults are AL, 3C, MOTOR, 75 °C
            // and three-phase.
            cboType = AddCombo(new[] { "CU", "AL" }, inputX, y, 1); y += step;

            AddLabel("Cores:", labelX, y);
            cboCores = AddCombo(new[] { "1C", "3C", "4C" }, inputX, y, 1); y += step;

            AddLabel("Use:", labelX, y);
            cboUse = AddCombo(new[] { "MOTOR", "PANEL", "VFD" }, inputX, y, 0); y += step;

            AddLabel("Insulation temp (°C):", labelX, y);
            cboTemp = AddCombo(new[] { "60", "75", "90" }, inputX, y, 1); y += step;

            AddLabel("Ambient temperature (°C):", labelX, y);
            txtAmbient = AddText("30", inputX, y); y += step;

            AddLabel("Extra derating DF:", labelX, y);
            txtExtraDF = AddText("1.0", inputX, y); y += step;

            AddLabel("Specific cable size:", labelX, y);
            cboSpecific = new ComboBox
            {
                Left = inputX,
                Top = y - 3,
                Width = 125,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            // Index 0 is AUTO, which the click handler reads as automatic sizing. The other labels
            // must match CableDatabase labels exactly for FindSize to find them.
            cboSpecific.Items.Add("AUTO");
            cboSpecific.Items.AddRange(new object[]
            {
                "12 AWG","10 AWG","8 AWG","6 AWG","4 AWG","3 AWG","2 AWG","1 AWG",
                "1/0 AWG","2/0 AWG","3/0 AWG","4/0 AWG",
                "250 Kcmil","300 Kcmil","350 Kcmil","400 Kcmil",
                "500 Kcmil","600 Kcmil","700 Kcmil","750 Kcmil"
            });
            cboSpecific.SelectedIndex = 0;
            Controls.Add(cboSpecific);
            y += step;

            AddLabel("Distance (ft, one-way):", labelX, y);
            txtDistance = AddText("200", inputX, y); y += step;

            AddLabel("Phase:", labelX, y);
            cboPhase = AddCombo(new[] { "1", "3" }, inputX, y, 1);
            y += step + 10;

            btnCalculate = new Button
            {
                Text = "Calculate",
                Left = labelX,
                Top = y,
                Width = 100
            };
            btnCalculate.Click += BtnCalculate_Click;
            Controls.Add(btnCalculate);

            txtResult = new TextBox
            {
                Left = 20,
                Top = y + 40,
                Width = 680,
                Height = 340,
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                ReadOnly = true
            };
            Controls.Add(txtResult);

            // Logo PictureBox with safe load
            picLogo = new PictureBox();
            picLogo.Left = 400;
            picLogo.Top = 20;
            picLogo.Width = 180;
            picLogo.Height = 180;
            picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            picLogo.BorderStyle = BorderStyle.FixedSingle;

            // The logo is optional, and without the file the picture box stays empty. A loaded
            // image is disposed with the form.
            string logoPath = @"C:\ProgramData\Sellario\Icons\logo.png";

            if (File.Exists(logoPath))
            {
                Image logo = picLogo.Image = Image.FromFile(logoPath);
                Disposed += (s, e) => logo.Dispose();
            }

            Controls.Add(picLogo);
        }

        private void BtnCalculate_Click(object sender, EventArgs e)
        {
            try
            {
                // Parsing uses the invariant culture, so a decimal point is required. Bad text
                // throws FormatException, which the catch below shows.
                double amps = Parse(txtAmps);
                double voltage = Parse(txtVoltage);
                double ambient = Parse(txtAmbient);
                double extraDf = Parse(txtExtraDF);
                double distance = Parse(txtDistance);

                string material = cboType.Text;
                int temp = int.Parse(cboTemp.Text);
                int phase = int.Parse(cboPhase.Text);
                string cores = cboCores.Text;
                string use = cboUse.Text;

                bool autoMode = cboSpecific.SelectedIndex == 0;
                string specific = cboSpecific.Text;

                double ampFactor = AmbientCorrectionFactor.GetFactor(temp, ambient);
                double finalDerate = ampFactor * extraDf;

                // Example: at the default 30 °C ambient the factor is 1.0, so 100 A needs 100 A of
                // table ampacity. At 35 °C with 75 °C insulation the factor is 0.88, and 100 A
                // needs about 113.6 A.
                double requiredAmps = amps / finalDerate;

                CableSize cable;
                int parallel = 1;

                string modeText;

                if (!autoMode)
                {
                    cable = CableDatabase.FindSize(material, specific);
                    if (cable == null)
                    {
                        ShowError("Selected cable size not found in NEC table.");
                        return;
                    }

                    double baseAmp = cable.GetBaseAmpacity(temp);
                    // Finds the number of runs whose combined base ampacity covers the
                    // requirement, with a minimum of one. Example: 4/0 AWG AL at 75 °C carries 180
                    // A, so 400 A needs ceil(2.22) = 3 runs.
                    parallel = Math.Max(1,
                        (int)Math.Ceiling(requiredAmps / baseAmp));

                    modeText = "Specific size check";
                }
                else
                {
                    // Auto mode leaves a single run; with the defaults (AL, 75 °C, 100 A) it picks
                    // 1 AWG at 100 A. When no size is large enough, FindMinimum throws and the
                    // catch reports it.
                    cable = CableDatabase.FindMinimum(
                        material, temp, requiredAmps);

                    modeText = "Automatic size selection";
                }

                // The ground is chosen from the load current, not the derated requirement. Above
                // 2000 A no row matches, so gnd is null and building the report throws into the
                // catch.
                GroundSize gnd =
                    GroundDatabase.SelectGround(material, amps);

                double vdrop = 0;
                double vPercent = 0;

                // The drop stays at 0 V when the distance is not positive or the size has no area.
                if (distance > 0 && cable.CircularMils > 0)
                {
                    double k = material == "CU" ?
                        12.873 : 21.2;

                    // Uses the current per run times the one-way distance over the area:
                    // single-phase uses 2k and three-phase uses √3·k, and any material other than
                    // "CU" takes the aluminium constant. Defaults: √3 × 21.2 × 100 × 200 / 83690 ≈
                    // 8.78 V, about 1.83 % of 480 V.
                    vdrop =
                        (phase == 1)
                        ? (2 * k * (amps / parallel) * distance / cable.CircularMils)
                        : (Math.Sqrt(3) * k * (amps / parallel) *
                           distance / cable.CircularMils);

                    vPercent = vdrop / voltage * 100.0;
                }

                txtResult.Text =
                    "Cable Size Calculation (NEC)\r\n" +
                    "========================================\r\n" +
                    $"Load Current      : {amps:F1} A\r\n" +
                    $"Voltage           : {voltage:F1} V\r\n" +
                    $"Phase             : {phase}\r\n" +
                    $"Use               : {use}\r\n" +
                    "Selection Mode    : " + modeText +
                    "\r\nSelected Cable    : " + cable.Size + " " + material + "\r\n" +
                    $"Parallel Runs     : {parallel}\r\n\r\n" +
                    $"Voltage Drop      : {vdrop:F2} V ({vPercent:F2} %)\r\n\r\n" +
                    "Ground (NEC 250-122): " +
                    gnd.GetGroundLabel(material) + "\r\n\r\n" +
                    "* VERIFY AGAINST LATEST NEC & PROJECT STANDARDS";
            }
            catch (Exception ex)
            {
                ShowError(ex.Message);
            }
        }

        private double Parse(TextBox t)
        {
            return double.Parse(
                t.Text,
                CultureInfo.InvariantCulture);
        }

        private void ShowError(string msg)
        {
            MessageBox.Show(this,
                msg,
                "Cable Size Calculator",
                MessageBoxButtons.OK,
                MessageBoxIcon.Warning);
        }

        private void AddLabel(string text, int x, int y)
        {
            Controls.Add(new Label
            {
                Text = text,
                Left = x,
                Top = y,
                AutoSize = true
            });
        }

        /// <summary>
        /// Top is raised by 3 so the box lines up with its label on the same row.
        /// </summary>
        private TextBox AddText(string value, int x, int y)
        {
            TextBox t = new TextBox
            {
                Text = value,
                Left = x,
                Top = y - 3,
                Width = 120
            };
            Controls.Add(t);
            return t;
        }

        /// <summary>
        /// sel must be a valid index into items, or setting SelectedIndex throws.
        /// </summary>
        private ComboBox AddCombo(string[] items,
            int x, int y, int sel)
        {
            ComboBox c = new ComboBox
            {
                Left = x,
                Top = y - 3,
                Width = 120,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            c.Items.AddRange(items);
            c.SelectedIndex = sel;
            Controls.Add(c);
            return c;
        }
    }
}
