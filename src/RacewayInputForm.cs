/*
 * A small modal dialog that asks for one raceway number. OK and Cancel carry dialog results, so
 * clicking either closes the form and ShowDialog returns that result, after which the caller reads
 * RacewayNoText. Enter and Esc trigger the same buttons.
 */
using System.Windows.Forms;
using System.Drawing;

namespace ValteVex
{
    internal class RacewayInputForm : Form
    {
        private readonly TextBox _textBox;
        private readonly Button _btnOk;
        private readonly Button _btnCancel;
        private readonly Label _label;

        /// <summary>
        /// The text is returned exactly as typed, and trimming is left to the caller.
        /// </summary>
        public string RacewayNoText => _textBox.Text;

        public RacewayInputForm()
        {
            Text = "Enter Raceway No";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(350, 120);
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;

            _label = new Label
            {
                Left = 10,
                Top = 10,
                Width = 320,
                Text = "Raceway No:"
            };

            _textBox = new TextBox
            {
                Left = 10,
                Top = 30,
                Width = 320
            };

            _btnOk = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Left = 170,
                Top = 70,
                Width = 75
            };

            _btnCancel = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Left = 255,
                Top = 70,
                Width = 75
            };

            Controls.Add(_label);
            Controls.Add(_textBox);
            Controls.Add(_btnOk);
            Controls.Add(_btnCancel);

            // Enter acts as OK and Esc as Cancel, even while focus is in the text box.
            AcceptButton = _btnOk;
            CancelButton = _btnCancel;
        }
    }
}
