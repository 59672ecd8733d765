/*
 * Numbers a set of Revit cable trays after a licence check. It takes cable trays from the current
 * selection, or from a pick prompt when none are preselected. Next it ensures a noise rating: if
 * the first tray has none, the user picks one and it is written to every selected tray in its own
 * transaction. A form then asks for an area code and start number, and a second transaction writes
 * a serial number and raceway number to each tray in the order the selection returned them.
 * UserSettings keeps the last area code in a per-user file so the form can prefill it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Electrical;
using Autodesk.Revit.UI;
using Autodesk.Revit.UI.Selection;
using Sellario.License;

namespace ValteVex
{
    [Transaction(TransactionMode.Manual)]
    public class TrayNumberingCommand : IExternalCommand
    {
        // Parameter names
        private const string ParamNoiseRating = "Noise Rating";
        private const string ParamSerialNo    = "Serial No";
        private const string ParamRacewayNo   = "Raceway No";

        public Result Execute(
            ExternalCommandData commandData,
            ref string message,
            ElementSet elements)
        {
            // ==============================================================
            // LICENSE 
            // ==============================================================
            if (!LicenseManager.IsActivated())
            {
                // The activation form is shown once, and IsActivated is checked again after it
                // closes, so the command runs only if activation succeeded in that dialog.
                using (var frm = new ActivationForm())
                    frm.ShowDialog();

                if (!LicenseManager.IsActivated())
                    return Result.Cancelled;
            }

            return Run(commandData);
        }

        /// <summary>
        /// Does no licence check of its own; Execute gates the call.
        /// </summary>
        internal Result Run(ExternalCommandData commandData)
        {
            // ==============================================================
            // REVIT SETUP
            // ==============================================================
            UIDocument uiDoc = commandData.Application.ActiveUIDocument;
            Document doc = uiDoc.Document;

            // ==============================================================
            // SELECT CABLE TRAYS
            // ==============================================================
            var trays = new List<CableTray>();

            // A preselection takes priority. Non-tray elements in it are dropped, and if none of
            // it is a tray, the code falls through to the pick prompt.
            var preSelected = uiDoc.Selection.GetElementIds();
            if (preSelected.Count > 0)
            {
                foreach (var id in preSelected)
                {
                    if (doc.GetElement(id) is CableTray ct)
                        trays.Add(ct);
                }
            }

            if (trays.Count == 0)
            {
                try
                {
                    // Revit's PickObjects throws when the user cancels. The catch turns that, or
                    // any other failure during picking, into a cancelled result.
                    var refs = uiDoc.Selection.PickObjects(
                        ObjectType.Element,
                        "Select cable trays");

                    foreach (var r in refs)
                    {
                        if (doc.GetElement(r) is CableTray ct)
                            trays.Add(ct);
                    }
                }
                catch
                {
                    return Result.Cancelled;
                }
            }

            if (trays.Count == 0)
            {
                TaskDialog.Show("Tray Numbering", "No cable trays selected.");
                return Result.Cancelled;
            }

            // ==============================================================
            // GET NOISE RATING
            // ==============================================================
            string noise = GetNoiseRating(trays[0]);

            // Only the first tray is checked, so other selected trays keep whatever rating they
            // had unless this one is empty.
            if (string.IsNullOrEmpty(noise))
            {
                noise = AskNoiseRating();
                if (string.IsNullOrEmpty(noise))
                    return Result.Cancelled;

                // Committed before the numbering form opens, so the chosen rating stays on the
                // trays even if the user cancels the next dialog.
                using (Transaction tn = new Transaction(doc, "Tray Noise Rating"))
                {
                    tn.Start();
                    foreach (var tray in trays)
                        SetStringParam(tray, ParamNoiseRating, noise);
                    tn.Commit();
                }
            }

            // ==============================================================
            // INPUT FORM – AREA CODE + START NUMBER
            // ==============================================================
            string lastArea = UserSettings.LoadAreaCode();
            string area;

            using (var frm = new NumberingForm(lastArea))
            {
                if (frm.ShowDialog() != DialogResult.OK)
                    return Result.Cancelled;

                area = frm.AreaCode;
                // The area code is saved as soon as OK is pressed, before and independent of the
                // numbering transaction.
                UserSettings.SaveAreaCode(area);

                // ==========================================================
                // TRANSACTION
                // ==========================================================
                using (Transaction t = new Transaction(doc, "Tray Numbering"))
                {
                    t.Start();

                    // Numbers increase by one per tray. Example: start 1001 and area "A" give
                    // Serial No "1001" and Raceway No "A-TR1001" on the first tray, then 1002 on
                    // the next.
                    int rn = frm.StartNumber;

                    foreach (var tray in trays)
                    {
                        SetStringParam(tray, ParamSerialNo, rn.ToString());
                        SetStringParam(tray, ParamRacewayNo, $"{area}-TR{rn}");

                        rn++; // auto increment for next tray
                    }

                    t.Commit();
                }
            }

            TaskDialog.Show(
                "Success",
                "Tray numbering completed successfully.");

            return Result.Succeeded;
        }

        private static string GetNoiseRating(Element e)
        {
            return GetStringParam(e, ParamNoiseRating);
        }

        /// <summary>
        /// Returns null when the parameter does not exist, which the caller treats the same as an
        /// empty rating.
        /// </summary>
        private static string GetStringParam(Element e, string name)
        {
            Parameter p = e.LookupParameter(name);
            return p != null ? p.AsString() : null;
        }

        private static void SetStringParam(Element e, string name, string value)
        {
            Parameter p = e.LookupParameter(name);
            if (p != null && !p.IsReadOnly)
                p.Set(value);
        }

        /// <summary>
        /// Builds a throwaway dialog in code. Setting DialogResult from the OK click closes the
        /// modal form, while closing it any other way returns something other than OK, giving null
        /// so the command is cancelled.
        /// </summary>
        private string AskNoiseRating()
        {
            Form form = new Form
            {
                Text = "Select Noise Rating",
                Width = 280,
                Height = 170,
                StartPosition = FormStartPosition.CenterScreen
            };

            ComboBox cb = new ComboBox
            {
                Left = 50,
                Top = 30,
                Width = 160,
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            cb.Items.AddRange(new[] { "H", "P", "C", "M&I" });
            cb.SelectedIndex = 0;

            Button ok = new Button
            {
                Text = "OK",
                Left = 90,
                Top = 80,
                Width = 80
            };
            ok.Click += (s, e) => form.DialogResult = DialogResult.OK;

            form.Controls.Add(cb);
            form.Controls.Add(ok);

            using (form)
            {
                return form.ShowDialog() == DialogResult.OK
                    ? cb.SelectedItem.ToString()
                    : null;
            }
        }
    }

    /// <summary>
    /// Settings live in a per-user roaming file, and all I/O errors are swallowed so a settings
    /// problem never stops numbering. A file that exists but is blank loads as an empty string, not
    /// the built-in default, which is used only when the file is missing or unreadable.
    /// </summary>
    internal static class UserSettings
    {
        private static readonly string PathFile =
            Path.Combine(
                Environment.GetFolderPath(
                    Environment.SpecialFolder.ApplicationData),
                "Sellario",
                "TraySettings.cfg");

        public static string LoadAreaCode()
        {
            try
            {
                if (File.Exists(PathFile))
                    return File.ReadAllText(PathFile).Trim();
            }
            catch { }
            return "BRIVAVIK";
        }

        public static void SaveAreaCode(string value)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(PathFile));
                File.WriteAllText(PathFile, value);
            }
            catch { }
        }
    }

    internal class NumberingForm : Form
    {
        private TextBox txtArea;
        private TextBox txtStart;

        public string AreaCode { get; private set; }
        public int StartNumber { get; private set; }

        /// <summary>
        /// The OK handler trims the area code and accepts it even if empty. An unparsable or
        /// non-positive start number falls back to 1001; for example "abc" and "-5" both become
        /// 1001.
        /// </summary>
        public NumberingForm(string lastArea)
        {
            this.Text = "Tray Numbering";
            this.Width = 300;
            this.Height = 180;
            StartPosition = FormStartPosition.CenterScreen;

            Label l1 = new Label { Text = "Area Code", Left = 20, Top = 20 };
            Label l2 = new Label { Text = "Start No", Left = 20, Top = 55 };

            txtArea = new TextBox
            {
                Left = 120,
                Top = 18,
                Width = 120,
                Text = lastArea
            };

            txtStart = new TextBox
            {
                Left = 120,
                Top = 52,
                Width = 120,
                Text = "1001"
            };

            Button ok = new Button { Text = "OK", Left = 70, Top = 95, Width = 70 };
            Button c = new Button { Text = "Cancel", Left = 150, Top = 95, Width = 70 };

            ok.Click += (s, e) =>
            {
                AreaCode = txtArea.Text.Trim();
                int.TryParse(txtStart.Text, out int val);
                StartNumber = val <= 0 ? 1001 : val;
                DialogResult = DialogResult.OK;
            };

            c.Click += (s, e) => DialogResult = DialogResult.Cancel;

            Controls.AddRange(new Control[]
            {
                l1, l2, txtArea, txtStart, ok, c
            });
        }
    }
}
