using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;
using RenreTor;

namespace App
{
    /// <summary>The window's state, its start, its timers and the device grid.</summary>
    public partial class MainForm
    {
        const int BlockSize = 64, ProgressColumn = 3;

        internal static MainForm Current;
        internal static bool AllowClose, CanCloseSafely, ConfirmBeforeScan, EnableLogging = true, IsAborted, IsPaused, IsReady,
            ShowAlerts, ShutdownRequested, UseFastMode;
        internal static int BootModeCount, LastTotal;
        internal static DateTime NextCheck;
        internal static StringBuilder OutputLog;
        internal static ElementType[] Plugins;

        internal static int ExpectedType { get { return BootFlags.Vid; } }
        internal int ExpectedProductId { get { return BootFlags.Pid; } }
        internal int BootloaderProductId { get { return BootFlags.ModulePid; } }

        protected int baseValue, TimeoutMilliseconds, entryIndex, idleCount, State, modeCode, reportCode, versionCode, usbCode, deviceCode;
        protected byte firstSetting, secondSetting, thirdSetting;
        protected bool useSecondVersion, scanning, hadFailure;
        protected int badCount, foundCount, nextIndex;
        protected internal int CurrentPosition;
        protected volatile bool IsBusy, IsPending;
        protected DateTime LastUpdate, LastRefresh;
        protected string RecoveryFile;
        protected List<byte[]> Names;
        protected internal Timer RefreshTimer, StatusTimer;

        List<CacheEntry> entries { get { return Entries; } }
        Button updateButton { get { return ActionButton; } }
        bool logEnabled { get { return EnableLogging; } }
        int fileCount { get { return CurrentPosition; } set { CurrentPosition = value; } }

        public MainForm()
        {
            InitializeComponent();
            InitializeWindow();
            BootFlags.ConnectedCount = CountMatchingDevices();
        }

        /// <summary>Sets up what the logger and the device list need: the line end of every log line, an empty
        /// device cache, the log directory and the firmware image, cut into the blocks ProgramDevice sends.</summary>
        protected void InitializeEnvironment()
        {
            LogFolder = Environment.NewLine;
            Entries = new List<CacheEntry>();
            Directory.CreateDirectory(AppPaths.LogDirectory);
            RecoveryFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firmware.bin");
            using (FileCleaner loader = new FileCleaner())
            {
                List<byte> image = loader.LoadBytes(RecoveryFile);
                Names = new List<byte[]>();
                for (int start = 0; start < image.Count; start += BlockSize)
                {
                    Names.Add(image.GetRange(start, Math.Min(BlockSize, image.Count - start)).ToArray());
                }
            }
        }

        /// <summary>
        /// Reads the unit's data report into the entry: raw data, firmware and bootloader versions, and
        /// whether it is queued for an update (its firmware differs from the profile's). False, with the
        /// cause in LastError, when the unit does not answer or its report is not valid.
        /// </summary>
        protected bool VerifyFirmware(ref CacheEntry entry)
        {
            byte[] data;
            using (FileCleaner loader = new FileCleaner())
            {
                data = loader.ReadFile(entry.FilePath);
            }
            if (data == null || data.Length == 0)
            {
                entry.LastError = RESULT.NO_REPLY.ToString();
                return false;
            }
            entry.RawData = data;
            if (data.Length < 9 || data[0] != BootFlags.Marker)
            {
                entry.LastError = RESULT.BAD_REPLY.ToString();
                return false;
            }
            Array.Copy(data, 1, entry.VersionBytes, 0, 4);
            Array.Copy(data, 5, entry.BootVersionBytes, 0, 4);
            entry.FirmwareVersion = string.Join(".", entry.VersionBytes[0], entry.VersionBytes[1], entry.VersionBytes[2]);
            entry.LastError = string.Empty;
            bool current = entry.VersionBytes[0] == BootFlags.VersionMajor && entry.VersionBytes[1] == BootFlags.VersionMinor
                && entry.VersionBytes[2] == BootFlags.VersionBuild;
            entry.Status[0] = (byte)(current ? 0 : 1);
            ConfirmBeforeScan |= !current;
            BootFlags.Verified = true;
            return true;
        }

        protected void RefreshTimer_Tick(object sender, EventArgs e)
        {
            ScanDevices();
        }

