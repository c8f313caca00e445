/*
 * Builds small WinForms dialogs and message helpers. SelectRolesForm and SelectFromList create a
 * form with a bound drop-down list and an OK button, and show it modally. They return the selected
 * value as a string, or null when the dialog ends with Cancel, which is also what closing from the
 * title bar gives. ShowFinalResultMessage instead shows a non-modal result window and hands it
 * back to the caller. Show and ShowAsync post a standard message box through the current
 * SynchronizationContext, and CloseFormHandler disposes the form behind an event.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using solvetra.classes;
using Form = System.Windows.Forms.Form;

namespace solvetra.WebActivity
{
    public class MessageBox
    {
        public static String[] currentAppParams;
    
        /// <summary>
        /// Win32 call used in every Shown handler here, so each new window is brought to the
        /// foreground above the previously active one.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern bool SetForegroundWindow(IntPtr hWnd);

        /// <summary>
        /// Binds the list to the role property for display and to roleId for the returned value.
        /// The label explains the choice, and the form keeps its default title.
        /// </summary>
        public string SelectRolesForm(List<Role> roles)
        {
            using Form mBox = new Form();
            Label roleLabel = new Label();

            roleLabel.Text = "Wybierz rolę";
            roleLabel.Location = new System.Drawing.Point(10, 10);
            roleLabel.AutoSize = true;

            mBox.Controls.Add(roleLabel);
            mBox.Height = 220;
            mBox.TopMost = true;
        
            var comboBox = new ComboBox();
            comboBox.Location = new System.Drawing.Point(10, 30);
            comboBox.Size = new System.Drawing.Size(260, 30);
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.DataSource = roles;
            comboBox.DisplayMember = "role";
            comboBox.ValueMember = "roleId";
        
            mBox.Controls.Add(comboBox);
        
            var okButton = new Button();
            okButton.Text = "OK";
            okButton.Location = new System.Drawing.Point(10, 70);
            okButton.Size = new System.Drawing.Size(260, 30);
            okButton.Click += delegate(Object o, EventArgs a)
            {
                mBox.DialogResult = DialogResult.OK;
                mBox.Close();
            };
            mBox.Controls.Add(okButton);
            mBox.StartPosition = FormStartPosition.CenterScreen;
            mBox.FormBorderStyle = FormBorderStyle.FixedDialog;
            mBox.MaximizeBox = false;
            mBox.MinimizeBox = false;
            // AcceptButton makes Enter act like clicking OK.
            mBox.AcceptButton = okButton;
        
            mBox.Shown += delegate (object o, EventArgs args) {
                SetForegroundWindow(((Form)o).Handle);
            };

            // Blocks until the form closes. OK sets DialogResult explicitly; any other way of
            // closing leaves it at Cancel.
            mBox.ShowDialog();
        
            if (mBox.DialogResult == DialogResult.Cancel)
            {
                return null;
            }

            return comboBox.SelectedValue.ToString();
        }
        
        
        /// <summary>
        /// Generic variant: displayMember and valueMember name properties of T used for the list
        /// text and the returned value. Layout shifts down by descriptionHeight. With the default
        /// 30, the list sits at y=60, the error label at 85 and the button at 110. Each control is
        /// windowWidth minus 40 wide, 420 by default.
        /// </summary>
        public string SelectFromList<T>(List<T> items, string displayMember, string valueMember, string title = "Wybierz opcję", string description = "", int descriptionHeight = 30, int windowWidth = 460, bool required = false)
        {
            using Form mBox = new Form();
            mBox.Text = title;
            int componentWindowMargin = 40;
            
            // Without a description no label is added, but the other controls still keep the
            // descriptionHeight offset.
            if (!string.IsNullOrEmpty(description))
            {
                Label errorLabel = new Label()
                {
                    Text = description,
                    Location = new System.Drawing.Point(10, 10),
                    Size = new System.Drawing.Size(windowWidth - componentWindowMargin, descriptionHeight),
                    AutoSize = true
                };
                mBox.Controls.Add(errorLabel);
            }

            mBox.Height = 180;
            mBox.Width = windowWidth;
            mBox.TopMost = true;

            var comboBox = new ComboBox()
            {
                Location = new System.Drawing.Point(10, 30+descriptionHeight),
                Size = new System.Drawing.Size(windowWidth - componentWindowMargin, 30),
                DropDownStyle = ComboBoxStyle.DropDownList,
                DataSource = items,
                DisplayMember = displayMember,
                ValueMember = valueMember
            };

            mBox.Controls.Add(comboBox);

            Label errorMessageLabel = new Label()
            {
                ForeColor = Color.Red,
                Location = new System.Drawing.Point(10, 55+descriptionHeight),
                Size = new System.Drawing.Size(windowWidth - componentWindowMargin, 20),
                Text = "",
                Visible = false
            };
            
            mBox.Controls.Add(errorMessageLabel);
            
            var okButton = new Button()
            {
                Text = "OK",
                Location = new System.Drawing.Point(10, 80+descriptionHeight),
                Size = new System.Drawing.Size(windowWidth - componentWindowMargin, 30)
            };

            // With required set, a null or empty selection shows the red label and returns without
            // closing. The dialog then stays open until a value is chosen or it is closed another
            // way, which yields null.
            okButton.Click += delegate(Object o, EventArgs a)
            {
                var selectedValue = comboBox.SelectedValue?.ToString();
                
                if (required)
                {
                    if (string.IsNullOrEmpty(selectedValue) || selectedValue == "")
                    {
                        errorMessageLabel.Text = "Pole jest wymagane";
                        errorMessageLabel.Visible = true;
                        return;
                    }
                }
                
                mBox.DialogResult = DialogResult.OK;
                mBox.Close();
            };

            mBox.Controls.Add(okButton);

            mBox.StartPosition = FormStartPosition.CenterScreen;
            mBox.FormBorderStyle = FormBorderStyle.FixedDialog;
            mBox.MaximizeBox = false;
            mBox.MinimizeBox = false;
            mBox.AcceptButton = okButton;

            mBox.Shown += delegate(object o, EventArgs args)
            {
                SetForegroundWindow(((Form)o).Handle);
            };

            mBox.ShowDialog();

            if (mBox.DialogResult == DialogResult.Cancel)
            {
                return null;
            }

            // The null-conditional returns null instead of throwing when nothing is selected or
            // the selected item's value member is null.
            return comboBox.SelectedValue?.ToString();
        }
        
        /// <summary>
        /// Not modal: Show returns at once, and the caller receives the form to close or dispose.
        /// The text box sits 30 pixels down, below the 20-pixel label, and is as wide as the form.
        /// </summary>
        public static Form ShowFinalResultMessage(string title, string information, string result)
        {
            var labelInfo = new Label()
            {
                Height = 20,
                Width = 460,
                Font = new Font("Arial", 10f),
                Text= information,
                BackColor = ColorTranslator.FromHtml("#FFFFFF")
            };
            
            var form = new Form()
            {
                StartPosition = FormStartPosition.CenterScreen,
                Text = title,
                FormBorderStyle = FormBorderStyle.FixedSingle,
                Width = 460,
                Height = 320,
                BackColor = ColorTranslator.FromHtml("#FFFFFF"),
                Controls = { labelInfo },
                Icon = Resource1.solvetra
            };

            var content = new TextBox();
            content.Text = result;
            content.Multiline = true;
            content.ScrollBars = ScrollBars.Vertical;
            content.Width = 460;
            content.Height = 300;
            content.BackColor = ColorTranslator.FromHtml("#f6f6f6");
            content.Padding = new Padding(5, 20, 5, 5);
            content.Location = new Point(0, 30);
            form.Controls.Add(content);
            form.MaximizeBox = false;
            form.TopMost = true;
            form.Shown +=  delegate (object o, EventArgs args) {
                SetForegroundWindow(((Form)o).Handle);
            };

            form.Show();
            return form;
        }
        /// <summary>
        /// Fire-and-forget. It posts to the current context, or to a new default
        /// SynchronizationContext whose Post runs the callback on a thread-pool thread. The caller
        /// is never told when the box closes.
        /// </summary>
        public static void Show(string message, string title = "Informacja") {
            (SynchronizationContext.Current ?? new SynchronizationContext()).Post(delegate(object o)
            {
                System.Windows.Forms.MessageBox.Show(message, title);
            }, null);
        }
        
        /// <summary>
        /// Like Show, but the returned task completes when the box is dismissed, and faults if
        /// showing it throws. With no current context, the box is shown synchronously and an
        /// already completed task is returned.
        /// </summary>
        public static Task ShowAsync(string message, string title = "Informacja")
        {
            var completionSource = new TaskCompletionSource<bool>();
            SynchronizationContext syncContext = SynchronizationContext.Current;
        
            if (syncContext == null)
            {
                System.Windows.Forms.MessageBox.Show(message, title);
                completionSource.SetResult(true);
                return completionSource.Task;
            }
        
            syncContext.Post(delegate (object o)
            {
                try
                {
                    System.Windows.Forms.MessageBox.Show(message, title);
                    completionSource.SetResult(true);
                }
                catch (Exception ex)
                {
                    completionSource.SetException(ex);
                }
            }, null);
            
            return completionSource.Task;
        }
        

        /// <summary>
        /// Fits a Click or Closed handler. A Form sender is disposed directly. Any other sender
        /// must be a control whose Parent is a Form, otherwise the casts throw.
        /// </summary>
        public static void CloseFormHandler(object sender, EventArgs e)
        {
            if (sender is Form)
            {
                ((Form)sender).Dispose();
            }
            else
            {
                ((Form)((Control)sender).Parent).Dispose();
            }
        }
    }
}
