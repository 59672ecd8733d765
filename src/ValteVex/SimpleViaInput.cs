/*
 * Minimal dialog with one text box plus OK and Cancel buttons. Each button's DialogResult closes
 * the form with that result, and Via returns the raw text, which the route command trims and
 * splits on commas.
 */
using System.Windows.Forms;
using Autodesk.Revit.Attributes;
using Autodesk.Revit.DB;
using Autodesk.Revit.UI;

namespace ValteVex
{
    internal class SimpleViaInputForm : Form
    {
        private TextBox textVia;
        private Button ok, cancel;

        public string Via => textVia.Text;

        public SimpleViaInputForm()
        {
            this.Width = 350;
            this.Height = 140;
            this.Text = "Cable VIA Input";

            textVia = new TextBox { Left = 10, Top = 10, Width = 300 };
            ok = new Button { Text = "OK", Left = 180, Top = 50, Width = 60 };
            cancel = new Button { Text = "Cancel", Left = 250, Top = 50, Width = 60 };
            ok.DialogResult = DialogResult.OK;
            cancel.DialogResult = DialogResult.Cancel;

            this.Controls.Add(textVia);
            this.Controls.Add(ok);
            this.Controls.Add(cancel);
        }
    }
}
