/*
 * Shows a modal dialog with a read-only description, an optional help icon with a tooltip, and one
 * radio button per RadioItem. It returns the id of the chosen item. The selection is kept in the
 * selectedRadioItemId field. FormRadioBox seeds that field with the caller's initial id, and each
 * button's CheckedChanged handler overwrites it with the id of the RadioItem stored in the
 * button's Tag. The method returns the field on OK, or null when the dialog is cancelled.
 */
using solvetra.WebActivity;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace solvetra.WebActivity
{
    public class MessageBoxRadio
    {
        /// <summary>
        /// Shared by FormRadioBox and the CheckedChanged handler, so one instance must show one
        /// dialog at a time.
        /// </summary>
        string selectedRadioItemId = "";
        [DllImport("User32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Acts only when a button becomes checked. The previously checked button raises the same
        /// event when it unchecks, and that call is ignored.
        /// </summary>
        private void radioButton_CheckedChanged(object sender, EventArgs e)
        {
            RadioButton radioButton = (RadioButton)sender;
            if (radioButton.Checked)
            {
                RadioItem selectedRadioItem = (RadioItem)radioButton.Tag;
                selectedRadioItemId = selectedRadioItem.id;
            }
        }

        public string FormRadioBox(string title, string description, List<RadioItem> items,
            string radioLabel, string selectedRadioItemId, string tooltipText = "")
        {

            using Form mBox = new Form();
            Label radioLabelView = new Label();
            // Seeded before the buttons are built, so pressing OK without clicking returns the
            // initial id, even when no item matches it.
            this.selectedRadioItemId = selectedRadioItemId;

            radioLabelView.Text = radioLabel;
            radioLabelView.Padding = new Padding(0, 10, 0, 0);
            radioLabelView.AutoSize = true;
            radioLabelView.Dock = DockStyle.Top;

            RichTextBox richText = new RichTextBox();
            richText.Text = description;
            richText.ReadOnly = true;
            richText.Size = new Size(300, 120);
            richText.ScrollBars = RichTextBoxScrollBars.Vertical;
            richText.Dock = DockStyle.Top;
            richText.BorderStyle = BorderStyle.None;

            Panel panel = new Panel();
            panel.Dock = DockStyle.Top;
            panel.Padding = new Padding(10, 10, 10, 10);
            panel.Size = new Size(400, 140);
            panel.BorderStyle = BorderStyle.FixedSingle;

            if (!string.IsNullOrEmpty(tooltipText))
            {
                PictureBox tooltipIcon = new PictureBox();
                // The path is relative to the working directory. The image and tooltip are
                // disposed when the form closes.
                tooltipIcon.Image = Image.FromFile("assets/question.png");
                tooltipIcon.SizeMode = PictureBoxSizeMode.Zoom;
                // Places the icon near the panel's right edge: the panel is 400 wide, so x is 385.
                tooltipIcon.Location = new Point(panel.Width - 15, 5);
                tooltipIcon.Size = new Size(20, 20);
                ToolTip toolTip = new ToolTip();
                toolTip.ToolTipIcon = ToolTipIcon.Info;
                toolTip.AutomaticDelay = 0;
                toolTip.AutoPopDelay = 50000;
                toolTip.SetToolTip(tooltipIcon, tooltipText);
                panel.Controls.Add(tooltipIcon);
                mBox.FormClosed += delegate (object o, FormClosedEventArgs a) {
                    tooltipIcon.Image.Dispose();
                    toolTip.Dispose();
                };
            }

            panel.Controls.Add(richText);

            mBox.Height = 370;
            mBox.Width = 450;
            mBox.Text = title;
            mBox.Padding = new Padding(10, 5, 10, 5);
            mBox.TopMost = true;



            var rBox = new GroupBox();
            rBox.Padding = new Padding(10, 0, 10, 10);
            rBox.Dock = DockStyle.Top;
            foreach (RadioItem item in items)
            {
                var radioButton = new RadioButton();
                radioButton.Text = item.name;
                radioButton.Tag = item;
                radioButton.Dock = DockStyle.Top;


                // Checked is set before the handler is attached, so no CheckedChanged call runs
                // here. The field already holds this id anyway.
                if (item.id == selectedRadioItemId)
                {
                    radioButton.Checked = true;
                }

                radioButton.CheckedChanged += new EventHandler(radioButton_CheckedChanged);

                rBox.Controls.Add(radioButton);
            }

            var okButton = new Button();
            okButton.Text = "OK";
            okButton.Dock = DockStyle.Top;
            okButton.Width = 50;
            var flPanel = new FlowLayoutPanel();
            flPanel.Dock = DockStyle.Top;
            flPanel.Padding = new Padding(0, 10, 0, 0);
            flPanel.Height = 20;
            okButton.Size = new System.Drawing.Size(70, 30);
            okButton.Click += delegate (Object o, EventArgs a) {
                mBox.DialogResult = DialogResult.OK;
                mBox.Close();
            };

            // Among controls docked to the top, the one added last is placed highest. From top to
            // bottom the order is therefore the description panel, the radio label, the radio
            // group, the spacer panel and the OK button.
            mBox.Controls.Add(okButton);
            mBox.Controls.Add(flPanel);
            mBox.Controls.Add(rBox);
            mBox.Controls.Add(radioLabelView);
            mBox.Controls.Add(panel);
            mBox.StartPosition = FormStartPosition.CenterScreen;
            mBox.FormBorderStyle = FormBorderStyle.FixedDialog;
            mBox.MaximizeBox = false;
            mBox.MinimizeBox = false;
            mBox.AcceptButton = okButton;

            mBox.Shown += delegate (object o, EventArgs args) {
                SetForegroundWindow(((Form)o).Handle);
            };

            mBox.ShowDialog();

            if (mBox.DialogResult == DialogResult.Cancel)
            {
                return null;
            }

            // Returns the field rather than the parameter, so a click on another item is reflected
            // in the result.
            return this.selectedRadioItemId;
        }
    }

    /// <summary>
    /// Id and display-name pair: the name becomes the radio button text, and the id is what
    /// FormRadioBox returns.
    /// </summary>
    public class RadioItem
    {

        public string id { get; set; }
        public string name { get; set; }

        public RadioItem(string id, string name)
        {
            this.id = id;
            this.name = name;
        }
    }
}
