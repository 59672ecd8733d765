/*
 * Builds a small fixed dialog with a status label above a progress bar for counting through a
 * known number of cables. The total is fixed at construction and sets the bar's maximum.
 * UpdateProgress then moves the bar and rewrites the label with the count and the current cable
 * number.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace ValteVex
{
    internal class CableProgressForm : Form
    {
        private readonly Label _labelStatus;
        private readonly ProgressBar _progressBar;
        private readonly int _total;

        public CableProgressForm(int totalCables)
        {
            _total = totalCables;
            Text = "Cable Length Processing";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 100);
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;

            _labelStatus = new Label
            {
                Left = 12,
                Top = 10,
                Width = 390,
                Text = $"Processing 0 of {totalCables} cables..."
            };

            // The maximum is at least 1, so a run of zero cables still gets a valid range. With a
            // zero total, updates clamp to 0.
            _progressBar = new ProgressBar
            {
                Left = 12,
                Top = 40,
                Width = 390,
                Height = 20,
                Minimum = 0,
                Maximum = Math.Max(1, totalCables),
                Value = 0
            };

            Controls.Add(_labelStatus);
            Controls.Add(_progressBar);
        }

        public void UpdateProgress(int processed, string cableNo)
        {
            // Clamping keeps Value inside Minimum..Maximum, where ProgressBar would otherwise
            // throw. For example, processed 12 with a total of 10 shows 10 of 10.
            if (processed < 0) processed = 0;
            if (processed > _total) processed = _total;

            _progressBar.Value = processed;
            _labelStatus.Text = $"Processing {processed} of {_total} cables... (Current: {cableNo})";
        }
    }
}
