using System.Drawing;
using System.Windows.Forms;

namespace App
{
    partial class MainForm
    {
        private System.ComponentModel.IContainer ComponentContainer;
        internal Panel optionsPanel;
        internal TextBox parameterBox, versionBox, countBox, badBox;
        internal Label versionLabel, statusLabel, messageLabel, CountLabel, TimeLabel, ErrorLabel, StatusLabel;
        internal DataGridView deviceGrid;
        internal Button closeButton;
        internal LinkLabel helpLink;

        private void InitializeComponent()
        {
            ComponentContainer = new System.ComponentModel.Container();
            optionsPanel = new Panel { Location = new Point(12, 44), Size = new Size(736, 84) };
            versionLabel = new Label { Location = new Point(12, 12), Size = new Size(600, 24), Font = new Font(Font.FontFamily, 12f, FontStyle.Bold) };
            parameterBox = NewBox(optionsPanel, "Parameters", 0, 0, 220);
            versionBox = NewBox(optionsPanel, "Version", 300, 0, 220);
            ResultBox = NewBox(optionsPanel, "Result", 0, 28, 60);
            VersionBox = NewBox(optionsPanel, "Version", 130, 28, 60);
            ModelBox = NewBox(optionsPanel, "Model", 260, 28, 60);
            SerialBox = NewBox(optionsPanel, "Serial", 390, 28, 60);
            StatusBox = NewBox(optionsPanel, "Status", 520, 28, 60);
            ErrorBox = NewBox(optionsPanel, "Error", 0, 56, 60);
            NoteBox = NewBox(optionsPanel, "Note", 130, 56, 60);
            IdBox = NewBox(optionsPanel, "Id", 260, 56, 60);
            TimeBox = NewBox(optionsPanel, "Time", 390, 56, 60);
            PathBox = NewBox(optionsPanel, "Path", 520, 56, 140);

            deviceGrid = new DataGridView
            {
                Location = new Point(12, 136), Size = new Size(736, 240), AllowUserToAddRows = false, ReadOnly = true,
                RowHeadersVisible = false, AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
            };
            deviceGrid.Columns.Add("device", "Device");
            deviceGrid.Columns.Add("firmware", "Firmware");
            deviceGrid.Columns.Add("status", "Status");
            deviceGrid.Columns.Add("progress", "Progress");

            countBox = NewBox(this, "Units", 12, 386, 50);
            statusLabel = new Label { Text = "Bad units", Location = new Point(150, 389), AutoSize = true, Visible = false };
            badBox = new TextBox { Location = new Point(220, 386), Size = new Size(50, 20), ReadOnly = true, Visible = false };
            ActionButton = new Button { Text = "Update", Location = new Point(560, 384), Size = new Size(90, 26), Enabled = false };
            closeButton = new Button { Text = "Close", Location = new Point(658, 384), Size = new Size(90, 26) };
            messageLabel = new Label { Location = new Point(12, 418), Size = new Size(736, 20) };
            StatusLabel = new Label { Location = new Point(12, 444), Size = new Size(240, 20) };
            CountLabel = new Label { Location = new Point(260, 444), Size = new Size(120, 20) };
            TimeLabel = new Label { Location = new Point(390, 444), Size = new Size(120, 20) };
            ErrorLabel = new Label { Location = new Point(520, 444), Size = new Size(228, 20), ForeColor = Color.Firebrick };
            helpLink = new LinkLabel { Text = "Help", Location = new Point(700, 14), AutoSize = true };

            ActionButton.Click += RunScan;
            closeButton.Click += CloseIfIdle;
            helpLink.LinkClicked += OpenHelpLink;
            Shown += ApplyTopMost;
            FormClosing += HandleFormClosing;

            Controls.AddRange(new Control[] { versionLabel, helpLink, optionsPanel, deviceGrid, statusLabel, badBox, ActionButton,
                closeButton, messageLabel, StatusLabel, CountLabel, TimeLabel, ErrorLabel });
            ClientSize = new Size(760, 474);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
        }

        /// <summary>Adds a captioned read-only box to a container and returns the box.</summary>
        TextBox NewBox(Control parent, string caption, int x, int y, int width)
        {
            Label label = new Label { Text = caption, Location = new Point(x, y + 3), AutoSize = true };
            TextBox box = new TextBox { Location = new Point(x + 70, y), Size = new Size(width, 20), ReadOnly = true };
            parent.Controls.Add(label);
            parent.Controls.Add(box);
            return box;
        }
    }
}
