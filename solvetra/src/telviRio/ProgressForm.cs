/*
 * Shows a top-most progress window with a progress bar, an optional top label and an extra
 * system-menu entry, and ends the process through Environment.Exit. Init builds the controls, asks
 * the overridable Start whether to go on, then shows the form and runs a message loop on the
 * calling thread. Progress may be called from other threads and marshals its updates onto the
 * form's thread. ShowBrowser and HideBrowser only track the isShown and _manualShow flags for
 * subclasses to act on. A manual request, from the menu entry or Ctrl+Y, pins the shown state.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;
using solvetra;

namespace telviRio
{

    public class ProgressForm : System.Windows.Forms.Form
    {
        #region system menu
        private const int WM_SYSCOMMAND = 0x112;
        /// <summary>
        /// This ID is passed to AppendMenu and matched against WParam in WndProc, so both uses must
        /// keep the same value.
        /// </summary>
        private int SYSMENU_SHOW_BROWSER_ID = 0x1;
        private const int MF_STRING = 0x0;
        private const int MF_SEPARATOR = 0x800;

        [DllImport("user32.dll", EntryPoint = "GetSystemMenu", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr GetSystemMenu(IntPtr hWnd, bool bRevert);
        [DllImport("user32.dll", EntryPoint = "AppendMenu", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool AppendMenu(IntPtr hMenu, int uFlags, int uIDNewItem, string lpNewItem);
        private string _title = string.Empty;
        public string Title
        {
            get => _title;
            set
            {
                _title = value;
                // Progress also prefixes the caption with _title, so setting Title fixes that
                // prefix for later progress captions.
                Text = _title;
            }
        }
        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Passing false for bRevert returns the window's own copy of the system menu, so the
            // appended items stay on this window.
            System.IntPtr systemMenu = GetSystemMenu(this.Handle, false);
            AppendMenu(systemMenu, MF_SEPARATOR, 0, string.Empty);       // Add a separator
            AppendMenu(systemMenu, MF_STRING, SYSMENU_SHOW_BROWSER_ID, "&Pokaż przeglądarkę");
        }


        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            // The base handler runs first so default system commands still work. The custom ID
            // then counts as a manual browser request.
            if ((m.Msg == WM_SYSCOMMAND) && ((int)m.WParam == SYSMENU_SHOW_BROWSER_ID))
            {
                ShowBrowser(true);
            }
        }
        #endregion



        public bool isEnd = false;
        public string labelTopText = null;
        protected ProgressBar progressBar;
        protected Label labelTop;
        public string logFilePath = null;
        public bool isShown = false;
        private bool _manualShow = false;
        private int _progressBarValue;

        private int _actualProgress = 0;

        public virtual void Init()
        {
            SaveFileLog("----------------------THREAD START----------------------", false);
            try
            {
                InitializeComponent();
                if (Start())
                {
                    Show();
                    // Application.Run without a form keeps this thread in a message loop that
                    // closing the form does not end. The process ends through ThreadAbortFunction
                    // instead.
                    Application.Run();
                }
            }
            catch (Exception ex)
            {
                // A failure during setup, Start or the message loop ends the process with exit
                // code 400 and the exception message.
                ThreadAbortFunction(400, ex.Message);
            }
        }


        public virtual bool Start()
        {
            return true;
        }

        /// <summary>
        /// The label is added only when labelTopText is set before Init calls this method.
        /// </summary>
        protected virtual void InitializeComponent()
        {
            progressBar = new ProgressBar()
            {
                Size = new Size(526, 88),
                TabIndex = 1,
                Dock = DockStyle.Fill,
                UseWaitCursor = true
            };
            Controls.Add(progressBar);
            labelTop = new Label()
            {
                Size = new Size(526, 30),
                TabIndex = 1,
                Dock = DockStyle.Top
            };

            if (string.IsNullOrEmpty(labelTopText) == false)
            {
                labelTop.Text = labelTopText;
                Controls.Add(labelTop);
            }

            Icon = solvetra.Resource1.solvetra;
            FormClosed += ProgressForm_FormClosed;
            KeyDown += ProgressForm_KeyDown;
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "PZSigner";
            TopMost = true;
            UseWaitCursor = true;
            ResumeLayout(false);
            PerformLayout();
        }



        /// <summary>
        /// A user close before isEnd is set records the interruption but does not exit here. Any
        /// other close reason, or a close after isEnd, exits with code 0.
        /// </summary>
        protected virtual void ProgressForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            if (isEnd)
            {
                ThreadAbortFunction(0, "OK");
                return;
            }

            if (e.CloseReason == CloseReason.UserClosing)
            {
                LogWriter.ResultFile("Operacja została przerwana przez użytkownika (1)", true, 100, false);
            }
            else
            {
                ThreadAbortFunction(0, "OK");
            }
        }

        protected void SaveFileLog(string logMessage, bool force = false)
        {
            // When force is false, the method returns without writing anything.
            if (!force)
            {
                return;
            }
            var repetition = false;
            do
            {
                try
                {
                    if (logFilePath != null)
                    {
                        // Each line has the form "date time|message".
                        var logMessageComplete = DateTime.Now.ToShortDateString() + @" " + DateTime.Now.ToLongTimeString() + @"|" + logMessage;
                        using (StreamWriter streamWriter = new StreamWriter(logFilePath, true))
                        {
                            streamWriter.WriteLine(logMessageComplete);
                        }
                    }

                    repetition = true;
                }

                catch (Exception)
                {
                    // A failed write is retried every 100 ms until it succeeds. A null logFilePath
                    // counts as success straight away.
                    Thread.Sleep(100);
                }

            } while (repetition == false);

        }

        protected virtual void ThreadAbortFunction(int exitCode, string outData)
        {
            // Example: exitCode 0 with isEnd false exits without writing a result file.
            if (isEnd || exitCode != 0)
            {
                LogWriter.ResultFile(outData, false, 1, true);
            }
            Environment.Exit(exitCode);
        }

        public virtual void Progress(int value, string text)
        {

            // Repeating the same value skips the bar update and the log entry, but the caption
            // below is still updated.
            if (_actualProgress != value)
            {
                _actualProgress = value;
                SaveFileLog("progress: " + value, false);

                if (progressBar != null)
                {
                    if (progressBar.InvokeRequired)
                    {
                        // ProgressInvoke takes no parameters, so the value is handed over through
                        // this field. Invoke waits until ProgressInvoke has run.
                        _progressBarValue = value;
                        progressBar.Invoke(new Action(ProgressInvoke));

                    }
                    else
                    {
                        // A value outside the bar's Minimum to Maximum range (0 to 100 by default)
                        // throws ArgumentOutOfRangeException.
                        progressBar.Value = value;
                    }

                }

            }

            if (InvokeRequired)
            {
                // Example: with Title "T" and text "x", the caption becomes "T: x".
                Invoke(new Action(() => Text = _title + ": " + text));
            }
            else
            {
                Text = _title + ": " + text;
            }

        }

        private void ProgressInvoke()
        {
            progressBar.Value = _progressBarValue;
        }

        protected void ProgressForm_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Control && e.KeyCode == Keys.Y)
            {
                ShowBrowser(true);
            }
        }
        public virtual void ShowBrowser(bool manualShow = false)
        {

            if (manualShow)
            {
                _manualShow = true;
            }

            isShown = true;
        }
        public virtual bool HideBrowser()
        {
            // This class never clears _manualShow, so after any manual show HideBrowser keeps
            // returning false.
            if (isShown == false || _manualShow == true)
            {
                return false;
            }
            isShown = false;
            return true;
        }
    }
}
