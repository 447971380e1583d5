/*
 * Shows a small always-on-top window with two drop panels. The left panel uses the standard
 * WinForms drag events and accepts file lists. The right panel is registered through
 * AsyncDropTarget and handles asynchronous drops. Both paths copy each dropped file into
 * af.TempPath under a cleaned name when that differs from its source path, then call
 * af.File_WriteCmd for the resulting path. The async path runs from the drag-enter handler, which
 * records the source's async mode, to a drop handler on a thread-pool thread, which awaits
 * HDROPProcessor and posts the result back to the UI thread. A 250 ms timer moves the window to a
 * position read from af.FileZuordnung and exits once that entry is over a second old.
 */
using System;
using System.IO;
using System.Diagnostics;
using System.Collections;
using System.Drawing;
using System.Text;
using System.Windows.Forms;

namespace DragDrop
{
    /// <summary>
    /// EmailDropForm dar.
    /// </summary>
    public class frmDrop : Form
    {
        /// <summary>
        /// Created in the Load handler and disposed in OnHandleDestroyed. Its constructor registers
        /// dropPanel with OLE at once.
        /// </summary>
        private AsyncDropTarget _dropTarget;

        private System.Windows.Forms.Panel dropPanel;
        private System.Windows.Forms.Label lblDropStatus;
        private System.Windows.Forms.Timer timer1;
        private System.Windows.Forms.Panel dropPanelClassic;
        private System.Windows.Forms.Label lblDropStatusClassic;

        /// <summary>
        /// Shared by the classic drop path, the timer and frmDrop_Load, which calls App_Init on it.
        /// </summary>
        private pnDragDrop.Af af = new pnDragDrop.Af();

        /// <summary>
        /// Written by the drag-enter handler from the source's async mode. It is read later by the
        /// drop handler on a thread-pool thread and by AsyncDrop_TodoWithData, and it keeps its
        /// last value between drags.
        /// </summary>
        private bool _isAsyncOperation = false;

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// InitializeComponent must run first because it creates the panels these handlers attach
        /// to. It also subscribes frmDrop_Load, so that handler runs before
        /// AsyncEmailDropForm_Load.
        /// </summary>
        public frmDrop()
        {
            InitializeComponent();
            Load += AsyncEmailDropForm_Load;

            // frmDrop classic
            dropPanelClassic.AllowDrop = true;
            // Only the classic panel gets AllowDrop. dropPanel is left without it so that its
            // window stays free for the registration AsyncDropTarget makes, which would otherwise
            // return DRAGDROP_E_ALREADYREGISTERED.
            dropPanelClassic.DragOver += dropPanelClassic_DragOver;
            dropPanelClassic.DragEnter += dropPanelClassic_DragEnter;
            dropPanelClassic.DragDrop += dropPanelClassic_DragDrop;
        }

        private void dropPanelClassic_DragOver(object sender, DragEventArgs e)
        {
        }

        /// <summary>
        /// Handles a classic drop by data format. A file list is copied into af.TempPath, and a
        /// file group descriptor without a file list ends the application. Anything else gets
        /// effect None.
        /// </summary>
        private void Drop(DragEventArgs e)
        {
            //
            // this method is called for types IO (drag outside) & OL (drag inside)
            //
            ArrayList allFiles = new ArrayList();

            try
            {
                if (e.Data.GetDataPresent("FileDrop"))
                {
                    // CAUTION: this are the files before renaming !! (in OL)
                    string[] files = (string[])e.Data.GetData("FileDrop");

                    foreach (string filePath in files)
                    {
                        // The target is af.TempPath joined with the cleaned file name. A source
                        // already at that path is not copied but is still listed.
                        string tPath = (af.TempPath + af.File_CleanName(Path.GetFileName(filePath)));

                        if (filePath != tPath)
                        {
                            af.file_copy(filePath, tPath);
                        }

                        allFiles.Add(tPath);
                    }

                    // write cmd afer final filename
                    foreach (string fpath in allFiles) {
                        // Runs only after every copy above has succeeded, because a failing copy
                        // throws into the catch before any command is written.
                        af.File_WriteCmd(fpath, "");
                    }

                }
                else if (e.Data.GetDataPresent("FileGroupDescriptor"))

                {
                    // This branch sets the status label, writes a marker file under
                    // af.TransferPath and then exits the application.
                    lblDropStatusClassic.Text = "Outlook Classic geht nicht";

                    af.File_WriteAllText(af.TransferPath + "OLClassic.txt", "Outlook Classic detected");

                    Application.Exit();
                }
                else
                {
                    e.Effect = DragDropEffects.None;
                }

            }
            catch (Exception ex)
            {
                // Any exception from a copy or a command write lands here. Files copied before the
                // failure stay in place and get no command.
                Debug.WriteLine($"Error handling drop: {ex.Message}");
                lblDropStatusClassic.Text = "Einfügefehler";
                lblDropStatusClassic.ForeColor = Color.Red;
            }
        }


