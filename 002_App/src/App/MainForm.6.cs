/*
 * Drives a polled device-recovery sequence for the form. UpdateState adds a configured step to the
 * shared State counter on each call. Depending on the range State falls into, it clears and
 * rebuilds Entries, rescans devices, or hands the wait to a background RunBootWorker thread seeded
 * with the expected device count. The worker polls CountMatchingDevices until the count holds
 * steady or TimeoutMilliseconds passes, then rescans and re-enables RefreshTimer. CheckBootEntries
 * starts a ProgramDevice thread per boot-mode entry, and OnProgressChanged turns packed progress
 * reports into per-device status text.
 */
using System;
using System.Management;
using System.ComponentModel;
using System.Threading;
using System.Linq;
using System.Windows.Forms;

namespace App
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Meant to be called repeatedly. Because each call adds a configured step to State, which
        /// branch runs depends on how many calls have passed since State was last assigned. With
        /// useWorker false, every phase runs inline on the caller's thread.
        /// </summary>
        protected void UpdateState(bool useWorker = true)
        {
            State += ConfigReader.GetValue(5852);
            // expectedCount starts as the current device position, or LastTotal while paused, and
            // is what later counts are compared against.
            int expectedCount = CurrentPosition;
            if (IsPaused == true)
            {
                expectedCount = LastTotal;
            }
            
            if (State == ConfigReader.GetValue(5856))
            {
                IsPending = ConfigReader.GetValue(5860) != 0;
                LastUpdate = System.DateTime.Now;
                if(useWorker == false)
                {
                    // Iterates from the end downward so removals do not move the entries still to
                    // be visited; each removed entry first gets an empty status for its IndexID.
                    for(int index = Entries.Count; index > ConfigReader.GetValue(5880); index -= ConfigReader.GetValue(5876))
                    {
                        CacheEntry entry = Entries[index - ConfigReader.GetValue(5864)];
                        SetDeviceStatus(String.Empty, entry.IndexID, ConfigReader.GetValue(5868));
                        Entries.RemoveAt(index - ConfigReader.GetValue(5872));
                    }
                }
                RefreshDeviceList();
            }
            if(State > ConfigReader.GetValue(5884))
            {
                if(useWorker == true)
                {
                    // The worker receives expectedCount boxed as its start argument. State is
                    // assigned a configured value before returning, so the next call's increment
                    // starts from there.
                    Thread.Sleep(ConfigReader.GetValue(5888));
                    Thread worker = new Thread(RunBootWorker);
                    worker.SetApartmentState((ApartmentState)ConfigReader.GetValue(5892));
                    worker.IsBackground = ConfigReader.GetValue(5896) != 0;
                    worker.Start((Object)expectedCount);
                    State = ConfigReader.GetValue(5900);
                    return;
                }
                if (State < ConfigReader.GetValue(5904))
                {
                    // Inline wait: if the number of matching devices changed since the last call,
                    // State is set back to a configured value, restarting the count-up; exceeding
                    // TimeoutMilliseconds since LastUpdate also assigns State.
                    CurrentPosition = CountMatchingDevices();
                    if (CurrentPosition != expectedCount)
                    {
                        expectedCount = CurrentPosition;
                        State = ConfigReader.GetValue(5908);
                    }
                    System.TimeSpan elapsed = System.DateTime.Now.Subtract(LastUpdate);
                    if ((double)elapsed.TotalMilliseconds > TimeoutMilliseconds)
                    {
                        State = ConfigReader.GetValue(5912);
                        expectedCount = CurrentPosition;
                    }
                    return;
                }
                else if(State == ConfigReader.GetValue(5916))
                {
                    // Stamping LastUpdate here makes the following rescan phase measure its
                    // timeout from the moment the list was cleared.
                    Entries.Clear();
                    RefreshDeviceList();
                    LastUpdate = System.DateTime.Now;
                    return;
                }
                else if(State < ConfigReader.GetValue(5920))
                {
                    // Each call in this range rescans; a mismatch between CurrentPosition and
                    // expectedCount, or a timeout since LastUpdate, assigns State a configured
                    // value.
                    ScanDevices(ConfigReader.GetValue(5924) != 0);
                    if(CurrentPosition != expectedCount)
                    {
                        State = ConfigReader.GetValue(5928);
                    }
                    System.TimeSpan elapsed = System.DateTime.Now.Subtract(LastUpdate);
                    if ((double)elapsed.TotalMilliseconds > TimeoutMilliseconds)
                    {
                        State = ConfigReader.GetValue(5932);
                    }
                    return;
                }
                else
                {
                    // Past every range: IsBusy and IsAborted are set from configuration and State
                    // is reset.
                    IsBusy = ConfigReader.GetValue(5936) != 0;
                    State = ConfigReader.GetValue(5940);
                    IsAborted = ConfigReader.GetValue(5944) != 0;
                }
            }
        }
        /// <summary>
        /// Runs on the thread started by UpdateState; state must be a boxed int or the cast throws,
        /// and the catch then shows the exception in a message box.
        /// </summary>
        protected void RunBootWorker(Object state)
        {
            try
            {
                DateTime startTime = System.DateTime.Now;
                int expectedCount = (int)state;
                int stableCount = ConfigReader.GetValue(5948);
                // The initial delay grows linearly with the expected device count before polling
                // starts.
                Thread.Sleep(ConfigReader.GetValue(5952) + expectedCount * ConfigReader.GetValue(5956));
                // stableCount rises on each poll whose count equals expectedCount and is reset on
                // any mismatch, so it counts consecutive matching polls; a timeout assigns
                // stableCount directly and accepts the last observed count as the expectation.
                while (stableCount < ConfigReader.GetValue(5976))
                {
                    Thread.Sleep(ConfigReader.GetValue(5960));
                    int currentCount = CountMatchingDevices();
                    if (currentCount == expectedCount)
                    {
                        stableCount += ConfigReader.GetValue(5964);
                    }
                    else
                    {
                        stableCount = ConfigReader.GetValue(5968);
                    }
                    if (System.DateTime.Now.Subtract(startTime).TotalMilliseconds > TimeoutMilliseconds)
                    {
                        stableCount = ConfigReader.GetValue(5972);
                        expectedCount = currentCount;
                    }
                }
                Entries.Clear();
                RefreshDeviceList();
                Thread.Sleep(ConfigReader.GetValue(5980));
                startTime = System.DateTime.Now;
                // Rescans until CurrentPosition reaches expectedCount; on timeout expectedCount is
                // replaced by a configured value, which ends the loop only if CurrentPosition is
                // not below it.
                while(CurrentPosition < expectedCount)
                {
                    ScanDevices(ConfigReader.GetValue(5984) != 0);
                    Thread.Sleep(ConfigReader.GetValue(5988));
                    if (System.DateTime.Now.Subtract(startTime).TotalMilliseconds > TimeoutMilliseconds)
                    {
                        expectedCount = ConfigReader.GetValue(5992);
                    }
                }
                // These members are written from the worker thread, not the UI thread.
                RefreshTimer.Enabled = ConfigReader.GetValue(5996) != 0;
                Thread.Sleep(ConfigReader.GetValue(6000));
                IsPending = ConfigReader.GetValue(6004) != 0;
                IsAborted = ConfigReader.GetValue(6008) != 0;
            }
            catch (System.Exception e)
            {
                System.Windows.Forms.DialogResult result = System.Windows.Forms.MessageBox.Show(e.ToString());
            }
        }
        /// <summary>
        /// BootModeCount is added to here, never reset, so it includes whatever value it held
        /// before the call.
        /// </summary>
        protected void CheckBootEntries()
        {
            for (int i = ConfigReader.GetValue(6012); i < Entries.Count; i += ConfigReader.GetValue(6020))
            {
                if (Entries[i].InBootMode == true)
                {
                    BootModeCount += ConfigReader.GetValue(6016);
                }
            }

            // With nothing counted in boot mode, it restores the button, pause flag and list and
            // marks IsReady without starting any thread.
            if (BootModeCount == 0)
            {
                Thread.Sleep(ConfigReader.GetValue(6024));
                BootStage = ConfigReader.GetValue(6028);
                ActionButton.Enabled = ConfigReader.GetValue(6032) != 0;
                IsPaused = ConfigReader.GetValue(6036) != 0;
                RefreshDeviceList();
                IsReady = ConfigReader.GetValue(6040) != 0;
                return;
            }

            IsPaused = ConfigReader.GetValue(6044) != 0;
            // Starts a ProgramDevice thread for each boot-mode entry, passing that entry's index
            // in Entries as a boxed int, with a configured pause before each start.
            for (int i = ConfigReader.GetValue(6048); i < Entries.Count; i += ConfigReader.GetValue(6064))
            {
                if (Entries[i].InBootMode == true)
                {
                    Thread.Sleep(ConfigReader.GetValue(6052));
                    Thread worker = new Thread(ProgramDevice);
                    worker.SetApartmentState((ApartmentState)ConfigReader.GetValue(6056));
                    worker.IsBackground = ConfigReader.GetValue(6060) != 0;
                    worker.Start((Object)i);
                }
            }
            EnableLogging = ConfigReader.GetValue(6068) != 0;
        }
        /// <summary>
        /// ProgressPercentage packs two values: a masked part is scaled into a percentage over
        /// Names.Count, and dividing the whole value by a configured divisor gives the device index
        /// used for status and progress display.
        /// </summary>
        protected void OnProgressChanged(Object sender, ProgressChangedEventArgs e)
        {
            try
            {
                if (e.ProgressPercentage > ConfigReader.GetValue(6072))
                {
                    // For example, if the masked part is 3 and Names.Count is 4, percent is (scale
                    // value × 3) / 4 with integer truncation; an empty Names throws
                    // DivideByZeroException, which the catch logs.
                    int percent = ConfigReader.GetValue(6076) * (e.ProgressPercentage & ConfigReader.GetValue(6080)) / Names.Count;
                    // The percentage is capped at a different configured limit depending on
                    // whether BootFlags is enabled.
                    if (percent > ConfigReader.GetValue(6084) && BootFlags.Enabled)
                    {
                        percent = ConfigReader.GetValue(6088);
                    }
                    if(percent > ConfigReader.GetValue(6092) && !BootFlags.Enabled)
                    {
                        percent = ConfigReader.GetValue(6096);
                    }

                    String message = String.Concat(Footer, Messages.Get(3841), percent.ToString(), Messages.Get(3882));

                    SetDeviceStatus(message, e.ProgressPercentage / ConfigReader.GetValue(6100), ConfigReader.GetValue(6104));
                    ShowProgress(message, percent, e.ProgressPercentage / ConfigReader.GetValue(6108));
                }
            }
            catch (System.Exception ex)
            {
                // Errors are logged instead of thrown, so a failing report does not propagate to
                // the event's raiser.
                ErrorLogger.Write(ex.ToString(), "");
            }
        }
    }
}
