/*
 * Modal checklist of the given sheets, each shown as its number and name. On OK, the checked lines
 * are mapped back to ViewSheet objects and added to SelectedSheets in list order. Closing any
 * other way leaves SelectedSheets empty.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Autodesk.Revit.DB;

namespace ValteVex
{
    class SheetPickerForm : Form
    {
        CheckedListBox list;

        public List<ViewSheet> SelectedSheets { get; } = new List<ViewSheet>();

        public SheetPickerForm(IEnumerable<ViewSheet> sheets)
        {
            Text = "Select Drawing Sheets";
            Width = 520;
            Height = 420;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;

            list = new CheckedListBox
            {
                Left = 10,
                Top = 10,
                Width = 490,
                Height = 330,
                CheckOnClick = true
            };

            // Items are plain strings, so the ViewSheet itself is not stored and has to be
            // recovered from the text later.
            foreach (var s in sheets)
                list.Items.Add(s.SheetNumber + " – " + s.Name, false);

            Button ok = new Button
            {
                Text = "OK",
                Left = 320,
                Top = 350,
                Width = 80,
                DialogResult = DialogResult.OK
            };

            ok.Click += (s, e) =>
            {
                foreach (string txt in list.CheckedItems)
                {
                    // The lookup re-enumerates sheets and matches on the number followed by the
                    // separator, so "A101 – Plan" matches sheet A101 but not sheet A10.
                    var sheet = sheets.First(sh => txt.StartsWith(sh.SheetNumber + " – "));
                    SelectedSheets.Add(sheet);
                }
            };

            Controls.Add(list);
            Controls.Add(ok);
            AcceptButton = ok;
        }
    }
}
