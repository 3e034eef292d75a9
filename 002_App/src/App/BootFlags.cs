namespace App
{
    /// <summary>
    /// The three unit profiles and the one that InitializeWindow selects. The Profile* constants
    /// describe each profile; the fields below them hold the selected profile's values. Vid and Pid are
    /// the unit's USB ids in application mode, ModulePid its product id in bootloader mode.
    /// </summary>
    public static class BootFlags
    {
        public const int ProfileOne = 1, ProfileTwo = 2, ProfileThree = 3;

        public const int ProfileOneBaseCode = 1, ProfileOneCodeHigh = 3, ProfileOneCodeLow = 2, ProfileOneDeviceCount = 4,
            ProfileOneModuleType = 1, ProfileOneModulePid = 0x8A01, ProfileOneVid = 0x2F5A, ProfileOnePid = 0x0A01,
            ProfileOneUserCode = 7, ProfileOneReportLength = 64, ProfileOneFirmwareAge = 3, ProfileOneMaxPower = 100,
            ProfileOneChipType = 5, ProfileOneDeviceMode = 2, ProfileOneKeyConfig = 3, ProfileOneGroup = 4, ProfileOneId = 1,
            ProfileOneVersionMajor = 2, ProfileOneVersionMinor = 1, ProfileOneVersionBuild = 0, ProfileOneMcuVersion = 1;
        public const int ProfileOneAltBaseCode = 2, ProfileOneAltCodeHigh = 3, ProfileOneAltCodeLow = 3, ProfileOneAltDeviceCount = 4,
            ProfileOneAltModuleType = 2, ProfileOneAltModulePid = 0x8A02, ProfileOneAltVid = 0x2F5A, ProfileOneAltPid = 0x0A02,
            ProfileOneAltUserCode = 8, ProfileOneAltReportLength = 64, ProfileOneAltFirmwareAge = 2, ProfileOneAltMaxPower = 100,
            ProfileOneAltChipType = 6, ProfileOneAltDeviceMode = 2, ProfileOneAltKeyConfig = 4, ProfileOneAltGroup = 4, ProfileOneAltId = 2,
            ProfileOneAltVersionMajor = 2, ProfileOneAltVersionMinor = 0, ProfileOneAltVersionBuild = 3;
        public const int ProfileOneSpecialChipType = 7, ProfileOneSpecialDeviceMode = 3, ProfileOneSpecialKeyConfig = 5,
            ProfileOneSpecialGroup = 5, ProfileOneSpecialId = 3, ProfileOneSpecialVersionMajor = 3,
            ProfileOneSpecialVersionMinor = 0, ProfileOneSpecialVersionBuild = 1;
        public const int ProfileTwoBaseCode = 4, ProfileTwoCodeHigh = 4, ProfileTwoCodeLow = 1, ProfileTwoDeviceCount = 2,
            ProfileTwoModuleType = 3, ProfileTwoModulePid = 0x8B01, ProfileTwoVid = 0x2F5A, ProfileTwoPid = 0x0B01,
            ProfileTwoUserCode = 9, ProfileTwoReportLength = 32, ProfileTwoFirmwareAge = 4, ProfileTwoMaxPower = 250,
            ProfileTwoChipType = 8, ProfileTwoDeviceMode = 1, ProfileTwoKeyConfig = 2, ProfileTwoGroup = 6, ProfileTwoId = 4,
            ProfileTwoVersionMajor = 1, ProfileTwoVersionMinor = 4, ProfileTwoVersionBuild = 2, ProfileTwoMcuVersion = 2;
        public const int ProfileTwoSpecialChipType = 9, ProfileTwoSpecialDeviceMode = 3, ProfileTwoSpecialKeyConfig = 3,
            ProfileTwoSpecialGroup = 7, ProfileTwoSpecialId = 5, ProfileTwoSpecialVersionMajor = 1,
            ProfileTwoSpecialVersionMinor = 5, ProfileTwoSpecialVersionBuild = 0;
        public const int ProfileThreeBaseCode = 5, ProfileThreeCodeHigh = 5, ProfileThreeCodeLow = 0, ProfileThreeDeviceCount = 8,
            ProfileThreeModuleType = 4, ProfileThreeModulePid = 0x8C01, ProfileThreeVid = 0x2F5A, ProfileThreePid = 0x0C01,
            ProfileThreeUserCode = 10, ProfileThreeReportLength = 64, ProfileThreeFirmwareAge = 1, ProfileThreeMaxPower = 500,
            ProfileThreeChipType = 10, ProfileThreeDeviceMode = 4, ProfileThreeKeyConfig = 1, ProfileThreeGroup = 8, ProfileThreeId = 6,
            ProfileThreeVersionMajor = 3, ProfileThreeVersionMinor = 2, ProfileThreeVersionBuild = 1, ProfileThreeMcuVersion = 3;

        public static int Profile;
        public static bool UseAlternate, UseSpecial;
        public static int[] Table;

        public static int BaseCode, CodeHigh, CodeLow, DeviceCount, ModuleType, ModulePid, Vid, Pid, UserCode, ReportLength,
            FirmwareAge, MaxPower, ChipType, DeviceMode, KeyConfig, Group, Id, VersionMajor, VersionMinor, VersionBuild, McuVersion;
        public static string HostFirmwareVersion;

        /// <summary>Set once a unit's firmware has been read and checked.</summary>
        public static bool Verified;
        /// <summary>Units connected when the window starts.</summary>
        public static int ConnectedCount;
        /// <summary>Byte 1 of a unit's header names the device type its firmware was built for.</summary>
        public static byte DeviceType = 5;
        /// <summary>Byte 0 of a unit's data report.</summary>
        public static byte Marker = 0xA5;
        /// <summary>The key a unit's bootloader must report before it is unlocked and programmed.</summary>
        public static uint ExpectedKey = 0x5A17C3E1;
        /// <summary>A whole raw report (report id, command, two check bytes) that unlocks the bootloader.</summary>
        public static byte[] UnlockCommand = { 0x00, 0x12, 0x55, 0xAA };
        /// <summary>Progress stops below 100 during the block transfer, leaving room for verify and reset.</summary>
        public static bool Enabled = true, LimitedProgress = true;
    }
}
