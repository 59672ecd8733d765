/*
 * A WinForms calculator that solves single- or three-phase current, power or voltage, works out
 * motor current from horsepower, or finds the electrical input for a cooling load in tons of
 * refrigeration. The constructor builds every control once. UpdateUI then shows only the input
 * rows the chosen mode needs, ReflowRows stacks them, and the button and result box are placed
 * below. Calculate reads all boxes through Val, solves for the mode's unknown, applies the safety
 * margin and writes a fixed-width text report, while any error goes to a message box. Modes are
 * told apart by their item text, so renaming a combo entry means changing the matching string
 * tests in UpdateUI and Calculate.
 */
using System;
using System.Windows.Forms;
using System.Drawing;
using System.Globalization;
using System.IO;

namespace ValteVex
{
    internal class PowerCalculatorForm : Form
    {
        // Inputs
        private ComboBox cboPhase, cboMode;

        /// <summary>
        /// Each text box pairs with the label of the same suffix, and rows are always shown, hidden
        /// and positioned as pairs.
        /// </summary>
        private TextBox txtV, txtI, txtKW, txtHP, txtPF, txtSF, txtTR;
        private TextBox txtResult;

        // Labels
        private Label lblV, lblI, lblKW, lblHP, lblPF, lblSF, lblTR;

        private GroupBox grpElec;
        private Button btnCalc;

        // Logo
        private PictureBox picLogo;

        public PowerCalculatorForm()
        {
            Text = "Sellario – Electrical, Motor & HVAC Calculator";
            Font = new Font("Segoe UI", 9);
            ClientSize = new Size(600, 600);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;

            BuildUI();
            UpdateUI();
            Shown += (s, e) => UpdateUI(); // rows are laid out by visibility, known once shown
        }

        // ================= UI =================

        void BuildUI()
        {
            // x is the label column and r the combo column.
            int x = 20, r = 200;

            Controls.Add(MakeLabel("Phase Type:", x, 20));
            cboPhase = MakeCombo(r, 16, 150,
                "Single-phase (1φ)",
                "Three-phase (3φ)");
            Controls.Add(cboPhase);

            Controls.Add(MakeLabel("Calculation Mode:", x, 55));
            cboMode = MakeCombo(r, 51, 150,
                "Current (A)",
                "Power (kW)",
                "Voltage (V)",
                "Motor current from HP",
                "Cooling load (TR → kW)");
            // Changing the mode re-runs the row layout, so the form never shows inputs for a mode
            // that is no longer selected.
            cboMode.SelectedIndexChanged += (s, e) => UpdateUI();
            Controls.Add(cboMode);

            // -------- Input group --------
            grpElec = MakeGroup("Electrical Inputs", 20, 0, 300, 200);

            txtV = AddRow(grpElec, "Voltage (V):", out lblV);
            txtI = AddRow(grpElec, "Current (A):", out lblI);
            txtKW = AddRow(grpElec, "Power (kW):", out lblKW);
            txtHP = AddRow(grpElec, "Motor Power (HP):", out lblHP);
            // These defaults give a power factor of 0.9 and a 25 % margin on the design current.
            txtPF = AddRow(grpElec, "Power Factor (0–1):", out lblPF, "0.9");
            txtSF = AddRow(grpElec, "Safety Factor (%):", out lblSF, "25");
            txtTR = AddRow(grpElec, "Cooling Load (TR):", out lblTR);

            Controls.Add(grpElec);

            // -------- Calculate --------
            btnCalc = new Button
            {
                Text = "Calculate",
                Left = 20,
                Width = 120
            };
            btnCalc.Click += Calculate;
            Controls.Add(btnCalc);

            // -------- Result --------
            txtResult = new TextBox
            {
                Left = 20,
                Width = 550,
                Multiline = true,
                ReadOnly = true,
                Font = new Font("Consolas", 9),
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.WhiteSmoke
            };
            Controls.Add(txtResult);

            // -------- Logo (TOP RIGHT) --------
            picLogo = new PictureBox
            {
                Left = 380,
                Top = 20,
                Width = 160,
                Height = 160,
                SizeMode = PictureBoxSizeMode.Zoom,
                BorderStyle = BorderStyle.FixedSingle
            };

            string logoPath =
                @"C:\ProgramData\Sellario\Icons\logo.png";

            // The logo is optional, and Image.FromFile keeps the file open until the image is
            // disposed, which here happens when the form is disposed.
            if (File.Exists(logoPath))
            {
                Image logo = picLogo.Image = Image.FromFile(logoPath);
                Disposed += (s, e) => logo.Dispose();
            }
            Controls.Add(picLogo);
        }