        /// <summary>
        /// Drives an update run after RunScan has started it: waits while units reboot (IsPending) or
        /// jobs have not all counted in BootStage; when a job saw its unit reboot, waits for the units to
        /// come back and lists them again; then programs the units found in bootloader mode, once a run;
        /// and at last ends the run.
        /// </summary>
        protected void StatusTimer_Tick(object sender, EventArgs e)
        {
            if (IsPending || BootStage < BootModeCount)
            {
                return;
            }
            if (AutoStart)
            {
                AutoStart = false;
                CountLabel.Text = Entries.FindAll(entry => entry.Programmed).Count.ToString();
                UpdateState();
                return;
            }
            if (!IsPaused && !IsReady)
            {
                BootStage = 0;
                BootModeCount = 0;
                CheckBootEntries();
                return;
            }
            StatusTimer.Enabled = false;
            RefreshTimer.Enabled = true;
            CanCloseSafely = true;
            EnableLogging = true;
            StatusLabel.Text = string.Concat(CountLabel.Text, " out of ", LastTotal.ToString());
            TimeLabel.Text = DateTime.Now.Subtract(LastRefresh).ToString(@"mm\:ss");
            ErrorLabel.Text = UseFastMode ? RESULT.PROGRAMMING_FAILURE.ToString() : string.Empty;
            StringBuilder log = new StringBuilder(OutputLog.ToString());
            OutputLog.Clear();
            foreach (StringBuilder buffer in LogBuffers)
            {
                log.Append(buffer.ToString());
                buffer.Clear();
            }
            ErrorLogger.WriteLog(log.ToString(), string.Empty);
        }

        /// <summary>Counts the cached units again; once the cache has been emptied, empties the device grid so
        /// the next scan numbers the units from 0.</summary>
        protected void RefreshDeviceList()
        {
            fileCount = Entries.Count;
            if (Entries.Count == 0)
            {
                nextIndex = 0;
                OnGrid(delegate { deviceGrid.Rows.Clear(); });
            }
        }

        /// <summary>Sets one cell of the device grid: the row is the unit's IndexID.</summary>
        protected void SetGridText(string text, int column, int row)
        {
            OnGrid(delegate { GridRow(row).Cells[column].Value = text; });
        }

        /// <summary>Shows a unit's path in its row's first cell and the text in the given column.</summary>
        protected void SetDeviceRow(string path, string text, int row, int column)
        {
            SetGridText(path, 0, row);
            SetGridText(text, column, row);
        }

        protected void SetRowText(string text, int row, int column) { SetGridText(text, column, row); }
        protected void SetDeviceStatus(string text, int row, int column) { SetGridText(text, column, row); }
        protected void ReportStatus(string text, int row, int column) { SetGridText(text, column, row); }
        protected void ShowStatus(string text, int row, int column) { SetGridText(text, column, row); }

        protected void UpdateProgress(string text, int percent, int row)
        {
            SetGridText(percent.ToString() + "%", ProgressColumn, row);
        }

        protected void ShowProgress(string text, int percent, int row) { UpdateProgress(text, percent, row); }

        /// <summary>Marks a unit's row while its blocks are being written.</summary>
        protected void SetDeviceBusy(int row, bool busy)
        {
            OnGrid(delegate { GridRow(row).DefaultCellStyle.BackColor = busy ? Color.LightYellow : Color.Empty; });
        }

        DataGridViewRow GridRow(int row)
        {
            while (deviceGrid.Rows.Count <= row)
            {
                deviceGrid.Rows.Add();
            }
            return deviceGrid.Rows[row];
        }

        /// <summary>Runs a grid change on the window's thread; worker threads post it there.</summary>
        void OnGrid(MethodInvoker change)
        {
            if (deviceGrid.InvokeRequired)
            {
                deviceGrid.BeginInvoke(change);
            }
            else
            {
                change();
            }
        }

        void ShowFileCount() { countBox.Text = fileCount.ToString(); }
        void MarkFileCount() { countBox.BackColor = Color.Lavender; }
        void ClearFileCountColor() { countBox.BackColor = SystemColors.Control; }
        void ShowBadCount() { badBox.Text = badCount.ToString(); }
        void SetBadBoxWarning() { badBox.BackColor = Color.LightSalmon; }
        void SetBadBoxVisibility() { badBox.Visible = ConfigReader.GetValue(3848) != 0; }
        void SetStatusLabelVisibility() { statusLabel.Visible = ConfigReader.GetValue(3852) != 0; }
        void SetBadBoxOk() { badBox.BackColor = Color.LightGreen; }
        void ResetBadBoxVisibility() { badBox.Visible = ConfigReader.GetValue(3856) != 0; }
        void ResetStatusLabelVisibility() { statusLabel.Visible = ConfigReader.GetValue(3860) != 0; }
        void SetUpdateReady() { updateButton.Enabled = ConfigReader.GetValue(3868) != 0; }
        void SetUpdateNotReady() { updateButton.Enabled = ConfigReader.GetValue(3876) != 0; }
    }
}
