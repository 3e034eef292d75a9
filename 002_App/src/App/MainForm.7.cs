/*
 * Starts a scan over cached file entries, handles the form's close and other small UI events, and
 * keeps shared state in static MainForm fields. RunScan selects entries whose first status byte is
 * nonzero and can ask the user to confirm. It can also check each selected entry's file header,
 * recording a LastError message when the file is missing, too short or for another device type. It
 * then resets the flags, flushes the output log and starts one foreground STA thread running
 * ProcessDevice per selected entry. HandleFormClosing cancels closing until CanCloseSafely is set,
 * waits for IsBusy to clear, then writes all buffered logs and releases plugins.
 */
namespace App {
    using ErrorCode = RenreTor.RESULT;
    using System;
    using System.IO;
    using System.Windows.Forms;
    using System.Management;
    using System.Threading;
    using System.Text;
    
    
    public partial class MainForm : System.Windows.Forms.Form {
        
        /// <summary>
        /// Runs on the UI thread, so the busy-wait and header reads below block the form until they
        /// finish. Every loop selects entries by the same nonzero Status[0] test, so the count in
        /// BootModeCount and the threads started agree only if no status changes between the loops.
        /// </summary>
        protected void RunScan(object sender, System.EventArgs e) {
            bool hasChanges = false;
            int index = 0;
            // Only entries with a nonzero first status byte are queued; with none queued the scan
            // returns without doing anything.
            while ((index < MainForm.Entries.Count)) {
                if ((MainForm.Entries[index].Status[0] != 0)) {
                    hasChanges = true;
                }
                index = index + 1;
            }
            if (!hasChanges) {
                return;
            }
            // ConfirmBeforeScan gates both this Yes/No prompt and the header checks further down,
            // and it is reset to false after them. Both therefore happen only on the first scan
            // after it is set.
            if (MainForm.ConfirmBeforeScan) {
                System.Windows.Forms.DialogResult answer = System.Windows.Forms.MessageBox.Show(@"There is data in Index ToBeChanged list. " +
                        "Are you sure, you are willing to overwrite the data.", "AC Firmware Upgrader", System.Windows.Forms.MessageBoxButtons.YesNo);
                if ((answer != System.Windows.Forms.DialogResult.Yes)) {
                    return;
                }
            }
            // The next check is scheduled 15 minutes ahead; a scan at 10:00 sets NextCheck to
            // 10:15.
            MainForm.NextCheck = System.DateTime.Now.Add(System.TimeSpan.FromMinutes(15));
            // CanCloseSafely is not set back to true in this method, so HandleFormClosing cancels
            // any close while devices are connected.
            MainForm.CanCloseSafely = false;
            this.CountLabel.Text = "";
            this.TimeLabel.Text = "";
            this.ErrorLabel.Text = "";
            this.ClearInputs();
            MainForm.ShowAlerts = false;
            MainForm.EnableLogging = false;
            MainForm.AutoStart = false;
            MainForm.IsAborted = false;
            MainForm.UseFastMode = false;
            MainForm.BootStage = 0;
            // The start line is wrapped in LogFolder on both sides, the same pattern used for the
            // stop line written when the form closes.
            MainForm.OutputLog.Append(string.Concat(this.LogFolder, System.DateTime.Now.ToString("hh:mm:ss.fff tt"), "\tOn-Demand Firmware Upgrade Update Started", this.LogFolder));
            MainForm.LastTotal = this.CurrentPosition;
            this.RefreshTimer.Enabled = true;
            this.StatusTimer.Enabled = true;
            bool reloaded = false;
            // Polls in 10 ms steps until IsBusy is false; if it never becomes false this loop does
            // not return.
            while ((this.IsBusy == true)) {
                System.Threading.Thread.Sleep(10);
            }
            if (MainForm.ConfirmBeforeScan) {
                for (int entryIndex = 0; (entryIndex 
                            < MainForm.Entries.Count); entryIndex = (entryIndex + 1)) {
                    if ((MainForm.Entries[entryIndex].Status[0] != 0)) {
                        // A new FileCleaner is created for each selected entry and disposed at the
                        // end of that iteration.
                        FileCleaner loader = new FileCleaner();
                        // Reads the block at header address 0. The checks below go from null, to
                        // empty, to under 150 bytes, to a device-type mismatch on byte 1. Each
                        // failure only sets LastError and leaves the entry selected.
                        byte[] data = loader.ReadBlock(loader.GetHeaderAddress(0), MainForm.Entries[entryIndex].FilePath);
                        if ((data == null)) {
                            MainForm.Entries[entryIndex].LastError = string.Concat("File with Index ID: ", MainForm.Entries[entryIndex].IndexID.ToString(), " not found.");
                        }
                        else {
                            if ((data.Length == 0)) {
                                MainForm.Entries[entryIndex].LastError = string.Concat("File with Index ID: ", MainForm.Entries[entryIndex].IndexID.ToString(), " not found.");
                            }
                            else {
                                if ((data.Length < 150)) {
                                    MainForm.Entries[entryIndex].LastError = string.Concat("File with Index ID: ", MainForm.Entries[entryIndex].IndexID.ToString(), " is either corrupted or invalid file.");
                                }
                                else {
                                    // On a mismatch the message casts byte 1 to the ErrorCode enum
                                    // alias and prints its member name, or the plain number when
                                    // no member has that value.
                                    if ((data[1] != BootFlags.DeviceType)) {
                                        CacheEntry entry = MainForm.Entries[entryIndex];
                                        string[] parts = new string[] {
                                                "File with Index ID: ",
                                                MainForm.Entries[entryIndex].IndexID.ToString(),
                                                " doesn\'t match with XTS5000 device firmware. It contains CRC for ",
                                                ((ErrorCode)(data[1])).ToString(),
                                                " device."};
                                        entry.LastError = string.Concat(parts);
                                    }
                                }
                            }
                        }
                        // This runs even after a short or mismatched header: any nonempty block
                        // whose first byte has bit 5 or bit 6 set (mask 96) triggers a second
                        // read.
                        if (((data != null) 
                                    && (data.Length > 0) 
                                    && ((data[0] & (32 + 64)) 
                                    > 0))) {
                            // The low five bits pick the section, 0 to 31; a first byte of 69
                            // passes the mask test (69 & 96 = 64) and gives section 69 & 31 = 5.
                            byte section = ((byte)((data[0] & 31)));
                            data = loader.ReadBlock(loader.GetSectionAddress(section), MainForm.Entries[entryIndex].FilePath);
                            reloaded = true;
                        }

                        loader.Dispose();
                    }
                }

                // The pause runs once after the loop, only if at least one section was read a
                // second time.
                if (reloaded) {
                    System.Threading.Thread.Sleep(5);
                }
            }

            MainForm.IsReady = false;
            MainForm.ConfirmBeforeScan = false;
            MainForm.BootModeCount = 0;
            // BootModeCount is recounted from zero; with three entries whose Status[0] values are
            // 1, 0 and 2 it ends at 2.
            for (int countIndex = 0; (countIndex 
                        < MainForm.Entries.Count); countIndex = (countIndex + 1)) {
                if ((MainForm.Entries[countIndex].Status[0] != 0)) {
                    MainForm.BootModeCount = (MainForm.BootModeCount + 1);
                }
            }

            // The output log, including the start line appended above, is written only when
            // nonempty, and it is cleared in either case.
            if ((MainForm.OutputLog.Length > 0)) {
                ErrorLogger.WriteLog(MainForm.OutputLog.ToString(), "");
            }

            MainForm.OutputLog.Clear();
            // Shows the current position against Footer, for example "3 out of " followed by the
            // Footer text.
            this.StatusLabel.Text = string.Concat("", this.CurrentPosition.ToString(), " out of ", MainForm.Footer);
            this.ActionButton.Enabled = true;
            MainForm.BootStage = 0;
            this.LastRefresh = System.DateTime.Now;
            // RefreshTimer was on only during the checks above; StatusTimer stays enabled.
            this.RefreshTimer.Enabled = false;
            int startIndex = 0;
            while ((startIndex 
                        < MainForm.Entries.Count)) {
                if ((MainForm.Entries[startIndex].Status[0] != 0)) {
                    System.Threading.Thread.Sleep(10);
                    // Each selected entry gets its own thread, started with its index boxed as
                    // object, after a 10 ms pause. The threads are foreground, so the process
                    // keeps running until they end.
                    System.Threading.Thread worker = new System.Threading.Thread(new System.Threading.ParameterizedThreadStart(this.ProcessDevice));
                    worker.SetApartmentState(System.Threading.ApartmentState.STA);
                    worker.IsBackground = false;
                    worker.Start(((object)(startIndex)));
                }

                startIndex = (startIndex + 1);
            }

            MainForm.IsPaused = false;
        }
        