        // ================= DYNAMIC UI =================

        void UpdateUI()
        {
            string mode = cboMode.Text;
            int baseY = 120;
            int gap = 10;

            // Hiding every row first and then showing the needed ones keeps rows from the previous
            // mode from lingering.
            HideAllRows();

            if (mode == "Current (A)" || mode == "Power (kW)" || mode == "Voltage (V)")
            {
                Show(lblV, txtV);
                Show(lblI, txtI);
                Show(lblKW, txtKW);
                Show(lblPF, txtPF);
                Show(lblSF, txtSF);

                // The quantity being solved for is hidden. For example, Current mode shows
                // voltage, power, power factor and safety factor.
                if (mode == "Current (A)") Hide(lblI, txtI);
                if (mode == "Power (kW)") Hide(lblKW, txtKW);
                if (mode == "Voltage (V)") Hide(lblV, txtV);
            }
            else if (mode == "Motor current from HP")
            {
                Show(lblV, txtV);
                Show(lblHP, txtHP);
                Show(lblPF, txtPF);
                Show(lblSF, txtSF);
            }
            else if (mode == "Cooling load (TR → kW)")
            {
                Show(lblTR, txtTR);
            }

            // ReflowRows must follow the visibility changes and precede the positioning below,
            // since both the row tops and the group height depend on which rows are visible.
            ReflowRows();

            // -------- POSITION EVERYTHING AFTER INPUTS --------
            grpElec.Top = baseY;
            btnCalc.Top = grpElec.Bottom + gap;
            txtResult.Top = btnCalc.Bottom + gap;
            // The result box takes the rest of the 600 px client height, less a 15 px bottom
            // margin.
            txtResult.Height = ClientSize.Height - txtResult.Top - 15;
        }

        // ================= CALCULATION =================

        void Calculate(object sender, EventArgs e)
        {
            try
            {
                // rt3 is √3 ≈ 1.732 for three-phase and 1 for single-phase, so one formula P =
                // rt3·V·I·PF covers both.
                bool three = cboPhase.Text.StartsWith("Three");
                double rt3 = three ? Math.Sqrt(3) : 1;

                // Every box is parsed, hidden ones too, so a non-number left in a hidden row still
                // raises the format error.
                double V = Val(txtV.Text);
                double I = Val(txtI.Text);
                double KW = Val(txtKW.Text);
                double HP = Val(txtHP.Text);
                // A blank or zero power factor falls back to 0.9, while a blank safety factor
                // means no margin.
                double PF = Val(txtPF.Text, 0.9);
                double SF = Val(txtSF.Text);
                double TR = Val(txtTR.Text);

                double safeI;

                // ---------- COOLING ----------
                if (cboMode.Text == "Cooling load (TR → kW)")
                {
                    // One TR is taken as 3.517 kW of cooling at a fixed COP of 3.2, so 10 TR gives
                    // 35.17 kW of cooling and 10.99 kW of electrical input.
                    double coolingKW = TR * 3.517;
                    double cop = 3.2;
                    double elecKW = coolingKW / cop;

                    txtResult.Text =
                        $"HVAC Cooling Load\r\n" +
                        $"-----------------\r\n" +
                        $"Cooling Load : {TR:F2} TR\r\n" +
                        $"Cooling kW   : {coolingKW:F2} kW\r\n" +
                        $"COP (assumed): {cop:F1}\r\n" +
                        $"Elec Input  : {elecKW:F2} kW";
                    return;
                }

                // ---------- ELECTRICAL ----------
                if (cboMode.Text == "Current (A)")
                    I = KW * 1000 / (rt3 * V * PF);
                else if (cboMode.Text == "Power (kW)")
                    KW = rt3 * V * I * PF / 1000;
                else if (cboMode.Text == "Voltage (V)")
                    V = KW * 1000 / (rt3 * I * PF);
                else if (cboMode.Text == "Motor current from HP")
                {
                    // One horsepower is taken as 0.746 kW before solving for current as in Current
                    // mode.
                    KW = HP * 0.746;
                    I = KW * 1000 / (rt3 * V * PF);
                }

                // Double division by zero yields Infinity or NaN instead of throwing, so this
                // check turns such results into an error that the catch below shows.
                if (double.IsNaN(I) || double.IsInfinity(I) || double.IsNaN(V) || double.IsInfinity(V))
                    throw new DivideByZeroException("Enter a voltage and a current other than zero.");

                // The safety factor is a percentage on top of the full-load current, so 17.0 A
                // with 25 % gives 21.25 A.
                safeI = I * (1 + SF / 100.0);

                txtResult.Text =
                    $"Electrical Result\r\n" +
                    $"-----------------\r\n" +
                    $"Phase          : {(three ? "Three Phase" : "Single Phase")}\r\n" +
                    $"Voltage        : {V:F1} V\r\n" +
                    $"Current (FLA)  : {I:F2} A\r\n" +
                    $"Design Current : {safeI:F2} A\r\n" +
                    $"Power          : {KW:F2} kW";
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Calculation Error");
            }
        }