        #region OL NEW

        /// <summary>
        /// Runs after frmDrop_Load. AsyncDropTarget registers the panel's handle at once, or later
        /// through its HandleCreated subscription.
        /// </summary>
        private void AsyncEmailDropForm_Load(object sender, EventArgs e)
        {
            lblDropStatus.Text = "> Neue Outlook";

            SetupAsyncDropTarget();
        }

        private void SetupAsyncDropTarget()
        {
            try
            {
                // AsyncDropTarget reports registration failures through a false return and Debug
                // output rather than exceptions. The catch below therefore sees only exceptions
                // from construction or subscribing, such as a null control.
                _dropTarget = new AsyncDropTarget(dropPanel);
                _dropTarget.OnDragEnter += AsyncDropTarget_OnDragEnter;
                _dropTarget.OnDragOver += AsyncDropTarget_OnDragOver;
                _dropTarget.OnDragLeave += AsyncDropTarget_OnDragLeave;
                _dropTarget.OnDrop += AsyncDropTarget_OnDrop;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error setting up drop target: {ex.Message}");
                lblDropStatus.Text = "Fehler bei Initialisierung";
                lblDropStatus.ForeColor = Color.Red;
            }
        }

        /// <summary>
        /// OLE calls this on the thread that registered the panel, so labels are written directly.
        /// It picks Copy when allowed, otherwise the allowed subset of Move and Link. For example,
        /// allowed Copy|Move (3) gives Copy (1), and allowed Move|Link (6) gives 6.
        /// </summary>
        private void AsyncDropTarget_OnDragEnter(object sender, AsyncDragEventArgs e)
        {
            if (e.Data != null)
            {
                // Prefer copy if it is allowed
                e.Effect = e.AllowedEffects & DragDropEffects.Copy;

                // If copy isn't allowed, try Move or Link
                if (e.Effect == DragDropEffects.None)
                {
                    e.Effect = e.AllowedEffects & (DragDropEffects.Move | DragDropEffects.Link);
                }

                // Check for async support
                var asyncCap = e.Data as IDataObjectAsyncCapability;
                if (asyncCap != null)
                {
                    // Stores the async mode in the form's own field, which AsyncDropTarget_OnDrop
                    // reads later. AsyncDropTarget keeps a separate flag of its own.
                    asyncCap.GetAsyncMode(out _isAsyncOperation);
                    if (_isAsyncOperation)
                    {
                        lblDropStatus.Text = "> Neue Outlook";
                        lblDropStatus.ForeColor = Color.Black;
                    }
                    else
                    {
                        _isAsyncOperation = true;
                        lblDropStatus.Text = "Nicht unterstützt";
                        lblDropStatus.ForeColor = Color.Red;
                    }
                }
                else
                {
                    lblDropStatus.Text = "Nicht unterstützt";
                    lblDropStatus.ForeColor = Color.Red;
                }
            }
            else
            {
                e.Effect = DragDropEffects.None;

                lblDropStatus.Text = "Nicht unterstützt";
                lblDropStatus.ForeColor = Color.Red;
            }
        }

        /// <summary>
        /// AsyncDropTarget.DragOver always passes a null data object, so the else branch is the one
        /// that runs. With Copy allowed it returns Copy. With only Move allowed it sets None, which
        /// ValidateEffect replaces with the preferred effect, Move.
        /// </summary>
        private void AsyncDropTarget_OnDragOver(object sender, AsyncDragEventArgs e)
        {
            if (e.Data != null)
            {
                // Prefer copy if it is allowed
                e.Effect = e.AllowedEffects & DragDropEffects.Copy;

                // If copy isn't allowed, try Move or Link
                if (e.Effect == DragDropEffects.None)
                {
                    e.Effect = e.AllowedEffects & (DragDropEffects.Move | DragDropEffects.Link);
                }
            }
            else
            {
                e.Effect = e.AllowedEffects & DragDropEffects.Copy;
            }
        }

