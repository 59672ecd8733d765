/*
 * Modal dialog that lets the user choose CAD and/or PDF export and, for CAD, one of the document's
 * predefined DWG export setups. Callers read ExportCAD and ExportPDF straight from the checkboxes.
 * DwgOptions is only filled when Next is clicked. Next carries DialogResult.OK, so its Click
 * handler runs before ShowDialog returns and the caller can read DwgOptions right after an OK
 * result.
 */
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace ValteVex
{
    class ExportOptionsForm : Form
    {
        CheckBox chkCAD;
        CheckBox chkPDF;
        ComboBox cboDWG;

        /// <summary>
        /// Both checkboxes start checked, so both exports stay selected unless the user unticks
        /// one.
        /// </summary>
        public bool ExportCAD => chkCAD.Checked;
        public bool ExportPDF => chkPDF.Checked;

        /// <summary>
        /// Stays null if CAD is unticked, if the document has no predefined DWG setups, or if the
        /// dialog closes without Next, for example via the title-bar close button.
        /// </summary>
        public DWGExportOptions DwgOptions { get; private set; }

        public ExportOptionsForm(Document doc)
        {
            Text = "Sellario – CAD / PDF Export";
            Width = 540;
            Height = 320;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = false;

            Label lblSel = new Label()
            {
                Text = "Export Selection",
                Left = 20,
                Top = 10,
                Width = 250,
                Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold)
            };

            chkCAD = new CheckBox()
            {
                Text = "CAD (DWG)",
                Left = 20,
                Top = 35,
                Width = 200,
                Checked = true
            };

            chkPDF = new CheckBox()
            {
                Text = "PDF",
                Left = 20,
                Top = 60,
                Width = 200,
                Checked = true
            };

            Label lblDwg = new Label()
            {
                Text = "DWG Export Setup",
                Left = 20,
                Top = 95,
                Width = 250,
                Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold)
            };

            cboDWG = new ComboBox()
            {
                Left = 20,
                Top = 120,
                Width = 260,
                DropDownStyle = ComboBoxStyle.DropDownList
            };

            // Only setup names saved in this document are listed, and DropDownList stops free
            // text, so any selected name can be passed back to GetPredefinedOptions.
            foreach (var n in DWGExportOptions.GetPredefinedSetupNames(doc))
                cboDWG.Items.Add(n);

            // With zero setups nothing is selected, and the Next handler then leaves DwgOptions
            // null even with CAD ticked.
            if (cboDWG.Items.Count > 0)
                cboDWG.SelectedIndex = 0;

            Label lblPdf = new Label()
            {
                Text = "PDF Export Setup\n(Uses Revit default PDF export settings)",
                Left = 20,
                Top = 155,
                Width = 300,
                Height = 40,
                ForeColor = System.Drawing.Color.DimGray
            };


            // ================= ADD LOGO =================
            string logoPath = @"C:\ProgramData\Sellario\Icons\logo.png";
            // The logo is optional; when the file is absent, the right side of the dialog stays
            // empty.
            if (System.IO.File.Exists(logoPath))
            {
                PictureBox logo = new PictureBox
                {
                    Image = System.Drawing.Image.FromFile(logoPath),
                    Left = 320,
                    Top = 35,
                    Width = 180,
                    Height = 180,
                    SizeMode = PictureBoxSizeMode.Zoom
                };
                this.Controls.Add(logo);
                // Image.FromFile keeps the file locked until the image is disposed, so the image
                // is captured here and disposed together with the form.
                System.Drawing.Image image = logo.Image;
                Disposed += (s, e) => image.Dispose();
            }

            Button ok = new Button()
            {
                Text = "Next",
                Left = 400,
                Top = 240,
                Width = 100,
                DialogResult = DialogResult.OK
            };

            ok.Click += (s, e) =>
            {
                // The options are built from the final selection at click time, not on each
                // selection change.
                if (chkCAD.Checked && cboDWG.SelectedItem != null)
                {
                    DwgOptions = DWGExportOptions.GetPredefinedOptions(
                        doc, cboDWG.SelectedItem.ToString());
                }
            };

            Controls.Add(lblSel);
            Controls.Add(chkCAD);
            Controls.Add(chkPDF);
            Controls.Add(lblDwg);
            Controls.Add(cboDWG);
            Controls.Add(lblPdf);
            Controls.Add(ok);
            // Pressing Enter also activates Next, which runs the same handler and closes the
            // dialog with OK.
            AcceptButton = ok;
        }
    }
}
