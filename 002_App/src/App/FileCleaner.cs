using System;
using System.Collections.Generic;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace App
{
    /// <summary>
    /// The unit protocol. Each exchange writes one report (report id 0, command code, arguments) to the
    /// unit's device path and reads one reply report; the reply is returned without its report id. A null
    /// reply means the unit could not be reached, an empty one that it did not answer (as after it
    /// reboots). Application-mode replies carry the data asked for; bootloader replies start with a
    /// status byte, zero for success.
    /// </summary>
    public class FileCleaner : IDisposable
    {
        const byte ReadCode = 0x01, FlashCode = 0x02, ReadBlockCode = 0x03, RecoveryCode = 0x04;
        const byte EnterCode = 0x10, KeyCode = 0x11, BlockCode = 0x13, VerifyCode = 0x14, ResetCode = 0x15;
        const int BlockStride = 0x100, SectionBase = 0x1000, ReplySize = 1024;

        SafeFileHandle handle;
        string openPath;
        uint blockSum;

        public byte[] ReadFile(string path)
        {
            return SendCommand(new byte[] { ReadCode }, path);
        }

        /// <summary>Sends the unit its own command header, which restarts it in bootloader mode.</summary>
        public byte[] FlashFile(string path, byte[] command)
        {
            return SendCommand(Join(new byte[] { FlashCode }, command), path);
        }

        public byte[] ReadBlock(int address, string path)
        {
            return SendCommand(Join(new byte[] { ReadBlockCode }, BitConverter.GetBytes(address)), path);
        }

        public int GetHeaderAddress(int header)
        {
            return header * BlockStride;
        }

        public int GetSectionAddress(byte section)
        {
            return SectionBase + section * BlockStride;
        }

        public byte[] SendCommand(byte[] command, string path)
        {
            return SendRawCommand(Join(new byte[] { 0 }, command), path);
        }

        /// <summary>Sends a whole report, report id included, and returns the reply without its report id.</summary>
        public byte[] SendRawCommand(byte[] report, string path)
        {
            if (openPath != path)
            {
                Dispose();
                handle = NativeDevice.CreateFile(path, 0xC0000000, 3, IntPtr.Zero, 3, 0, IntPtr.Zero);
                openPath = path;
            }
            int count;
            if (handle.IsInvalid || !NativeDevice.WriteFile(handle, report, report.Length, out count, IntPtr.Zero))
            {
                return null;
            }
            byte[] reply = new byte[ReplySize];
            if (!NativeDevice.ReadFile(handle, reply, reply.Length, out count, IntPtr.Zero) || count <= 1)
            {
                return new byte[0];
            }
            return ArraySlicer.Slice(reply, 1, count - 1);
        }

        /// <summary>Sends one firmware block; write false sends it for checking only. Every block sent adds to the verify sum.</summary>
        public byte[] SendBlock(byte[] block, string path, bool write)
        {
            foreach (byte b in block)
            {
                blockSum += b;
            }
            return SendCommand(Join(new byte[] { BlockCode, (byte)(write ? 1 : 0) }, block), path);
        }

        /// <summary>Opens a programming session; erase clears the unit's image first. The reply carries the unit's key.</summary>
        public byte[] BuildEnterCommand(bool erase)
        {
            blockSum = 0;
            return new byte[] { EnterCode, (byte)(erase ? 1 : 0) };
        }

        public byte[] BuildKeyCommand(byte[] key)
        {
            return Join(new byte[] { KeyCode }, key);
        }

        /// <summary>Asks the unit to check its image against the sum of the blocks sent since the session opened.</summary>
        public byte[] BuildVerifyCommand()
        {
            return Join(new byte[] { VerifyCode }, BitConverter.GetBytes(blockSum));
        }

        public byte[] BuildResetCommand()
        {
            return new byte[] { ResetCode };
        }

        public List<byte> LoadBytes(string file)
        {
            return new List<byte>(File.ReadAllBytes(file));
        }

        /// <summary>Writes a whole recovery image to a unit.</summary>
        public void WriteToDevice(List<byte> data, string path)
        {
            SendCommand(Join(new byte[] { RecoveryCode }, data.ToArray()), path);
        }

        public void Dispose()
        {
            if (handle != null)
            {
                handle.Close();
            }
            handle = null;
            openPath = null;
        }

        static byte[] Join(byte[] head, byte[] tail)
        {
            byte[] joined = new byte[head.Length + tail.Length];
            head.CopyTo(joined, 0);
            tail.CopyTo(joined, head.Length);
            return joined;
        }
    }
}
