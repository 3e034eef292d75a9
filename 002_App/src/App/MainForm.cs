/*
 * Sets up the main window at startup. Scalar fields, flags and the logging buffers are loaded from
 * ConfigReader values looked up by number. BootFlags is then filled with one profile's group of
 * device constants, and optional alternate and special overrides may replace some of them. Those
 * BootFlags values feed the parameter and version text boxes, the version label, the window title,
 * Footer, and the weighted codes computed at the end. Two WinForms timers are created, but only
 * the refresh timer can be enabled here, and only when ErrorLogger.CanStart succeeds. If the
 * profile matches none of the three known ones, the method returns before any timer, text or code
 * is set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows.Forms;
using Microsoft.Win32;

namespace App
{
    public partial class MainForm : Form
    {
       /// <summary>
       /// Writes optionsPanel, parameterBox, versionBox and versionLabel, so it has to run after
       /// those controls exist. Its steps depend on order: OutputLog is created before anything is
       /// appended to it, and ErrorLogger.Initialize runs before CanStart and GetHeader are used
       /// further down.
       /// </summary>
       protected void InitializeWindow()
        {

            baseValue = ConfigReader.GetValue(2831);
            TimeoutMilliseconds = ConfigReader.GetValue(2835);
            entryIndex = ConfigReader.GetValue(2839);
            // The casts to byte run in the default unchecked context and keep only the low 8 bits,
            // so a stored value of 300 becomes 44 instead of throwing.
            firstSetting = (byte)ConfigReader.GetValue(2843);
            secondSetting = (byte)ConfigReader.GetValue(2847);
            thirdSetting = (byte)ConfigReader.GetValue(2851);
            idleCount = ConfigReader.GetValue(2855);
            InitializeEnvironment();
            // ErrorLogger is given its directory here, ahead of the CanStart check that gates the
            // refresh timer and the GetHeader call that builds the log header.
            ErrorLogger.Initialize(AppPaths.LogDirectory);
            BootStage = ConfigReader.GetValue(2859);
            BootModeCount = ConfigReader.GetValue(2863);
            // From here on the form can be reached through Current, even though most of its setup
            // below has not run yet.
            Current = this;
            // Any nonzero config value counts as true. This pattern is used for every flag read in
            // this method.
            IsReady = ConfigReader.GetValue(2867) != 0;
            LogBuffers = new List<StringBuilder>();
            // OutputLog has to exist at this point because the header and timestamp lines are
            // appended to it near the end of the method.
            OutputLog = new StringBuilder();
            Plugins = ElementArrayFactory.CreateArray(ConfigReader.GetValue(2871));
            BootFlags.Profile = BootFlags.ProfileOne;
            BootFlags.UseAlternate = ConfigReader.GetValue(2875) != 0;
            // The table's length comes from one config value, and ConfigReader.FillArray fills its
            // contents using key 2883 before the array is handed to BootFlags.Table.
            int[] table = IntArrayFactory.CreateArray(ConfigReader.GetValue(2879));
            ConfigReader.FillArray(table, 2883);
            BootFlags.Table = table;
            useSecondVersion = ConfigReader.GetValue(2896) != 0;
            optionsPanel.Visible = ConfigReader.GetValue(2900) != 0;
            // Profile was set to ProfileOne just above, so this first branch is the one selected
            // unless the Profile member changes the value on assignment.
            if (BootFlags.Profile == BootFlags.ProfileOne)
            {
                BootFlags.BaseCode = BootFlags.ProfileOneBaseCode;
                BootFlags.CodeHigh = BootFlags.ProfileOneCodeHigh;
                BootFlags.CodeLow = BootFlags.ProfileOneCodeLow;
                BootFlags.DeviceCount = BootFlags.ProfileOneDeviceCount;
                BootFlags.ModuleType = BootFlags.ProfileOneModuleType;
                BootFlags.ModulePid = BootFlags.ProfileOneModulePid;
                BootFlags.Vid = BootFlags.ProfileOneVid;
                BootFlags.Pid = BootFlags.ProfileOnePid;
                BootFlags.UserCode = BootFlags.ProfileOneUserCode;
                BootFlags.ReportLength = BootFlags.ProfileOneReportLength;
                BootFlags.FirmwareAge = BootFlags.ProfileOneFirmwareAge;
                BootFlags.MaxPower = BootFlags.ProfileOneMaxPower;
                BootFlags.ChipType = BootFlags.ProfileOneChipType;
                BootFlags.DeviceMode = BootFlags.ProfileOneDeviceMode;
                BootFlags.KeyConfig = BootFlags.ProfileOneKeyConfig;
                BootFlags.Group = BootFlags.ProfileOneGroup;
                BootFlags.Id = BootFlags.ProfileOneId;
                BootFlags.VersionMajor = BootFlags.ProfileOneVersionMajor;
                BootFlags.VersionMinor = BootFlags.ProfileOneVersionMinor;
                BootFlags.VersionBuild = BootFlags.ProfileOneVersionBuild;
                BootFlags.HostFirmwareVersion = Messages.GetText(521);
                BootFlags.McuVersion = BootFlags.ProfileOneMcuVersion;
                // The alternate set replaces every field the base profile-one set assigned,
                // including HostFirmwareVersion. Which of two texts that field gets depends on
                // useSecondVersion, read from config earlier.
                if (BootFlags.UseAlternate)
                {
                    if (!useSecondVersion)
                    {
                        BootFlags.HostFirmwareVersion = Messages.GetText(536);
                    }
                    else
                    {
                        BootFlags.HostFirmwareVersion = Messages.GetText(555);
                    }
                    BootFlags.BaseCode = BootFlags.ProfileOneAltBaseCode;
                    BootFlags.CodeHigh = BootFlags.ProfileOneAltCodeHigh;
                    BootFlags.CodeLow = BootFlags.ProfileOneAltCodeLow;
                    BootFlags.DeviceCount = BootFlags.ProfileOneAltDeviceCount;
                    BootFlags.ModuleType = BootFlags.ProfileOneAltModuleType;
                    BootFlags.ModulePid = BootFlags.ProfileOneAltModulePid;
                    BootFlags.Vid = BootFlags.ProfileOneAltVid;
                    BootFlags.Pid = BootFlags.ProfileOneAltPid;
                    BootFlags.UserCode = BootFlags.ProfileOneAltUserCode;
                    BootFlags.ReportLength = BootFlags.ProfileOneAltReportLength;
                    BootFlags.FirmwareAge = BootFlags.ProfileOneAltFirmwareAge;
                    BootFlags.MaxPower = BootFlags.ProfileOneAltMaxPower;
                    BootFlags.ChipType = BootFlags.ProfileOneAltChipType;
                    BootFlags.DeviceMode = BootFlags.ProfileOneAltDeviceMode;
                    BootFlags.KeyConfig = BootFlags.ProfileOneAltKeyConfig;
                    BootFlags.Group = BootFlags.ProfileOneAltGroup;
                    BootFlags.Id = BootFlags.ProfileOneAltId;
                    BootFlags.VersionMajor = BootFlags.ProfileOneAltVersionMajor;
                    BootFlags.VersionMinor = BootFlags.ProfileOneAltVersionMinor;
                    BootFlags.VersionBuild = BootFlags.ProfileOneAltVersionBuild;
                    BootFlags.McuVersion = BootFlags.ProfileOneMcuVersion;
                }
                // UseSpecial is checked after the alternate block, so its eight values and its
                // HostFirmwareVersion text win over both the base and the alternate ones.
                // BaseCode, Vid, Pid and the other early fields keep what the earlier steps set.
                if (BootFlags.UseSpecial)
                {
                    BootFlags.ChipType = BootFlags.ProfileOneSpecialChipType;
                    BootFlags.DeviceMode = BootFlags.ProfileOneSpecialDeviceMode;
                    BootFlags.KeyConfig = BootFlags.ProfileOneSpecialKeyConfig;
                    BootFlags.Group = BootFlags.ProfileOneSpecialGroup;
                    BootFlags.Id = BootFlags.ProfileOneSpecialId;
                    BootFlags.VersionMajor = BootFlags.ProfileOneSpecialVersionMajor;
                    BootFlags.VersionMinor = BootFlags.ProfileOneSpecialVersionMinor;
                    BootFlags.VersionBuild = BootFlags.ProfileOneSpecialVersionBuild;
                    BootFlags.HostFirmwareVersion = Messages.GetText(570);
                }
            }
            else if (BootFlags.Profile == BootFlags.ProfileTwo)
            {
                BootFlags.BaseCode = BootFlags.ProfileTwoBaseCode;
                BootFlags.CodeHigh = BootFlags.ProfileTwoCodeHigh;
                BootFlags.CodeLow = BootFlags.ProfileTwoCodeLow;
                BootFlags.DeviceCount = BootFlags.ProfileTwoDeviceCount;
                BootFlags.ModuleType = BootFlags.ProfileTwoModuleType;
                BootFlags.ModulePid = BootFlags.ProfileTwoModulePid;
                BootFlags.Vid = BootFlags.ProfileTwoVid;
                BootFlags.Pid = BootFlags.ProfileTwoPid;
                BootFlags.UserCode = BootFlags.ProfileTwoUserCode;
                BootFlags.ReportLength = BootFlags.ProfileTwoReportLength;
                BootFlags.FirmwareAge = BootFlags.ProfileTwoFirmwareAge;
                BootFlags.MaxPower = BootFlags.ProfileTwoMaxPower;
                BootFlags.ChipType = BootFlags.ProfileTwoChipType;
                BootFlags.DeviceMode = BootFlags.ProfileTwoDeviceMode;
                BootFlags.KeyConfig = BootFlags.ProfileTwoKeyConfig;
                BootFlags.Group = BootFlags.ProfileTwoGroup;
                BootFlags.Id = BootFlags.ProfileTwoId;
                BootFlags.VersionMajor = BootFlags.ProfileTwoVersionMajor;
                BootFlags.VersionMinor = BootFlags.ProfileTwoVersionMinor;
                BootFlags.VersionBuild = BootFlags.ProfileTwoVersionBuild;
                BootFlags.HostFirmwareVersion = Messages.GetText(591);
                BootFlags.McuVersion = BootFlags.ProfileTwoMcuVersion;
                // As in profile one, the special overrides come last and replace the chip, mode,
                // key, group, id and version fields and the host version text.
                if (BootFlags.UseSpecial)
                {
                    BootFlags.ChipType = BootFlags.ProfileTwoSpecialChipType;
                    BootFlags.DeviceMode = BootFlags.ProfileTwoSpecialDeviceMode;
                    BootFlags.KeyConfig = BootFlags.ProfileTwoSpecialKeyConfig;
                    BootFlags.Group = BootFlags.ProfileTwoSpecialGroup;
                    BootFlags.Id = BootFlags.ProfileTwoSpecialId;
                    BootFlags.VersionMajor = BootFlags.ProfileTwoSpecialVersionMajor;
                    BootFlags.VersionMinor = BootFlags.ProfileTwoSpecialVersionMinor;
                    BootFlags.VersionBuild = BootFlags.ProfileTwoSpecialVersionBuild;
                    BootFlags.HostFirmwareVersion = Messages.GetText(608);
                }
            }
            else if (BootFlags.Profile == BootFlags.ProfileThree)
            {
                BootFlags.BaseCode = BootFlags.ProfileThreeBaseCode;
                BootFlags.CodeHigh = BootFlags.ProfileThreeCodeHigh;
                BootFlags.CodeLow = BootFlags.ProfileThreeCodeLow;
                BootFlags.DeviceCount = BootFlags.ProfileThreeDeviceCount;
                BootFlags.ModuleType = BootFlags.ProfileThreeModuleType;
                BootFlags.ModulePid = BootFlags.ProfileThreeModulePid;
                BootFlags.Vid = BootFlags.ProfileThreeVid;
                BootFlags.Pid = BootFlags.ProfileThreePid;
                BootFlags.UserCode = BootFlags.ProfileThreeUserCode;
                BootFlags.ReportLength = BootFlags.ProfileThreeReportLength;
                BootFlags.FirmwareAge = BootFlags.ProfileThreeFirmwareAge;
                BootFlags.MaxPower = BootFlags.ProfileThreeMaxPower;
                BootFlags.ChipType = BootFlags.ProfileThreeChipType;
                BootFlags.DeviceMode = BootFlags.ProfileThreeDeviceMode;
                BootFlags.KeyConfig = BootFlags.ProfileThreeKeyConfig;
                BootFlags.Group = BootFlags.ProfileThreeGroup;
                BootFlags.Id = BootFlags.ProfileThreeId;
                BootFlags.VersionMajor = BootFlags.ProfileThreeVersionMajor;
                BootFlags.VersionMinor = BootFlags.ProfileThreeVersionMinor;
                BootFlags.VersionBuild = BootFlags.ProfileThreeVersionBuild;
                BootFlags.HostFirmwareVersion = Messages.GetText(633);
                BootFlags.McuVersion = BootFlags.ProfileThreeMcuVersion;
            }
            else
            {
                // Leaving here means the timers stay null, the text boxes and window title are not
                // updated, the weighted codes are not computed, and CanCloseSafely is not set by
                // this method.
                return;
            }
            RefreshTimer = new System.Windows.Forms.Timer();
            // A WinForms timer raises Tick on the UI thread and only while Enabled is true, and a
            // new timer starts disabled.
            RefreshTimer.Tick += new EventHandler(RefreshTimer_Tick);
            RefreshTimer.Interval = ConfigReader.GetValue(2904);
            State = ConfigReader.GetValue(2908);
            LastTotal = ConfigReader.GetValue(2912);
            // When the logger cannot start, a message is shown and RefreshTimer is left disabled.
            // Otherwise a config flag decides whether it starts.
            if (!ErrorLogger.CanStart())
            {
                MessageBox.Show(Messages.GetText(650));
            }
            else
            {
                RefreshTimer.Enabled = ConfigReader.GetValue(2916) != 0;
            }
            // StatusTimer gets its handler and interval here but is not enabled in this method.
            StatusTimer = new System.Windows.Forms.Timer();
            StatusTimer.Tick += new EventHandler(StatusTimer_Tick);
            StatusTimer.Interval = ConfigReader.GetValue(2920);
            // The array's size and each slot's index come from config, and Messages text 82 is
            // placed between the values. Any index at or beyond the size throws
            // IndexOutOfRangeException. Slots that are never assigned stay null.
            string[] parameterParts = StringArrayFactory.CreateArray(ConfigReader.GetValue(2924));
            parameterParts[ConfigReader.GetValue(2928)] = BootFlags.UserCode.ToString();
            parameterParts[ConfigReader.GetValue(2932)] = Messages.GetText(82);
            parameterParts[ConfigReader.GetValue(2936)] = BootFlags.ReportLength.ToString();
            parameterParts[ConfigReader.GetValue(2940)] = Messages.GetText(82);
            parameterParts[ConfigReader.GetValue(2944)] = BootFlags.FirmwareAge.ToString();
            parameterParts[ConfigReader.GetValue(2948)] = Messages.GetText(82);
            parameterParts[ConfigReader.GetValue(2952)] = BootFlags.MaxPower.ToString();
            parameterBox.Text = StringArrayConcat.Concat(parameterParts);
            // Built the same way as the parameter text, but from Id and the three version parts.
            string[] versionParts = StringArrayFactory.CreateArray(ConfigReader.GetValue(2956));
            versionParts[ConfigReader.GetValue(2960)] = BootFlags.Id.ToString();
            versionParts[ConfigReader.GetValue(2964)] = Messages.GetText(82);
            versionParts[ConfigReader.GetValue(2968)] = BootFlags.VersionMajor.ToString();
            versionParts[ConfigReader.GetValue(2972)] = Messages.GetText(82);
            versionParts[ConfigReader.GetValue(2976)] = BootFlags.VersionMinor.ToString();
            versionParts[ConfigReader.GetValue(2980)] = Messages.GetText(82);
            versionParts[ConfigReader.GetValue(2984)] = BootFlags.VersionBuild.ToString();
            versionBox.Text = StringArrayConcat.Concat(versionParts);
            // The same HostFirmwareVersion text chosen by the profile branches above is used for
            // the label, Footer and, with Messages text 723 added, the window title.
            versionLabel.Text = BootFlags.HostFirmwareVersion;
            Footer = BootFlags.HostFirmwareVersion;
            this.Text = StringConcatenation.Concat(Footer, Messages.GetText(723));

            // LogFolder fills three of the configured slots, with Messages text 758 and the
            // logger's header in the other two. The joined string becomes the first thing in
            // OutputLog.
            string[] header = StringArrayFactory.CreateArray(ConfigReader.GetValue(2988));
            header[ConfigReader.GetValue(2992)] = LogFolder;
            header[ConfigReader.GetValue(2996)] = LogFolder;
            header[ConfigReader.GetValue(3000)] = Messages.GetText(758);
            header[ConfigReader.GetValue(3004)] = ErrorLogger.GetHeader();
            header[ConfigReader.GetValue(3008)] = LogFolder;
            OutputLog.Append(StringArrayConcat.Concat(header));
            // The current local time is formatted with the pattern held in Messages text 785, then
            // followed by text 802 and LogFolder.
            OutputLog.Append(StringConcatThree.Concat(DateTime.Now.ToString(Messages.GetText(785)),
                Messages.GetText(802), LogFolder));
            // Packs three fields into one number by weighting them with two config multipliers.
            // For example, with multipliers 100 and 10 and DeviceMode 1, KeyConfig 2, Group 3, the
            // result is 100 + 20 + 3 = 123. The four codes below use the same scheme. They are
            // plain int arithmetic, so large fields can overflow silently.
            modeCode = BootFlags.DeviceMode * ConfigReader.GetValue(3012) + BootFlags.KeyConfig * ConfigReader.GetValue(3016)
                + BootFlags.Group;
            reportCode = BootFlags.ReportLength * ConfigReader.GetValue(3020) + BootFlags.FirmwareAge * ConfigReader.GetValue(3024)
                + BootFlags.MaxPower;
            versionCode = BootFlags.VersionMajor * ConfigReader.GetValue(3028) + BootFlags.VersionMinor * ConfigReader.GetValue(3032)
                + BootFlags.VersionBuild;
            usbCode = BootFlags.ModulePid * ConfigReader.GetValue(3036) + BootFlags.Vid * ConfigReader.GetValue(3040)
                + BootFlags.Pid;
            deviceCode = BootFlags.CodeHigh * ConfigReader.GetValue(3044) + BootFlags.CodeLow * ConfigReader.GetValue(3048) +
                BootFlags.DeviceCount;
            // This is the last step, so it is reached only when one of the three profiles matched.
            CanCloseSafely = ConfigReader.GetValue(3052) != 0;
        }    
    }
    
}
