using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Win32;

namespace DALRITRO.Common
{
    /// <summary>
    /// File, registry, process and event log helpers shared by the tools and the server parts.
    /// </summary>
    public static class Utility
    {
        public static bool Is32OS()
        {
            return !Environment.Is64BitOperatingSystem;
        }

        /// <summary>
        /// Writes an event log entry, creating the source in the Application log when needed.
        /// Any failure is swallowed: logging must never break the caller.
        /// </summary>
        public static void WriteEventLogWithNoException(string source, string message, EventLogEntryType type)
        {
            try
            {
                if (!EventLog.SourceExists(source))
                {
                    EventLog.CreateEventSource(source, "Application");
                }
                EventLog.WriteEntry(source, message, type);
            }
            catch
            {
            }
        }

        /// <summary>
        /// The size of a file in bytes, 0 when it does not exist.
        /// </summary>
        public static long GetFileLength(string path)
        {
            FileInfo file = new FileInfo(path);
            return file.Exists ? file.Length : 0;
        }

        /// <summary>
        /// The size of all files under a folder and its subfolders, 0 when it does not exist.
        /// </summary>
        public static long GetDirectoryLength(string dir)
        {
            if (!Directory.Exists(dir))
            {
                return 0;
            }

            long length = 0;
            foreach (string file in Directory.GetFiles(dir, "*", SearchOption.AllDirectories))
            {
                length += GetFileLength(file);
            }
            return length;
        }

        /// <summary>
        /// Copies a folder with its files and subfolders into dst, overwriting files there. A
        /// missing source copies nothing.
        /// </summary>
        public static void CopyDirectory(string src, string dst)
        {
            if (!Directory.Exists(src))
            {
                return;
            }

            Directory.CreateDirectory(dst);
            foreach (string file in Directory.GetFiles(src))
            {
                File.Copy(file, Path.Combine(dst, Path.GetFileName(file)), true);
            }
            foreach (string dir in Directory.GetDirectories(src))
            {
                CopyDirectory(dir, Path.Combine(dst, Path.GetFileName(dir)));
            }
        }

        /// <summary>
        /// Exports a registry key and its subkeys to a .reg file (Registry Editor 5.00 format). A
        /// key that does not exist gives a file with the header only.
        /// </summary>
        public static void ExportReg(string file, string key)
        {
            StringBuilder text = new StringBuilder("Windows Registry Editor Version 5.00");
            text.AppendLine();

            int separator = key.IndexOf('\\');
            RegistryKey root = GetRootKey(separator < 0 ? key : key.Substring(0, separator));
            using (RegistryKey subKey = separator < 0 ? root : root.OpenSubKey(key.Substring(separator + 1)))
            {
                if (subKey != null)
                {
                    ExportKey(subKey, key, text);
                }
            }

            File.WriteAllText(file, text.ToString(), Encoding.Unicode);
        }

        private static RegistryKey GetRootKey(string name)
        {
            switch (name.ToUpperInvariant())
            {
                case "HKEY_LOCAL_MACHINE": return Registry.LocalMachine;
                case "HKEY_CURRENT_USER": return Registry.CurrentUser;
                case "HKEY_CLASSES_ROOT": return Registry.ClassesRoot;
                case "HKEY_USERS": return Registry.Users;
                case "HKEY_CURRENT_CONFIG": return Registry.CurrentConfig;
                default: throw new ArgumentException("Unknown registry root: " + name, "key");
            }
        }

        private static void ExportKey(RegistryKey key, string path, StringBuilder text)
        {
            text.AppendLine();
            text.AppendFormat("[{0}]", path).AppendLine();
            foreach (string name in key.GetValueNames())
            {
                text.Append(name.Length == 0 ? "@" : Quote(name)).Append('=');
                object value = key.GetValue(name, null, RegistryValueOptions.DoNotExpandEnvironmentNames);
                switch (key.GetValueKind(name))
                {
                    case RegistryValueKind.DWord:
                        text.AppendFormat("dword:{0:x8}", (int)value);
                        break;
                    case RegistryValueKind.Binary:
                        text.Append("hex:").Append(BitConverter.ToString((byte[])value).Replace('-', ',').ToLowerInvariant());
                        break;
                    case RegistryValueKind.String:
                        text.Append(Quote(value.ToString()));
                        break;
                    default:
                        byte[] bytes = value is long number ? BitConverter.GetBytes(number)
                            : Encoding.Unicode.GetBytes((value is string[] lines ? string.Join("\0", lines) + "\0" : value.ToString()) + "\0");
                        text.AppendFormat("hex({0:x}):", (int)key.GetValueKind(name)).Append(BitConverter.ToString(bytes).Replace('-', ',').ToLowerInvariant());
                        break;
                }
                text.AppendLine();
            }
            foreach (string name in key.GetSubKeyNames())
            {
                using (RegistryKey subKey = key.OpenSubKey(name))
                {
                    if (subKey != null)
                    {
                        ExportKey(subKey, path + "\\" + name, text);
                    }
                }
            }
        }

        private static string Quote(string text)
        {
            return "\"" + text.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"";
        }

        [DllImport("dbghelp.dll", SetLastError = true)]
        private static extern bool MiniDumpWriteDump(IntPtr hProcess, int processId, Microsoft.Win32.SafeHandles.SafeFileHandle hFile, int dumpType, IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);

        private const int MiniDumpWithFullMemory = 0x2;

        /// <summary>
        /// Writes a full-memory dump of the process to file (Windows debug help library).
        /// </summary>
        public static void CreateMiniDump(Process process, string file)
        {
            using (FileStream stream = new FileStream(file, FileMode.Create, FileAccess.ReadWrite, FileShare.Write))
            {
                if (!MiniDumpWriteDump(process.Handle, process.Id, stream.SafeFileHandle, MiniDumpWithFullMemory, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero))
                {
                    throw new System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
                }
            }
        }
    }
}
