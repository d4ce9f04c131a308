/*
 * Windows Forms window that searches the ready drives for .dll files, lets the user filter the
 * found paths by a substring, and copies the selected one into a folder the user picks. The scan
 * runs on a thread-pool task. Each match is sent back to the UI thread with Invoke, which adds it
 * both to the list box and to allDllFiles, the unfiltered list that search rebuilds from. A
 * CancellationTokenSource is created for each scan, shared with the Cancel button, and reset to
 * null when the scan ends. Install needs both a list selection and a chosen folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace MonkeLoader
{
    public class Form1 : Form
    {
        /// <summary>
        /// Null whenever no scan is running, which lets cancelButton_Click ignore clicks between
        /// scans.
        /// </summary>
        private CancellationTokenSource cts;

        // UI Controls
        private Button scanButton;
        private Button selectFolderButton;
        private Button installButton;
        private Button cancelButton;
        private ListBox dllListBox;
        private GroupBox mainBox;
        private ProgressBar scanProgress;
        private Label statusLabel;
        private TextBox searchBox;
        private Button searchButton;

        /// <summary>
        /// Stays empty until a folder is chosen, and installButton_Click refuses to copy while it
        /// is empty.
        /// </summary>
        private string selectedPath = string.Empty;

        // Pierwotna pełna lista znalezionych DLL – przydaje się przy wyszukiwaniu
        private List<string> allDllFiles = new List<string>();

        private System.ComponentModel.IContainer components = null;

        public Form1()
        {
            InitializeComponent();
            // The Cancel button is only shown while a scan runs; scanButton_Click shows it and
            // hides it again.
            cancelButton.Visible = false;
        }

        //////////////////////////////////////////////////////////////////////////
        // SCAN SYSTEM
        //////////////////////////////////////////////////////////////////////////
        private async void scanButton_Click(object sender, EventArgs e)
        {
            dllListBox.Items.Clear();
            // Both lists are cleared so a new scan does not append to the previous results.
            allDllFiles.Clear();
            statusLabel.Text = "Scanning for DLLs...";
            scanProgress.Visible = true;
            cancelButton.Visible = true;
            // Disabling Scan keeps a second scan from replacing cts while the first is still
            // running.
            scanButton.Enabled = false;

            cts = new CancellationTokenSource();
            try
            {
                await Task.Run(() =>
                {
                    DriveInfo[] drives = DriveInfo.GetDrives();
                    foreach (DriveInfo drive in drives)
                    {
                        if (drive.IsReady)
                        {
                            try
                            {
                                // A cancellation thrown anywhere in the recursion surfaces here
                                // and ends the drive loop. Any other exception for a drive is
                                // swallowed, so the next drive is still tried.
                                ScanDirectory(drive.RootDirectory.FullName, cts.Token);
                            }
                            catch (OperationCanceledException)
                            {
                                break;
                            }
                            catch { }
                        }
                    }
                }, cts.Token);

                // A cancellation caught inside the task still lets the task finish normally, so
                // this token check, not the catch below, decides which message is shown.
                if (cts != null && !cts.IsCancellationRequested)
                {
                    statusLabel.Text = $"Scan complete. Found {dllListBox.Items.Count} DLLs.";
                }
                else
                {
                    statusLabel.Text = "Scan canceled.";
                }
            }
            catch (OperationCanceledException)
            {
                // Reached when awaiting the task itself throws a cancellation, for example when
                // the token passed to Task.Run was cancelled before the delegate started.
                statusLabel.Text = "Scan canceled.";
            }
            finally
            {
                scanProgress.Visible = false;
                cancelButton.Visible = false;
                scanButton.Enabled = true;
                // Resetting to null turns Cancel clicks into no-ops until the next scan.
                cts = null;
            }
        }

        /// <summary>
        /// Depth-first walk: the DLLs in path come first, then each subdirectory in turn.
        /// Unreadable directories and other errors are skipped silently, and only cancellation
        /// propagates to the caller.
        /// </summary>
        private void ScanDirectory(string path, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            try
            {
                string[] files = Directory.GetFiles(path, "*.dll");
                foreach (var file in files)
                {
                    // Checking for each file lets a cancel take effect even inside a directory
                    // with many DLLs.
                    token.ThrowIfCancellationRequested();
                    // Aktualizacja UI z wątku roboczego
                    this.Invoke((Action)(() =>
                    {
                        // Runs on the UI thread through Invoke, so both collections are only
                        // changed there, and the scan thread waits for each add to finish.
                        dllListBox.Items.Add(file);
                        allDllFiles.Add(file);
                    }));
                }
                string[] dirs = Directory.GetDirectories(path);
                foreach (var dir in dirs)
                {
                    token.ThrowIfCancellationRequested();
                    ScanDirectory(dir, token);
                }
            }
            catch (UnauthorizedAccessException) { }
            catch (OperationCanceledException) { throw; }
            catch { }
        }

        private void cancelButton_Click(object sender, EventArgs e)
        {
            if (cts != null && !cts.IsCancellationRequested)
            {
                // This only signals the token. The scan stops at its next check, and the finally
                // block in scanButton_Click restores the buttons.
                cts.Cancel();
                statusLabel.Text = "Canceling scan...";
            }
        }

        //////////////////////////////////////////////////////////////////////////
        // PATH & INSTALL SYSTEM
        //////////////////////////////////////////////////////////////////////////
        private void selectFolderButton_Click(object sender, EventArgs e)
        {
            using (FolderBrowserDialog fbd = new FolderBrowserDialog())
            {
                if (fbd.ShowDialog() == DialogResult.OK)
                {
                    selectedPath = fbd.SelectedPath;
                    statusLabel.Text = "Selected path: " + selectedPath;
                }
            }
        }

        private void installButton_Click(object sender, EventArgs e)
        {
            if (dllListBox.SelectedItem == null)
            {
                MessageBox.Show("Please select a DLL from the list first.");
                return;
            }
            if (string.IsNullOrEmpty(selectedPath))
            {
                MessageBox.Show("Please select a folder/path first.");
                return;
            }
            try
            {
                string sourceFile = dllListBox.SelectedItem.ToString();
                // The destination keeps only the source file name. For example, C:\x\y\a.dll with
                // folder D:\m becomes D:\m\a.dll.
                string destFile = Path.Combine(selectedPath, Path.GetFileName(sourceFile));
                // Passing true overwrites any existing file of the same name in the target folder.
                File.Copy(sourceFile, destFile, true);
                statusLabel.Text = $"Installed {Path.GetFileName(sourceFile)} to {selectedPath}";
            }
            catch (Exception ex)
            {
                // Copy failures are shown to the user instead of propagating out of the handler.
                MessageBox.Show("Error installing DLL: " + ex.Message);
            }
        }

        //////////////////////////////////////////////////////////////////////////
        // SEARCH SYSTEM
        //////////////////////////////////////////////////////////////////////////
        private void searchButton_Click(object sender, EventArgs e)
        {
            // Matching is case-insensitive because both the query and each path are lowercased. It
            // matches anywhere in the full path, so "mods" also finds C:\Mods\a.dll.
            string query = searchBox.Text.Trim().ToLower();
            dllListBox.Items.Clear();

            // An empty or whitespace-only query restores the full list from allDllFiles.
            if (string.IsNullOrEmpty(query))
            {
                foreach (var dll in allDllFiles)
                {
                    dllListBox.Items.Add(dll);
                }
                statusLabel.Text = "Showing all DLLs.";
            }
            else
            {
                // The search runs against allDllFiles, so repeated searches always start from the
                // full scan result rather than the current filtered view.
                List<string> filtered = allDllFiles.FindAll(dll => dll.ToLower().Contains(query));
                foreach (var dll in filtered)
                {
                    dllListBox.Items.Add(dll);
                }
                statusLabel.Text = $"Search results: {filtered.Count} DLL(s) found.";
            }
        }

        //////////////////////////////////////////////////////////////////////////
        // UI INIT & DISPOSE
        //////////////////////////////////////////////////////////////////////////
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Creates and positions every control inside mainBox and wires the click handlers. It must
        /// run before the constructor touches cancelButton.
        /// </summary>
        private void InitializeComponent()
        {
            scanButton = new Button();
            selectFolderButton = new Button();
            installButton = new Button();
            cancelButton = new Button();
            dllListBox = new ListBox();
            mainBox = new GroupBox();
            scanProgress = new ProgressBar();
            statusLabel = new Label();
            searchBox = new TextBox();
            searchButton = new Button();
            mainBox.SuspendLayout();
            SuspendLayout();

            // scanButton
            scanButton.BackColor = System.Drawing.Color.Red;
            scanButton.FlatAppearance.BorderSize = 0;
            scanButton.FlatStyle = FlatStyle.Flat;
            scanButton.ForeColor = System.Drawing.Color.White;
            scanButton.Location = new System.Drawing.Point(20, 30);
            scanButton.Name = "scanButton";
            scanButton.Size = new System.Drawing.Size(120, 40);
            scanButton.TabIndex = 0;
            scanButton.Text = "Scan DLL's";
            scanButton.UseVisualStyleBackColor = false;
            scanButton.Click += scanButton_Click;

            // selectFolderButton
            selectFolderButton.BackColor = System.Drawing.Color.White;
            selectFolderButton.FlatAppearance.BorderSize = 0;
            selectFolderButton.FlatStyle = FlatStyle.Flat;
            selectFolderButton.ForeColor = System.Drawing.Color.Black;
            selectFolderButton.Location = new System.Drawing.Point(600, 30);
            selectFolderButton.Name = "selectFolderButton";
            selectFolderButton.Size = new System.Drawing.Size(160, 40);
            selectFolderButton.TabIndex = 1;
            selectFolderButton.Text = "Select Folder / Path";
            selectFolderButton.UseVisualStyleBackColor = false;
            selectFolderButton.Click += selectFolderButton_Click;

            // searchBox
            searchBox.BackColor = System.Drawing.Color.FromArgb(40, 40, 40);
            searchBox.ForeColor = System.Drawing.Color.White;
            searchBox.BorderStyle = BorderStyle.FixedSingle;
            searchBox.Location = new System.Drawing.Point(600, 80);
            searchBox.Name = "searchBox";
            searchBox.Size = new System.Drawing.Size(160, 23);
            searchBox.TabIndex = 7;

            // searchButton
            searchButton.BackColor = System.Drawing.Color.Red;
            searchButton.FlatAppearance.BorderSize = 0;
            searchButton.FlatStyle = FlatStyle.Flat;
            searchButton.ForeColor = System.Drawing.Color.White;
            searchButton.Location = new System.Drawing.Point(600, 110);
            searchButton.Name = "searchButton";
            searchButton.Size = new System.Drawing.Size(160, 30);
            searchButton.TabIndex = 8;
            searchButton.Text = "Search DLL";
            searchButton.UseVisualStyleBackColor = false;
            searchButton.Click += searchButton_Click;

            // installButton
            installButton.BackColor = System.Drawing.Color.Red;
            installButton.FlatAppearance.BorderSize = 0;
            installButton.FlatStyle = FlatStyle.Flat;
            installButton.ForeColor = System.Drawing.Color.White;
            installButton.Location = new System.Drawing.Point(20, 470);
            installButton.Name = "installButton";
            installButton.Size = new System.Drawing.Size(150, 40);
            installButton.TabIndex = 2;
            installButton.Text = "Install In Path";
            installButton.UseVisualStyleBackColor = false;
            installButton.Click += installButton_Click;

            // cancelButton
            cancelButton.BackColor = System.Drawing.Color.Red;
            cancelButton.FlatAppearance.BorderSize = 0;
            cancelButton.FlatStyle = FlatStyle.Flat;
            cancelButton.ForeColor = System.Drawing.Color.White;
            cancelButton.Location = new System.Drawing.Point(670, 470);
            cancelButton.Name = "cancelButton";
            cancelButton.Size = new System.Drawing.Size(90, 40);
            cancelButton.TabIndex = 6;
            cancelButton.Text = "Cancel";
            cancelButton.UseVisualStyleBackColor = false;
            cancelButton.Click += cancelButton_Click;

            // dllListBox
            dllListBox.BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            dllListBox.ForeColor = System.Drawing.Color.White;
            dllListBox.BorderStyle = BorderStyle.FixedSingle;
            dllListBox.FormattingEnabled = true;
            dllListBox.ItemHeight = 15;
            dllListBox.Location = new System.Drawing.Point(20, 80);
            dllListBox.Name = "dllListBox";
            dllListBox.Size = new System.Drawing.Size(560, 319);
            dllListBox.TabIndex = 3;

            // scanProgress
            scanProgress.Location = new System.Drawing.Point(20, 430);
            scanProgress.MarqueeAnimationSpeed = 30;
            scanProgress.Name = "scanProgress";
            scanProgress.Size = new System.Drawing.Size(740, 20);
            scanProgress.Style = ProgressBarStyle.Marquee;
            scanProgress.TabIndex = 4;
            scanProgress.Visible = false;

            // statusLabel
            statusLabel.ForeColor = System.Drawing.Color.White;
            statusLabel.Location = new System.Drawing.Point(20, 410);
            statusLabel.Name = "statusLabel";
            statusLabel.Size = new System.Drawing.Size(740, 20);
            statusLabel.TabIndex = 5;
            statusLabel.Text = "Ready";

            // mainBox
            mainBox.Controls.Add(scanButton);
            mainBox.Controls.Add(selectFolderButton);
            mainBox.Controls.Add(searchBox);
            mainBox.Controls.Add(searchButton);
            mainBox.Controls.Add(installButton);
            mainBox.Controls.Add(cancelButton);
            mainBox.Controls.Add(dllListBox);
            mainBox.Controls.Add(scanProgress);
            mainBox.Controls.Add(statusLabel);
            mainBox.ForeColor = System.Drawing.Color.White;
            mainBox.Location = new System.Drawing.Point(10, 10);
            mainBox.Name = "mainBox";
            mainBox.Size = new System.Drawing.Size(780, 520);
            mainBox.TabIndex = 6;
            mainBox.TabStop = false;
            mainBox.Text = "MonkeLoader";

            // Form1
            AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            BackColor = System.Drawing.Color.FromArgb(30, 30, 30);
            ClientSize = new System.Drawing.Size(800, 540);
            Controls.Add(mainBox);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Name = "Form1";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "MonkeLoader";
            mainBox.ResumeLayout(false);
            mainBox.PerformLayout();
            ResumeLayout(false);
        }
    }
}