        // ================= HELPERS =================

        private void ReflowRows()
        {
            // Rows start 25 px down, below the group caption, and are 30 px apart. Labels sit 3 px
            // lower to line up with the text box text.
            int y = 25;
            int rowH = 30;

            foreach (var pair in new (Label lbl, TextBox txt)[] {
        (lblV,txtV),(lblI,txtI),(lblKW,txtKW),
        (lblHP,txtHP),(lblPF,txtPF),(lblSF,txtSF),(lblTR,txtTR)
    })
            {
                if (pair.lbl.Visible)
                {
                    pair.lbl.Top = y + 3;
                    pair.txt.Top = y;
                    y += rowH;
                }
            }

            // The group fits exactly the visible rows plus 10 px, so five rows end at y = 175 and
            // give a height of 185.
            grpElec.Height = y + 10;
        }

        void HideAllRows()
        {
            Hide(lblV, txtV); Hide(lblI, txtI); Hide(lblKW, txtKW);
            Hide(lblHP, txtHP); Hide(lblPF, txtPF); Hide(lblSF, txtSF);
            Hide(lblTR, txtTR);
        }

        void Hide(Label l, TextBox t) => l.Visible = t.Visible = false;
        void Show(Label l, TextBox t) => l.Visible = t.Visible = true;

        /// <summary>
        /// Parsing uses the invariant culture, so the decimal separator is always a dot. Blank text
        /// returns the default. An explicit 0 also returns the default, and text that is not a
        /// number throws a FormatException for Calculate to show.
        /// </summary>
        double Val(string s, double d = 0)
        {
            if (!double.TryParse(s,
                NumberStyles.Float,
                CultureInfo.InvariantCulture,
                out double v) && s.Trim() != "")
                throw new FormatException($"'{s}' is not a number.");
            return v == 0 ? d : v;
        }

        GroupBox MakeGroup(string t, int x, int y, int w, int h) =>
            new GroupBox { Text = t, Left = x, Top = y, Width = w, Height = h };

        Label MakeLabel(string t, int x, int y) =>
            new Label { Text = t, Left = x, Top = y, AutoSize = true };

        ComboBox MakeCombo(int x, int y, int w, params string[] i)
        {
            var c = new ComboBox
            {
                Left = x,
                Top = y,
                Width = w,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            c.Items.AddRange(i);
            // Preselecting the first item means cboMode.Text already holds a mode when UpdateUI
            // first runs.
            c.SelectedIndex = 0;
            return c;
        }

        /// <summary>
        /// Rows are created without a Top value, because ReflowRows gives each row its position.
        /// </summary>
        TextBox AddRow(GroupBox g, string label, out Label lbl, string def = "")
        {
            lbl = new Label
            {
                Text = label,
                Left = 15,
                AutoSize = true
            };

            var t = new TextBox
            {
                Left = 180,
                Width = 120,
                Text = def
            };

            g.Controls.Add(lbl);
            g.Controls.Add(t);
            return t;
        }
    }
}