        /// <summary>
        /// Closing goes ahead at once when no devices are connected. Otherwise it is cancelled
        /// until CanCloseSafely is true, and then the timer is stopped and the busy wait finishes
        /// before shared state is torn down.
        /// </summary>
        protected void HandleFormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e) {
            if ((BootFlags.ConnectedCount == 0)) {
                return;
            }

            if ((MainForm.CanCloseSafely == false)) {
                e.Cancel = true;
                return;
            }

            this.RefreshTimer.Enabled = false;
            while ((this.IsBusy == true)) {
                System.Threading.Thread.Sleep(10);
            }

            this.RefreshTimer.Dispose();
            // ShutdownRequested is set before Entries is cleared, with a 5 ms pause between the
            // two steps.
            MainForm.ShutdownRequested = true;
            System.Threading.Thread.Sleep(5);
            MainForm.Entries.Clear();
            if ((MainForm.OutputLog.Length > 0)) {
                ErrorLogger.WriteLog(MainForm.OutputLog.ToString(), "");
            }

            // All buffered logs are joined into one write prefixed with LogFolder; each buffer is
            // cleared after copying, then the list itself is emptied.
            System.Text.StringBuilder log = new System.Text.StringBuilder();
            log.Append(this.LogFolder);
            int index = 0;
            while ((index < MainForm.LogBuffers.Count)) {
                log.Append(MainForm.LogBuffers[index].ToString());
                MainForm.LogBuffers[index].Clear();
                index = index + 1;
            }

            ErrorLogger.WriteLog(log.ToString(), "");
            MainForm.LogBuffers.Clear();
            ElementType plugin;
            ElementType[] plugins = MainForm.Plugins;
            int pluginIndex = 0;
            // Null slots in Plugins are skipped; every other plugin is passed to
            // ErrorLogger.ReleasePlugin.
            while ((pluginIndex < plugins.Length)) {
                plugin = plugins[pluginIndex];
                if ((plugin != null)) {
                    ErrorLogger.ReleasePlugin(plugin);
                }

                pluginIndex = (pluginIndex + 1);
            }

            ErrorLogger.WriteLog(string.Concat(this.LogFolder, System.DateTime.Now.ToString("hh:mm:ss.fff tt"), "\tOn-Demand Firmware Upgrade Update Stopped", this.LogFolder), "");
        }
        
        /// <summary>
        /// With no devices connected the form is closed, but the lines after still run; TopMost is
        /// switched off and the window brought forward.
        /// </summary>
        protected void ApplyTopMost(object sender, System.EventArgs e) {
            if ((BootFlags.ConnectedCount == 0)) {
                this.Close();
            }

            this.TopMost = false;
            this.BringToFront();
        }
        
        /// <summary>
        /// Opens the vendor help page through the system's default handler for web addresses.
        /// </summary>
        protected void OpenHelpLink(object sender, System.EventArgs e) {
            System.Diagnostics.Process.Start("http://www.firmware-vendor.example");
        }
        
        /// <summary>
        /// Closes the form when AllowClose is false; the close still passes through
        /// HandleFormClosing, which can cancel it.
        /// </summary>
        private void CloseIfIdle(object sender, System.EventArgs e) {
            if ((MainForm.AllowClose == false)) {
                this.Close();
            }
        }
        
        /// <summary>
        /// The component container is disposed only on explicit disposal, not from a finalizer,
        /// before the base Form releases its own resources.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing) {
                if ((this.ComponentContainer != null)) {
                    this.ComponentContainer.Dispose();
                }
            }

            base.Dispose(disposing);
        }
    }
}
