namespace App
{
    /// <summary>One attached unit as the device list knows it.</summary>
    public class CacheEntry
    {
        public string FilePath;
        public int IndexID;
        public bool Present;
        public int DetectCount;
        public bool InBootMode;
        public ushort ProductID;
        public string FirmwareVersion = string.Empty;
        public string LastError = string.Empty;
        public byte[] VersionBytes = new byte[4];
        public byte[] BootVersionBytes = new byte[4];
        public byte[] RawData = new byte[0];
        public bool BadFirmware;
        public bool BadBootLoader;
        /// <summary>Status[0] is nonzero while the unit is queued for an update.</summary>
        public byte[] Status = new byte[1];
        /// <summary>The command header the unit reported, sent back to it to start its bootloader.</summary>
        public byte[] Command;
        public uint FirmwareKey;
        public bool Programmed;
    }
}
