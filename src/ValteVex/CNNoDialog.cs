/*
 * Modal Windows Forms dialog that collects the area code, noise rating, serial number, From/To IDs
 * and EM/EX mode for CNNoCommand. The constructor lays out fixed-position controls and fills the
 * boxes from the caller's prefills. It wires both radio buttons to UpdateSerialReadOnly, so the
 * serial box is locked whenever EM is selected. Callers read the values back through the read-only
 * properties after ShowDialog returns OK, and the text comes back untrimmed.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;

#nullable enable

namespace ValteVex
{
    /// <summary>
    /// Owns its controls through the Controls collection, so disposing the form disposes them.
    /// </summary>
    internal class CNNoDialog : Form
    {
        private readonly TextBox txtArea;
        private readonly TextBox txtNoise;
        private readonly TextBox txtSerial;
        private readonly TextBox txtFrom;   // From ID
        private readonly TextBox txtTo;     // To ID
        private readonly Button btnRun;
        private readonly Button btnCancel;
        /// <summary>
        /// Shows a red note when the caller found an existing serial; otherwise its text is empty.
        /// </summary>
        private readonly Label lblExistingNote;
        /// <summary>
        /// Both radios sit directly on the form, so Windows Forms makes them mutually exclusive.
        /// </summary>
        private readonly RadioButton rbEM;
        private readonly RadioButton rbEX;

        public string AreaCode => txtArea.Text;
        public string NoiseRating => txtNoise.Text;
        public string SerialNo => txtSerial.Text;
        public string FromID => txtFrom.Text;
        public string ToID => txtTo.Text;
        /// <summary>
        /// Returns "EM" or "EX"
        /// </summary>
        public string SelectedMode => rbEM.Checked ? "EM" : "EX";

        /// <summary>
        /// areaPrefill / noisePrefill may be "" (leave empty) or "<multiple values>" (just leave empty).
        /// fromId / toId prefills for the From/To fields.
        /// defaultModeIsEM = which radio is selected on open (true => EM).
        /// </summary>
        public CNNoDialog(string suggestedSerial, bool existingFound = false, string areaPrefill = "", string noisePrefill = "", string fromId = "", string toId = "", bool defaultModeIsEM = true)
        {
            // Centred on the parent, fixed in size and kept out of the taskbar, as a modal tool
            // dialog.
            this.Text = "Sellario_Conduit_No";
            this.StartPosition = FormStartPosition.CenterParent;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.ClientSize = new Size(540, 310);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.ShowInTaskbar = false;

            // Fixed pixel layout: labels sit at x 12 and inputs at x 160, and each row is 32 px
            // below the last, starting at 36. Each text box sits 4 px above its label's top. The
            // To ID row lands at 196 and the buttons at 240, inside the 310 px client height.
            int left = 12;
            int inputX = 160; // inputs start here
            int padding = 12;

            // Top: existing info (if any)
            lblExistingNote = new Label()
            {
                Left = left,
                Top = padding,
                Width = 500,
                Text = existingFound ? "Existing Number updated to loop" : "",
                ForeColor = existingFound ? Color.DarkRed : Color.Black,
                AutoSize = false
            };
            this.Controls.Add(lblExistingNote);

            // ----- Mode radio (EM / EX) -----
            int currentTop = padding + 24; // shift items below note
            var lbl = new Label() { Left = left, Top = currentTop + 4, Text = "Mode:", AutoSize = true };
            rbEM = new RadioButton() { Left = inputX, Top = currentTop, Width = 150, Text = "EM - Entire loop" };
            rbEX = new RadioButton() { Left = inputX + 160, Top = currentTop, Width = 200, Text = "EX - Single conduit" };
            this.Controls.Add(lbl);
            this.Controls.Add(rbEM);
            this.Controls.Add(rbEX);

            // set default
            if (defaultModeIsEM) rbEM.Checked = true; else rbEX.Checked = true;

            // ----- Area Code -----
            currentTop += 32;
            var lblArea = new Label() { Left = left, Top = currentTop, Text = "Area Code:", AutoSize = true };
            txtArea = new TextBox() { Left = inputX, Top = currentTop - 4, Width = 340 };

            // ----- Noise Rating -----
            currentTop += 32;
            var lblNoise = new Label() { Left = left, Top = currentTop, Text = "Noise Rating:", AutoSize = true };
            txtNoise = new TextBox() { Left = inputX, Top = currentTop - 4, Width = 340 };

            // ----- Serial No -----
            currentTop += 32;
            var lblSerial = new Label() { Left = left, Top = currentTop, Text = "Serial No:", AutoSize = true };
            txtSerial = new TextBox() { Left = inputX, Top = currentTop - 4, Width = 340 };

            // ----- From ID -----
            currentTop += 32;
            var lblFrom = new Label() { Left = left, Top = currentTop, Text = "From ID:", AutoSize = true };
            txtFrom = new TextBox() { Left = inputX, Top = currentTop - 4, Width = 340 };

            // ----- To ID -----
            currentTop += 32;
            var lblTo = new Label() { Left = left, Top = currentTop, Text = "To ID:", AutoSize = true };
            txtTo = new TextBox() { Left = inputX, Top = currentTop - 4, Width = 340 };

            // Buttons row (single row)
            btnRun = new Button() { Text = "Run", Left = inputX + 160, Width = 80, Top = currentTop + 44, DialogResult = DialogResult.OK };
            // Each button's DialogResult closes the modal form with that result when clicked, so
            // no click handlers are needed.
            btnCancel = new Button() { Text = "Cancel", Left = inputX + 250, Width = 80, Top = currentTop + 44, DialogResult = DialogResult.Cancel };

            // Add controls
            this.Controls.Add(lblArea);
            this.Controls.Add(txtArea);

            this.Controls.Add(lblNoise);
            this.Controls.Add(txtNoise);

            this.Controls.Add(lblSerial);
            this.Controls.Add(txtSerial);

            this.Controls.Add(lblFrom);
            this.Controls.Add(txtFrom);

            this.Controls.Add(lblTo);
            this.Controls.Add(txtTo);

            this.Controls.Add(btnRun);
            this.Controls.Add(btnCancel);

            // Accept/Cancel
            this.AcceptButton = btnRun;
            // Enter triggers Run and Esc triggers Cancel.
            this.CancelButton = btnCancel;

            // Prefill logic
            txtSerial.Text = suggestedSerial ?? "";
            // The "<multiple values>" sentinel from CNNoCommand becomes an empty box, and the hint
            // is kept in the box's Tag instead.
            txtArea.Text = (areaPrefill == "<multiple values>") ? "" : (areaPrefill ?? "");
            txtNoise.Text = (noisePrefill == "<multiple values>") ? "" : (noisePrefill ?? "");

            // If there were multiple values, show hint in tag
            if (areaPrefill == "<multiple values>") txtArea.Tag = "<multiple values present in loop>";
            if (noisePrefill == "<multiple values>") txtNoise.Tag = "<multiple values present in loop>";

            // From/To prefills (from network parameters if present)
            txtFrom.Text = fromId ?? "";
            txtTo.Text = toId ?? "";

            // Mode handling: when EM selected, serial field is readonly
            rbEM.CheckedChanged += (s, e) => UpdateSerialReadOnly();
            // Both radios raise CheckedChanged on a switch, so UpdateSerialReadOnly runs twice per
            // change; running it twice gives the same result.
            rbEX.CheckedChanged += (s, e) => UpdateSerialReadOnly();

            // Applies the initial lock for the default mode, because Checked was set above before
            // these handlers were attached.
            UpdateSerialReadOnly();
        }

        /// <summary>
        /// EM locks the serial box with a greyed background, so the whole loop gets the suggested
        /// serial. EX makes the box editable with the normal window colour.
        /// </summary>
        private void UpdateSerialReadOnly()
        {
            if (rbEM.Checked)
            {
                txtSerial.ReadOnly = true;
                txtSerial.BackColor = System.Drawing.SystemColors.ControlLight;
            }
            else
            {
                txtSerial.ReadOnly = false;
                txtSerial.BackColor = System.Drawing.SystemColors.Window;
            }
        }
    }
}
