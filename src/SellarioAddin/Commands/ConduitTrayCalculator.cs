/*
 * Shows a modal WinForms dialog from a Revit command that sizes a conduit or cable tray for up to
 * four groups of round cables. Each CableRowControl turns a diameter (mm or inch) and a quantity
 * into a circular area per cable. BtnCalculate_Click adds up the valid rows into a total area and
 * cable count. It then passes them, with a shared StringBuilder, to RunConduitCalculation or
 * RunTrayCalculation according to the Mode combo. Those methods walk size lists from ConduitData
 * or TrayData in order, take the first entry that fits, and write every step to the read-only
 * result box; the Revit document is not touched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ValteVex
{
    [Transaction(TransactionMode.Manual)]
    public class ConduitTrayCalculatorCommand : IExternalCommand
    {
        /// <summary>
        /// Opens no transaction and ignores commandData; it only hosts the calculator dialog and
        /// returns Succeeded however the dialog is closed.
        /// </summary>
        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            using (var frm = new ConduitTrayForm())
            {
                frm.ShowDialog();
            }
            return Result.Succeeded;
        }
    }

    /// <summary>
    /// Builds its layout in code with absolute pixel positions; the fields keep the controls that
    /// the calculation handlers read back after the user clicks Calculate.
    /// </summary>
    internal class ConduitTrayForm : Form
    {
        /// <summary>
        /// Fixed at four rows. Both the total-area loop and the single-core diameter loop walk it
        /// by index, so row 1 wins wherever the first valid row matters.
        /// </summary>
        private CableRowControl[] _rows;
        private ComboBox cboMode;
        private ComboBox cboConduitInstall;
        private ComboBox cboConduitMaterial;
        private ComboBox cboTrayMode;
        private Button btnCalculate;
        private TextBox txtResult;

        // logo in form
        private PictureBox picLogo;


        public ConduitTrayForm()
        {
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            this.Text = "Sellario Conduit / Tray Size Calculator";
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ClientSize = new System.Drawing.Size(780, 620);

            // ---------------- Cable rows (up to 4) ----------------
            int x = 10;
            // y is a running vertical cursor: each section adds a fixed step to it before placing
            // its controls, so moving a section means changing the steps after it.
            int y = 10;

            Label lblCables = new Label();
            lblCables.Text = "Cable data (up to 4 groups)";
            lblCables.AutoSize = true;
            lblCables.Left = x;
            lblCables.Top = y;
            lblCables.Font = new System.Drawing.Font(lblCables.Font, System.Drawing.FontStyle.Bold);
            this.Controls.Add(lblCables);

            y += 25;

            Label lblHeaderDia = new Label();
            lblHeaderDia.Text = "Dia";
            lblHeaderDia.AutoSize = true;
            lblHeaderDia.Left = x + 10;
            lblHeaderDia.Top = y;

            Label lblHeaderUnit = new Label();
            lblHeaderUnit.Text = "Unit";
            lblHeaderUnit.AutoSize = true;
            lblHeaderUnit.Left = x + 90;
            lblHeaderUnit.Top = y;

            Label lblHeaderQty = new Label();
            lblHeaderQty.Text = "Qty";
            lblHeaderQty.AutoSize = true;
            lblHeaderQty.Left = x + 160;
            lblHeaderQty.Top = y;

            Label lblHeaderArea = new Label();
            lblHeaderArea.Text = "Area per cable (in²)";
            lblHeaderArea.AutoSize = true;
            lblHeaderArea.Left = x + 210;
            lblHeaderArea.Top = y;

            this.Controls.Add(lblHeaderDia);
            this.Controls.Add(lblHeaderUnit);
            this.Controls.Add(lblHeaderQty);
            this.Controls.Add(lblHeaderArea);

            y += 20;

            // Rows are spaced 26 px apart, so the last one sits at y + 78; the later y += 114
            // moves the cursor below the row block with some margin.
            _rows = new CableRowControl[4];
            for (int i = 0; i < _rows.Length; i++)
            {
                CableRowControl row = new CableRowControl(x, y + i * 26);
                _rows[i] = row;

                // CableRowControl is not a Control itself, so its four child controls are added to
                // the form directly and the row object only keeps references for reading them
                // back.
                this.Controls.Add(row.TxtDia);
                this.Controls.Add(row.CboUnit);
                this.Controls.Add(row.TxtQty);
                this.Controls.Add(row.LblArea);
            }

            // ---------------- Mode selection ----------------
            y += 114;

            Label lblMode = new Label();
            lblMode.Text = "Mode:";
            lblMode.AutoSize = true;
            lblMode.Left = x;
            lblMode.Top = y;

            // Code elsewhere compares the selected item text with "Conduit", so this item text and
            // the one in BtnCalculate_Click and UpdateModeVisibility must stay identical.
            cboMode = new ComboBox();
            cboMode.DropDownStyle = ComboBoxStyle.DropDownList;
            cboMode.Items.Add("Conduit");
            cboMode.Items.Add("Cable Tray");
            cboMode.SelectedIndex = 0;
            cboMode.Left = x + 60;
            cboMode.Top = y - 3;
            cboMode.Width = 100;
            // Re-evaluates which combos are enabled each time the mode changes.
            cboMode.SelectedIndexChanged += (s, e) => UpdateModeVisibility();

            this.Controls.Add(lblMode);
            this.Controls.Add(cboMode);

            Label lblConduitInstall = new Label();
            lblConduitInstall.Text = "Conduit install:";
            lblConduitInstall.AutoSize = true;
            lblConduitInstall.Left = x + 180;
            lblConduitInstall.Top = y;

            cboConduitInstall = new ComboBox();
            cboConduitInstall.DropDownStyle = ComboBoxStyle.DropDownList;
            cboConduitInstall.Items.Add("Embedded (EM)");
            cboConduitInstall.Items.Add("Exposed (EX)");
            // Item order matters: RunConduitCalculation treats index 0 as embedded, and
            // UpdateModeVisibility enables the material combo only at index 1, so the default
            // Exposed choice starts with the material combo active.
            cboConduitInstall.SelectedIndex = 1;
            cboConduitInstall.Left = x + 300;
            cboConduitInstall.Top = y - 3;
            cboConduitInstall.Width = 130;
            // The material combo's enabled state depends on this choice as well, so it also
            // triggers UpdateModeVisibility.
            cboConduitInstall.SelectedIndexChanged += (s, e) => UpdateModeVisibility();

            this.Controls.Add(lblConduitInstall);
            this.Controls.Add(cboConduitInstall);

            Label lblConduitMat = new Label();
            lblConduitMat.Text = "Conduit type:";
            lblConduitMat.AutoSize = true;
            lblConduitMat.Left = x + 430;
            lblConduitMat.Top = y;

            cboConduitMaterial = new ComboBox();
            cboConduitMaterial.DropDownStyle = ComboBoxStyle.DropDownList;
            // The selected text is passed unchanged to ConduitData.GetExposedConduits, so these
            // strings act as lookup keys, not just labels.
            cboConduitMaterial.Items.Add("Rigid Galvanized Steel");
            cboConduitMaterial.Items.Add("PVC Sch 80");
            cboConduitMaterial.Items.Add("PVC Sch 40");
            cboConduitMaterial.SelectedIndex = 0;
            cboConduitMaterial.Left = x + 540;
            cboConduitMaterial.Top = y - 3;
            cboConduitMaterial.Width = 180;

            this.Controls.Add(lblConduitMat);
            this.Controls.Add(cboConduitMaterial);

            y += 30;

            Label lblTrayMode = new Label();
            lblTrayMode.Text = "Tray layout:";
            lblTrayMode.AutoSize = true;
            lblTrayMode.Left = x;
            lblTrayMode.Top = y;

            cboTrayMode = new ComboBox();
            cboTrayMode.DropDownStyle = ComboBoxStyle.DropDownList;
            // RunTrayCalculation checks only for index 0 (area fill); any other index takes the
            // width-based single-core path.
            cboTrayMode.Items.Add("Multicore (area fill)");
            cboTrayMode.Items.Add("Single-core 3φ sets (width)");
            cboTrayMode.SelectedIndex = 0;
            cboTrayMode.Left = x + 90;
            cboTrayMode.Top = y - 3;
            cboTrayMode.Width = 220;

            this.Controls.Add(lblTrayMode);
            this.Controls.Add(cboTrayMode);

            // ---------------- Calculate button ----------------
            y += 40;

            btnCalculate = new Button();
            btnCalculate.Text = "Calculate";
            btnCalculate.Left = x;
            btnCalculate.Top = y;
            btnCalculate.Width = 100;
            btnCalculate.Click += BtnCalculate_Click;

            this.Controls.Add(btnCalculate);

            // ---------------- Result box ----------------
            txtResult = new TextBox();
            txtResult.Left = 10;
            txtResult.Top = y + 40;
            txtResult.Width = 760;
            txtResult.Height = 260;
            txtResult.Multiline = true;
            txtResult.ScrollBars = ScrollBars.Vertical;
            txtResult.ReadOnly = true;

            this.Controls.Add(txtResult);

            // Must run after all three combos exist because it reads them. With the defaults
            // (Conduit, Exposed) it leaves install and material enabled and tray layout disabled.
            UpdateModeVisibility();

            // logo picturebox
            picLogo = new PictureBox();
            picLogo.Left = 450;
            picLogo.Top = 20;
            picLogo.Width = 130;
            picLogo.Height = 130;
            picLogo.SizeMode = PictureBoxSizeMode.Zoom;
            picLogo.BorderStyle = BorderStyle.FixedSingle;

            // path to logo.png in ProgramData
            string logoPath = @"C:\ProgramData\Sellario\Icons\logo.png";
            if (System.IO.File.Exists(logoPath))
            {
                // Image.FromFile keeps the file open until the image is disposed, so disposal is
                // tied to the form's Disposed event, which fires when the using block in Execute
                // ends.
                System.Drawing.Image logo = picLogo.Image = System.Drawing.Image.FromFile(logoPath);
                Disposed += (s, e) => logo.Dispose();
            }

            Controls.Add(picLogo);


        }

        /// <summary>
        /// Disables rather than hides controls. Install is enabled only in conduit mode, material
        /// only in conduit mode with Exposed (index 1), and tray layout only in tray mode; for
        /// example, choosing Cable Tray disables both conduit combos.
        /// </summary>
        private void UpdateModeVisibility()
        {
            bool conduit = (cboMode.SelectedItem.ToString() == "Conduit");
            cboConduitInstall.Enabled = conduit;
            cboConduitMaterial.Enabled = conduit &&
                                         cboConduitInstall.SelectedIndex == 1;
            cboTrayMode.Enabled = !conduit;
        }

        /// <summary>
        /// Gathers totals from the rows, rejects an all-empty input, then lets the mode-specific
        /// method append its report to the same builder. The result box is only replaced on
        /// success, so after an error it keeps the previous report.
        /// </summary>
        private void BtnCalculate_Click(object sender, EventArgs e)
        {
            try
            {
                // ---------------- Collect cable data ----------------
                double totalAreaIn2 = 0.0;
                int totalCables = 0;

                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                sb.AppendLine("Cable areas:");
                sb.AppendLine("--------------------------------");

                for (int i = 0; i < _rows.Length; i++)
                {
                    double diaIn;
                    double areaIn2;
                    int qty;

                    // Rows whose GetData returns false (blank, unparsable or non-positive diameter
                    // or quantity) are skipped without a message. Example: 25.4 mm × 3 gives 1.000
                    // in, 0.7854 in² per cable and a group area of 2.3562 in².
                    if (_rows[i].GetData(out diaIn, out areaIn2, out qty))
                    {
                        double groupArea = areaIn2 * qty;
                        totalAreaIn2 += groupArea;
                        totalCables += qty;

                        sb.AppendLine("Row " + (i + 1) +
                                      ": Dia=" + diaIn.ToString("F3", CultureInfo.InvariantCulture) +
                                      " in, Qty=" + qty +
                                      ", Area/cable=" + areaIn2.ToString("F4", CultureInfo.InvariantCulture) +
                                      " in², Group area=" + groupArea.ToString("F4", CultureInfo.InvariantCulture) + " in²");
                    }
                }

                // Stops here when no row was valid; the error goes to a message box and nothing is
                // written to the result box.
                if (totalCables == 0 || totalAreaIn2 <= 0.0)
                {
                    ShowError("Please enter at least one cable row with diameter and quantity.");
                    return;
                }

                sb.AppendLine("--------------------------------");
                sb.AppendLine("Total cables: " + totalCables);
                sb.AppendLine("Total area: " + totalAreaIn2.ToString("F4", CultureInfo.InvariantCulture) + " in²");
                sb.AppendLine();

                // ---------------- Mode switch ----------------
                if (cboMode.SelectedItem.ToString() == "Conduit")
                {
                    // Any exception thrown in either calculation is caught below and shown as a
                    // message box instead of reaching Revit.
                    RunConduitCalculation(sb, totalAreaIn2, totalCables);
                }
                else
                {
                    RunTrayCalculation(sb, totalAreaIn2, totalCables);
                }

                txtResult.Text = sb.ToString();
            }
            catch (Exception ex)
            {
                ShowError("Error: " + ex.Message);
            }
        }

        /// <summary>
        /// The fill factor depends on totalCables summed across all rows, not per row. So two rows
        /// of one cable each take the two-conductor limit of 31%, and three or more cables take
        /// 40%.
        /// </summary>
        private void RunConduitCalculation(System.Text.StringBuilder sb,
                                           double totalAreaIn2,
                                           int totalCables)
        {
            sb.AppendLine("=== CONDUIT SELECTION ===");

            // NEC fill factor by number of conductors
            double fill;
            if (totalCables == 1)
                fill = 0.53;
            else if (totalCables == 2)
                fill = 0.31;
            else
                fill = 0.40;

            sb.AppendLine("Number of conductors: " + totalCables);
            sb.AppendLine("Max NEC fill (cable area / conduit area): "
                + (fill * 100.0).ToString("F1") + " %");

            // Index 0 of the install combo is Embedded; this must match the item order set up in
            // InitializeComponents.
            bool isEmbedded = (cboConduitInstall.SelectedIndex == 0);

            if (isEmbedded)
            {
                sb.AppendLine("Install: Embedded (2\", 4\", 6\" conduits)");

                // Use embedded conduit list such as 2", 4", 6"
                List<ConduitSize> embedded = ConduitData.GetEmbeddedConduits();

                ConduitSize selected = null;
                double selectedFill = 0.0;

                // UsableAreaFor3Plus is treated as 40% of the conduit's internal area, so dividing
                // by 0.40 recovers the full area before the count-based fill is applied. Example:
                // usable 1.0 in² gives 2.5 in² of conduit area, allowing 0.775 in² for two cables
                // or 1.325 in² for one.
                foreach (var c in embedded)
                {
                    // Usable area for 3+ conductors
                    double usableForCables = c.UsableAreaFor3Plus;

                    // Convert to full internal area with the NEC 40% factor
                    double conduitArea = usableForCables / 0.40;

                    // NEC allowed cable area using the fill factor
                    double allowedCableArea = fill * conduitArea;

                    // Actual fill in percentage
                    double actualFill = (totalAreaIn2 / conduitArea) * 100.0;

                    sb.AppendLine(" - " + c.Name
                        + ": conduit area=" + conduitArea.ToString("F3", CultureInfo.InvariantCulture)
                        + " in², NEC allowed cable area=" + allowedCableArea.ToString("F3", CultureInfo.InvariantCulture)
                        + " in², actual fill=" + actualFill.ToString("F1", CultureInfo.InvariantCulture) + " %");

                    // The selected == null test keeps the earliest entry that fits, so the list's
                    // order decides the recommendation; later entries are still printed for
                    // comparison.
                    if (totalAreaIn2 <= allowedCableArea && selected == null)
                    {
                        selected = c;
                        selectedFill = actualFill;
                    }
                }

                // Reached when even the last listed size's allowed area is below the total cable
                // area.
                if (selected == null)
                {
                    sb.AppendLine();
                    sb.AppendLine("Result: No embedded conduit (2, 4, 6 in) satisfies NEC fill.");
                }
                else
                {
                    sb.AppendLine();
                    sb.AppendLine("Recommended embedded conduit: " + selected.Name);
                    sb.AppendLine("Actual fill (cable area / conduit area): "
                        + selectedFill.ToString("F1", CultureInfo.InvariantCulture) + " %");
                }
            }
            else
            {
                // Exposed conduits
                string material = cboConduitMaterial.SelectedItem.ToString();
                sb.AppendLine("Install: Exposed");
                sb.AppendLine("Conduit type: " + material);

                // Uses the same area arithmetic and first-fit selection as the embedded branch,
                // but over the list returned for the chosen material.
                List<ConduitSize> exposed = ConduitData.GetExposedConduits(material);

                ConduitSize selected = null;
                double selectedFill = 0.0;

                foreach (var c in exposed)
                {
                    double usableForCables = c.UsableAreaFor3Plus;
                    double conduitArea = usableForCables / 0.40;
                    double allowedCableArea = fill * conduitArea;
                    double actualFill = (totalAreaIn2 / conduitArea) * 100.0;

                    sb.AppendLine(" - " + c.Name
                        + ": conduit area=" + conduitArea.ToString("F3", CultureInfo.InvariantCulture)
                        + " in², NEC allowed cable area=" + allowedCableArea.ToString("F3", CultureInfo.InvariantCulture)
                        + " in², actual fill=" + actualFill.ToString("F1", CultureInfo.InvariantCulture) + " %");

                    if (totalAreaIn2 <= allowedCableArea && selected == null)
                    {
                        selected = c;
                        selectedFill = actualFill;
                    }
                }

                if (selected == null)
                {
                    sb.AppendLine();
                    sb.AppendLine("Result: No available conduit size satisfies NEC fill.");
                }
                else
                {
                    sb.AppendLine();
                    sb.AppendLine("Recommended conduit: " + selected.Name + " (" + material + ")");
                    sb.AppendLine("Actual fill (cable area / conduit area): "
                        + selectedFill.ToString("F1", CultureInfo.InvariantCulture) + " %");
                }
            }
        }

        private void RunTrayCalculation(System.Text.StringBuilder sb,
                                        double totalAreaIn2,
                                        int totalCables)
        {
            sb.AppendLine("=== CABLE TRAY SELECTION ===");

            // Index 0 sizes by total cable area against each tray's MaxArea; otherwise width is
            // estimated from cable diameter and count.
            if (cboTrayMode.SelectedIndex == 0)
            {
                // Multicore mode – area fill
                sb.AppendLine("Mode: Multicore (area fill)");

                TraySize selected = null;
                // Takes the first tray in TrayData.Trays order whose MaxArea holds the total area;
                // the break stops the scan there.
                foreach (TraySize ts in TrayData.Trays)
                {
                    if (totalAreaIn2 <= ts.MaxArea)
                    {
                        selected = ts;
                        break;
                    }
                }

                if (selected == null)
                {
                    sb.AppendLine("Result: No standard tray width (6–36\") can take this area per NEC 392.22.");
                }
                else
                {
                    // The reported fill uses width × 4 in as tray area, separate from the MaxArea
                    // used for selection. Example: a 12 in tray gives 48 in², and 10 in² of cable
                    // shows 20.8 %.
                    double trayArea = selected.WidthInches * 4.0; // height assumed
                    double utilization = (totalAreaIn2 / trayArea) * 100.0;

                    sb.AppendLine();
                    sb.AppendLine("Recommended tray width: " + selected.WidthInches + "\"");
                    sb.AppendLine("Tray height assumed: " + 4.0.ToString("F1", CultureInfo.InvariantCulture) + " in");
                    sb.AppendLine("Tray cross-sectional area: " + trayArea.ToString("F2", CultureInfo.InvariantCulture) + " in²");
                    sb.AppendLine("Cable area: " + totalAreaIn2.ToString("F2", CultureInfo.InvariantCulture) + " in²");
                    sb.AppendLine("Overall tray fill (cable / tray area): "
                        + utilization.ToString("F1", CultureInfo.InvariantCulture) + " %");
                }
            }
            else
            {
                // Single-core 3φ sets mode – width only
                sb.AppendLine("Mode: Single-core 3φ sets (width only)");
                sb.AppendLine("Assumption: 3 single-core cables per set (3-phase).");
                sb.AppendLine("Each set ≈ 3 × cable diameter footprint (2 bottom + 1 top + 1 dia gap).");

                // Use assumed diameter from first valid row
                double diaInches = 0.0;
                // Quantities are summed over every valid row, but only the first valid row's
                // diameter is kept. Example: rows of 1.0 in × 4 and 0.5 in × 2 give a diameter of
                // 1.0 in and 6 cores.
                int totalSingleCores = 0;

                for (int i = 0; i < _rows.Length; i++)
                {
                    double d;
                    double area;
                    int qty;
                    if (_rows[i].GetData(out d, out area, out qty))
                    {
                        totalSingleCores += qty;
                        if (diaInches == 0.0)
                            diaInches = d;
                    }
                }

                if (diaInches <= 0.0 || totalSingleCores == 0)
                {
                    sb.AppendLine();
                    sb.AppendLine("Result: Enter at least one cable row for single-core mode.");
                    return;
                }

                // Cores are grouped into sets of three, rounding up, and each set is given three
                // diameters of width. Example: 7 cores at 1.0 in make 3 sets and a width of 9.00
                // in; the first tray at least 9 in wide is then chosen.
                int sets = (int)Math.Ceiling(totalSingleCores / 3.0);
                double footprintWidth = sets * (3.0 * diaInches); // 3×dia per set

                sb.AppendLine();
                sb.AppendLine("Cable diameter used: " + diaInches.ToString("F3", CultureInfo.InvariantCulture) + " in");
                sb.AppendLine("Total single-core cables: " + totalSingleCores);
                sb.AppendLine("3-core sets: " + sets);
                sb.AppendLine("Estimated required tray width: "
                    + footprintWidth.ToString("F2", CultureInfo.InvariantCulture) + " in");

                TraySize sel = null;
                foreach (TraySize t in TrayData.Trays)
                {
                    if (t.WidthInches >= footprintWidth)
                    {
                        sel = t;
                        break;
                    }
                }

                sb.AppendLine();
                if (sel == null)
                {
                    sb.AppendLine("Result: No standard tray width (6–36\") is wide enough.");
                }
                else
                {
                    sb.AppendLine("Recommended tray width: " + sel.WidthInches + "\"");
                }
               
            }
        }

        /// <summary>
        /// Uses the form as owner so the warning stays in front of the calculator.
        /// </summary>
        private void ShowError(string msg)
        {
            MessageBox.Show(this, msg, "Conduit / Tray Calculator",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }

        /// <summary>
        /// One row of cable input: diameter, unit, quantity.
        /// Shows computed area-per-cable in a label.
        /// </summary>
        private class CableRowControl
        {
            public TextBox TxtDia { get; private set; }
            public ComboBox CboUnit { get; private set; }
            public TextBox TxtQty { get; private set; }
            public Label LblArea { get; private set; }

            /// <summary>
            /// Positions are offsets from (x, y) so each row lines up under the header labels.
            /// Quantity starts at "0", which GetData rejects, so untouched rows are skipped. Only
            /// diameter and unit changes refresh the area label, because quantity does not affect
            /// it.
            /// </summary>
            public CableRowControl(int x, int y)
            {
                TxtDia = new TextBox();
                TxtDia.Left = x + 10;
                TxtDia.Top = y;
                TxtDia.Width = 60;
                TxtDia.TextChanged += (s, e) => UpdateAreaLabel();

                CboUnit = new ComboBox();
                CboUnit.DropDownStyle = ComboBoxStyle.DropDownList;
                CboUnit.Items.Add("mm");
                CboUnit.Items.Add("inch");
                CboUnit.SelectedIndex = 0;
                CboUnit.Left = x + 80;
                CboUnit.Top = y;
                CboUnit.Width = 60;
                CboUnit.SelectedIndexChanged += (s, e) => UpdateAreaLabel();

                TxtQty = new TextBox();
                TxtQty.Left = x + 150;
                TxtQty.Top = y;
                TxtQty.Width = 40;
                TxtQty.Text = "0";

                LblArea = new Label();
                LblArea.Left = x + 210;
                LblArea.Top = y + 3;
                LblArea.Width = 150;
                LblArea.AutoSize = false;
                LblArea.Text = "-";
            }

            /// <summary>
            /// The outputs are zeroed first, but the diameter and area are assigned before the
            /// quantity is checked. So a false return caused by the quantity still leaves them
            /// non-zero; callers read the outputs only on true. Diameter parsing uses the invariant
            /// culture with NumberStyles.Float, so only a dot is accepted as the decimal separator.
            /// </summary>
            public bool GetData(out double diaInches, out double areaIn2, out int qty)
            {
                diaInches = 0.0;
                areaIn2 = 0.0;
                qty = 0;

                double dia;
                if (!double.TryParse(TxtDia.Text,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out dia))
                    return false;

                if (dia <= 0.0) return false;

                string unit = (CboUnit.SelectedItem != null)
                    ? CboUnit.SelectedItem.ToString()
                    : "mm";

                // Any unit other than "mm" is taken as inches. Example: 10 mm becomes 0.3937 in.
                if (unit == "mm")
                    diaInches = dia / 25.4;
                else
                    diaInches = dia;

                // Circle area πd²/4 in square inches. Example: 0.3937 in gives about 0.1217 in².
                areaIn2 = Math.PI * diaInches * diaInches / 4.0;

                int q;
                // Quantity parsing uses the current culture, unlike the invariant-culture diameter
                // parse above.
                if (!int.TryParse(TxtQty.Text, out q))
                    return false;

                if (q <= 0) return false;

                qty = q;
                return true;
            }

            /// <summary>
            /// Repeats GetData's parse and conversion for display only, so the two must be changed
            /// together to keep the label and the calculation in step.
            /// </summary>
            private void UpdateAreaLabel()
            {
                double dia;
                if (!double.TryParse(TxtDia.Text,
                        NumberStyles.Float,
                        CultureInfo.InvariantCulture,
                        out dia) || dia <= 0.0)
                {
                    LblArea.Text = "-";
                    return;
                }

                string unit = (CboUnit.SelectedItem != null)
                    ? CboUnit.SelectedItem.ToString()
                    : "mm";

                double diaInches = (unit == "mm") ? dia / 25.4 : dia;
                double areaIn2 = Math.PI * diaInches * diaInches / 4.0;

                LblArea.Text = areaIn2.ToString("F4", CultureInfo.InvariantCulture);
            }
        }
    }

    /// <summary>
    /// UsableAreaFor3Plus is compared with cable areas in square inches and divided by 0.40 by the
    /// calculator, so table values must use that unit and that basis.
    /// </summary>
    internal class ConduitSize
    {
        public string Name;
        public double UsableAreaFor3Plus;
    }
}
