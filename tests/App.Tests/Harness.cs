using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using App;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace App.Tests
{
    /// <summary>
    /// The updater window as Program builds it, over a fresh set of stand-in units (stubs/hidstub.c),
    /// with its protected steps reachable from the tests.
    /// </summary>
    public class Harness : MainForm
    {
        public readonly string UnitFolder;
        readonly long logStart;

        Harness(string unitFolder, long logStart)
        {
            UnitFolder = unitFolder;
            this.logStart = logStart;
            CreateControl();
        }

        public static string SessionLog
        {
            get { return Path.Combine(AppPaths.LogDirectory, DateTime.Now.ToString("yyyyMMdd") + ".log"); }
        }

        public static byte[] Firmware
        {
            get { return File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "firmware.bin")); }
        }

        /// <summary>Plugs in the given number of fresh units, the last one misbehaving as fault says, and opens the window.</summary>
        public static Harness Start(int units, string fault = null)
        {
            string folder = Path.Combine(Path.GetTempPath(), "hidstub-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("HIDSTUB_DIR", folder);
            Environment.SetEnvironmentVariable("HIDSTUB_FAULT", fault);
            Plug(units);
            BootFlags.Verified = false;
            EnableLogging = true;
            ConfirmBeforeScan = false;
            AutoStart = false;
            IsPaused = false;
            return new Harness(folder, File.Exists(SessionLog) ? new FileInfo(SessionLog).Length : 0);
        }

        public static void Plug(int units)
        {
            Environment.SetEnvironmentVariable("HIDSTUB_UNITS", units.ToString());
        }

        /// <summary>What the session log gained since the window opened.</summary>
        public string NewLog()
        {
            using (FileStream file = new FileStream(SessionLog, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                file.Seek(logStart, SeekOrigin.Begin);
                return new StreamReader(file).ReadToEnd();
            }
        }

        public void Scan(int passes)
        {
            for (int pass = 0; pass < passes; pass++)
            {
                RefreshTimer_Tick(null, EventArgs.Empty);
            }
        }

        public string Cell(int row, int column)
        {
            return row < deviceGrid.Rows.Count ? deviceGrid.Rows[row].Cells[column].Value as string : null;
        }

        public int Stage { get { return BootStage; } }
        public Button UpdateButton { get { return ActionButton; } }
        public bool Key(Keys key) { Message message = new Message(); return ProcessCmdKey(ref message, key); }
        public int CountUnits() { return CountMatchingDevices(); }
        public void Program(int index) { ProgramDevice(index); }

        /// <summary>Runs an action of the window, answering with Yes any confirmation it asks for.</summary>
        public void Confirmed(Action action)
        {
            System.Windows.Forms.Timer answer = new System.Windows.Forms.Timer { Interval = 100 };
            answer.Tick += delegate
            {
                foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                {
                    if (form != this)
                    {
                        form.DialogResult = DialogResult.Yes;
                    }
                }
            };
            answer.Start();
            action();
            answer.Dispose();
        }

        /// <summary>Shows the window and clicks its update button, as a user does.</summary>
        public void PressUpdate()
        {
            Show();
            Confirmed(ActionButton.PerformClick);
        }

        /// <summary>Runs the window's message loop until done holds, for at most the given seconds.</summary>
        public static void Pump(Func<bool> done, int seconds = 30)
        {
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!done() && DateTime.Now < end)
            {
                Application.DoEvents();
                Thread.Sleep(20);
            }
            Application.DoEvents();
            Assert.True(done(), "timed out");
        }

        public void PumpUntilRunEnds()
        {
            Pump(() => CanCloseSafely && !StatusTimer.Enabled, 60);
        }

        protected override void Dispose(bool disposing)
        {
            RefreshTimer.Dispose();
            StatusTimer.Dispose();
            base.Dispose(disposing);
        }
    }
}
