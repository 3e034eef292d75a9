using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace App
{
    public enum TaskId { Check = 0, FirmwareVersion = 1, BootloaderVersion = 2 }

    public enum TaskResult { None = 0, Passed = 1, Failed = 2 }

    /// <summary>One step of a unit report: which check, how long it took, the version it saw and its result.</summary>
    public class SubTask
    {
        public TaskId TaskID;
        public int ProcessTime;
        public byte[] VersionBytes = new byte[4];
        public TaskResult Result;
    }

    /// <summary>A unit report: its overall result, the unit's raw data and its steps.</summary>
    public class ElementType
    {
        public TaskResult Result;
        public List<byte> Data = new List<byte>();
        public List<SubTask> LtlTasks;

        public ElementType(int taskCount)
        {
            LtlTasks = new List<SubTask>(taskCount);
        }
    }

    /// <summary>Writes the session log and the unit reports into the log directory.</summary>
    public static class ErrorLogger
    {
        static readonly object Gate = new object();
        static string directory;
        static string sessionLog;

        public static void Initialize(string logDirectory)
        {
            directory = logDirectory;
            sessionLog = Path.Combine(logDirectory, DateTime.Now.ToString("yyyyMMdd") + ".log");
        }

        /// <summary>True when the session log can be written.</summary>
        public static bool CanStart()
        {
            try
            {
                WriteLog(string.Empty, string.Empty);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public static string GetHeader()
        {
            return string.Concat(Environment.MachineName, " ", Environment.OSVersion.ToString());
        }

        /// <summary>Appends text to the named file in the log directory, or to the session log when the name is empty.</summary>
        public static void WriteLog(string text, string fileName)
        {
            lock (Gate)
            {
                File.AppendAllText(fileName.Length == 0 ? sessionLog : Path.Combine(directory, fileName), text);
            }
        }

        public static void Write(string text, string fileName)
        {
            WriteLog(text, fileName);
        }

        public static void Write(ElementType report)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(string.Concat(DateTime.Now.ToString("s"), " Report ", report.Result.ToString(), " ", ToHex(report.Data.ToArray(), true)));
            foreach (SubTask task in report.LtlTasks)
            {
                text.AppendLine(string.Concat("  ", task.TaskID.ToString(), " ", task.ProcessTime.ToString(), " ", ToHex(task.VersionBytes, true), " ", task.Result.ToString()));
            }
            WriteLog(text.ToString(), string.Empty);
        }

        public static string ToHex(byte[] bytes, bool spaced)
        {
            return BitConverter.ToString(bytes).Replace("-", spaced ? " " : string.Empty);
        }

        public static uint ToUInt32(byte[] bytes)
        {
            return BitConverter.ToUInt32(bytes, 0);
        }

        public static byte[] Reverse(byte[] bytes)
        {
            byte[] reversed = (byte[])bytes.Clone();
            Array.Reverse(reversed);
            return reversed;
        }

        public static void ReleasePlugin(ElementType plugin)
        {
            plugin.Data.Clear();
            plugin.LtlTasks.Clear();
        }
    }
}