        private void AsyncDropTarget_OnDragLeave(object sender, EventArgs e)
        {
            ResetDropPanel();
        }

        /// <summary>
        /// Restores the idle label text and the system text colour. When called off the UI thread,
        /// it posts itself through BeginInvoke and returns at once.
        /// </summary>
        private void ResetDropPanel()
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => ResetDropPanel()));
            }
            else
            {
                lblDropStatus.Text = "> Neue Outlook";
                lblDropStatus.ForeColor = SystemColors.ControlText;
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread started by AsyncDropTarget.Drop, so label writes go through
        /// the UI thread.
        /// </summary>
        private async void AsyncDropTarget_OnDrop(object sender, AsyncDragEventArgs e)
        {
            // As an async void method, this returns to HandleOnAsyncDrop at its first await.
            // Exceptions thrown after that await reach this catch rather than the caller.
            try
            {
                if (_isAsyncOperation)
                {
                    SetProgressText("Einfügen ...", "Async operation in progress, please wait...");

                    // Try to extract email attachment data
                    var emailData = await HDROPProcessor.TryProcessHDROPData(e.Data);

                    // A null result leaves the status label showing its in-progress text, and
                    // nothing further happens.
                    if (emailData != null)
                    {
                        AsyncDrop_TodoWithData(emailData);
                    }
                }
                else
                {
                    SetProgressText("sync ...", "");
                }

                return;
            }
            catch (Exception ex)
            {
                Debug.WriteLine($"Error handling drop: {ex.Message}");
                e.Effect = DragDropEffects.None;
                // Label writes go through BeginInvoke because this catch may run on the
                // thread-pool thread.
                BeginInvoke(new Action(() =>
                {
                    lblDropStatus.Text = "Einfügefehler";
                    lblDropStatus.ForeColor = Color.Red;
                }));
            }
        }

        /// <summary>
        /// Posts itself to the UI thread when needed. Only the first argument is applied, to the
        /// status label.
        /// </summary>
        private void SetProgressText(string dropLabelText, string resultsTextboxText)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke(new Action(() => SetProgressText(dropLabelText, resultsTextboxText)));
                return;
            }

            // Set the progress text immediately when drop is detected
            lblDropStatus.Text = dropLabelText;  // Clear any drag-over text
        }

        /// <summary>
        /// Re-posts itself to the UI thread when needed. It copies the file at FilePath into
        /// af.TempPath under a cleaned name, as the classic path does, then writes the command for
        /// the copied path.
        /// </summary>
        private void AsyncDrop_TodoWithData(EmailData emailData)
        {
            try
            {
                if (this.InvokeRequired)
                {
                    this.BeginInvoke(new Action(() => AsyncDrop_TodoWithData(emailData)));
                    return;
                }


                if (emailData == null)
                {
                    lblDropStatus.Text = "> Neue Outlook";

                    return;
                }

                // Update UI
                lblDropStatus.Text = _isAsyncOperation ?
                    "> Neue Outlook" : "Operation completed";

                // FileSize uses group separators, so 1234567 is shown as 1,234,567 under an
                // English culture.
                var results = new StringBuilder();
                results.AppendLine("--- Email Information ---");
                results.AppendLine($"Subject: {emailData.Subject}");
                results.AppendLine($"From: {emailData.From}");
                results.AppendLine($"To: {emailData.To}");
                results.AppendLine();
                results.AppendLine("--- File Information ---");
                results.AppendLine($"File: {emailData.FilePath}");
                results.AppendLine($"Type: {emailData.FileType}");
                results.AppendLine($"Size: {emailData.FileSize:N0} bytes");

                // A new instance initialised with this form is used here instead of the shared af
                // field.
                pnDragDrop.Af af = new pnDragDrop.Af();

                af.App_Init(this);

                string filePath = emailData.FilePath;
                string tPath = (af.TempPath + af.File_CleanName(Path.GetFileName(filePath)));

                if (filePath != tPath)
                {
                    af.file_copy(filePath, tPath);
                }

                // we change the filename, so we must create a new cmd
                af.File_WriteCmd(tPath, "");
            }
            catch (Exception ex)
            {
                // This catch runs on the UI thread, because the re-post above happens inside the
                // try, so labels are written directly.
                Debug.WriteLine($"Error handling drop: {ex.Message}");
                lblDropStatus.Text = "Einfügefehler";
                lblDropStatus.ForeColor = Color.Red;
            }
        }

        // Clean up async resources when form closes
        protected override void OnHandleDestroyed(EventArgs e)
        {
            // Detaches the handlers before Dispose, which unregisters the panel and releases the
            // OLE initialization AsyncDropTarget made. Clearing the field keeps a later handle
            // destruction from disposing it again.
            if (_dropTarget != null)
            {
                _dropTarget.OnDragEnter -= AsyncDropTarget_OnDragEnter;
                _dropTarget.OnDragOver -= AsyncDropTarget_OnDragOver;
                _dropTarget.OnDragLeave -= AsyncDropTarget_OnDragLeave;
                _dropTarget.OnDrop -= AsyncDropTarget_OnDrop;
                _dropTarget.Dispose();
                _dropTarget = null;
            }
            base.OnHandleDestroyed(e);
        }

        #endregion

        private void lblDropStatus_Click(object sender, EventArgs e)
        {

        }

        /// <summary>
        /// TopMost keeps this small window above other windows.
        /// </summary>
        private void frmDrop_Load(object sender, System.EventArgs e)
        {
            af.App_Init(this);

            // Optional: Form in den Vordergrund setzen
            this.TopMost = true;

        }

        /// <summary>
        /// Both branches set Copy, so any data entering the classic panel is accepted and sorted
        /// out in Drop.
        /// </summary>
        private void dropPanelClassic_DragEnter(object sender, DragEventArgs e)
        {

                // Check for file transfers
                if (e.Data.GetDataPresent(DataFormats.FileDrop))
                {
                    e.Effect = DragDropEffects.Copy;
                }
                // Prevent IDataObject2::EnumDAdvise errors by always allowing the drag
                else
                {
                    // Even if we don't support Outlook files, we allow the drag
                    // to prevent the IDataObject2::EnumDAdvise error
                    e.Effect = DragDropEffects.Copy;
                }
 
        }

        private void dropPanelClassic_DragDrop(object sender, DragEventArgs e)
        {
            Drop(e);
        }

        private void frmDrop_DragOver(object sender, DragEventArgs e)
        {

            if (e.Data.GetDataPresent(DataFormats.FileDrop))
            {
                e.Effect = DragDropEffects.Copy;
            }
            else if (e.Data.GetDataPresent("FileGroupDescriptor") && e.Data.GetDataPresent("FileContents"))
            {
                e.Effect = DragDropEffects.Copy;
            }
            else if (e.Data.GetDataPresent("FileGroupDescriptor"))
            {
                e.Effect = DragDropEffects.Copy;
            }
            else
            {
                e.Effect = DragDropEffects.Copy;
            }

        }

        /// <summary>
        /// Each tick re-reads af.FileZuordnung as semicolon-separated fields that start with a
        /// timestamp, x and y. Read or parse errors are ignored, and the next tick tries again.
        /// </summary>
        private void timer1_Tick(object sender, EventArgs e)
        {
            try
            {
                string zuordnung = File.ReadAllText(af.FileZuordnung);

                string[] split = zuordnung.Split(new Char[] { ';' });

                // scount counts separators, so a value of at least 10 needs 11 fields. For
                // example, a text with 10 fields gives 9 and is ignored.
                Int64 scount = split.Length - 1;

                // zeitangabe; x; y; filename; 

                if (scount >= 10)
                {
                    DateTime action = Convert.ToDateTime(split[0]);

                    Int32 x = Convert.ToInt32(split[1]);
                    Int32 y = Convert.ToInt32(split[2]);

                    // A timestamp more than one second old ends the application. For example, an
                    // entry written 1.2 s ago exits, while one written 0.5 s ago moves the form to
                    // the stored x and y.
                    if (action.AddSeconds(1) < DateTime.Now)
                    {
                        Application.Exit();
                    }
                    else
                    {
                        Location = new System.Drawing.Point(x, y);
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Verwendete Ressourcen bereinigen.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Disposing components also disposes timer1, which was created inside that container.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Lays out two 108x30 panels side by side in a 226x33 client area, with the classic panel
        /// at x 3 and the async panel at x 114. The 250 ms timer starts enabled.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(frmDrop));
            this.dropPanel = new System.Windows.Forms.Panel();
            this.lblDropStatus = new System.Windows.Forms.Label();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.dropPanelClassic = new System.Windows.Forms.Panel();
            this.lblDropStatusClassic = new System.Windows.Forms.Label();
            this.dropPanel.SuspendLayout();
            this.dropPanelClassic.SuspendLayout();
            this.SuspendLayout();

            //
            // dropPanel
            //
            this.dropPanel.BackColor = System.Drawing.Color.AliceBlue;
            this.dropPanel.Controls.Add(this.lblDropStatus);
            this.dropPanel.Location = new System.Drawing.Point(114, 2);
            this.dropPanel.Name = "dropPanel";
            this.dropPanel.Size = new System.Drawing.Size(108, 30);
            this.dropPanel.TabIndex = 0;

            //
            // lblDropStatus
            //
            this.lblDropStatus.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(185)))), ((int)(((byte)(215)))), ((int)(((byte)(255)))));
            this.lblDropStatus.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblDropStatus.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDropStatus.ForeColor = System.Drawing.Color.Black;
            this.lblDropStatus.Location = new System.Drawing.Point(0, 0);
            this.lblDropStatus.Margin = new System.Windows.Forms.Padding(0);
            this.lblDropStatus.Name = "lblDropStatus";
            this.lblDropStatus.Size = new System.Drawing.Size(108, 30);
            this.lblDropStatus.TabIndex = 0;
            this.lblDropStatus.Text = "> Neue Outlook";
            this.lblDropStatus.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            this.lblDropStatus.Click += new System.EventHandler(this.lblDropStatus_Click);

            //
            // timer1
            //
            this.timer1.Enabled = true;
            this.timer1.Interval = 250;
            this.timer1.Tick += new System.EventHandler(this.timer1_Tick);
            //
            // dropPanelClassic
            //
            this.dropPanelClassic.BackColor = System.Drawing.Color.AliceBlue;
            this.dropPanelClassic.Controls.Add(this.lblDropStatusClassic);
            this.dropPanelClassic.Location = new System.Drawing.Point(3, 2);
            this.dropPanelClassic.Name = "dropPanelClassic";
            this.dropPanelClassic.Size = new System.Drawing.Size(108, 30);
            this.dropPanelClassic.TabIndex = 1;

            //
            // lblDropStatusClassic
            //
            this.lblDropStatusClassic.BackColor = System.Drawing.Color.FromArgb(((int)(((byte)(210)))), ((int)(((byte)(230)))), ((int)(((byte)(255)))));
            this.lblDropStatusClassic.Dock = System.Windows.Forms.DockStyle.Fill;
            this.lblDropStatusClassic.Font = new System.Drawing.Font("Tahoma", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblDropStatusClassic.Location = new System.Drawing.Point(0, 0);
            this.lblDropStatusClassic.Margin = new System.Windows.Forms.Padding(0);
            this.lblDropStatusClassic.Name = "lblDropStatusClassic";
            this.lblDropStatusClassic.Size = new System.Drawing.Size(108, 30);
            this.lblDropStatusClassic.TabIndex = 0;
            this.lblDropStatusClassic.Text = "> Dateien";
            this.lblDropStatusClassic.TextAlign = System.Drawing.ContentAlignment.MiddleCenter;
            //
            // frmDrop
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(226, 33);
            this.Controls.Add(this.dropPanelClassic);
            this.Controls.Add(this.dropPanel);
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "frmDrop";
            this.Text = "ZENDAVIO Drag & Drop";
            this.Load += new System.EventHandler(this.frmDrop_Load);
            this.dropPanel.ResumeLayout(false);
            this.dropPanelClassic.ResumeLayout(false);
            this.ResumeLayout(false);

        }
    }
}
