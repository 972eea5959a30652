using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.ServiceProcess;
using System.Threading;
using Microsoft.Win32;

namespace SC.Common
{
    /// <summary>
    /// Process, service, file, network and version helpers of the agent.
    /// </summary>
    public static class Utility
    {
        public static bool Is32OS()
        {
            return DALRITRO.Common.Utility.Is32OS();
        }

        public static void WriteEventLogWithNoException(string source, string message, EventLogEntryType type)
        {
            DALRITRO.Common.Utility.WriteEventLogWithNoException(source, message, type);
        }

        /// <summary>
        /// Lets outgoing connections use every TLS version the framework offers.
        /// </summary>
        public static void EnableAllSecurityProtocols()
        {
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
        }

        /// <summary>
        /// The IPv4 addresses of the network interfaces that are up, loopback left out.
        /// </summary>
        public static IPAddress[] GetLocalIPV4ArrayAddress()
        {
            return NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .SelectMany(n => n.GetIPProperties().UnicastAddresses)
                .Select(a => a.Address)
                .Where(a => a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                .ToArray();
        }

        /// <summary>
        /// True when host names this machine: a loopback address, or an address of one of its
        /// interfaces.
        /// </summary>
        public static bool IsLocalIPAddress(string host)
        {
            try
            {
                IPAddress[] hostAddresses = Dns.GetHostAddresses(host);
                IPAddress[] localAddresses = Dns.GetHostAddresses(Dns.GetHostName()).Concat(GetLocalIPV4ArrayAddress()).ToArray();
                return hostAddresses.Any(a => IPAddress.IsLoopback(a) || localAddresses.Contains(a));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Compares two signature versions, in either the real or the display form; an empty
        /// version is older than any other.
        /// </summary>
        public static int CompareSignatureVersion(string version1, string version2)
        {
            return CompareVersionAutoPadding(SCHelper.SCHelper.GetSignatureRealVersion(version1), SCHelper.SCHelper.GetSignatureRealVersion(version2));
        }

        /// <summary>
        /// Compares dotted versions part by part, the shorter one padded with zeros (1.2 equals
        /// 1.2.0). Numeric parts compare as numbers, others as text; null or empty is the lowest.
        /// </summary>
        public static int CompareVersionAutoPadding(string version1, string version2)
        {
            bool empty1 = string.IsNullOrEmpty(version1), empty2 = string.IsNullOrEmpty(version2);
            if (empty1 || empty2)
            {
                return empty1 == empty2 ? 0 : (empty1 ? -1 : 1);
            }

            string[] parts1 = version1.Trim().Split('.');
            string[] parts2 = version2.Trim().Split('.');
            for (int i = 0; i < Math.Max(parts1.Length, parts2.Length); i++)
            {
                string part1 = i < parts1.Length ? parts1[i] : "0";
                string part2 = i < parts2.Length ? parts2[i] : "0";
                int result = long.TryParse(part1, out long number1) && long.TryParse(part2, out long number2)
                    ? number1.CompareTo(number2)
                    : string.CompareOrdinal(part1, part2);
                if (result != 0)
                {
                    return Math.Sign(result);
                }
            }
            return 0;
        }

        /// <summary>
        /// True only when both arrays exist and hold the same bytes.
        /// </summary>
        public static bool ByteArrayCompare(byte[] array1, byte[] array2)
        {
            return array1 != null && array2 != null && array1.SequenceEqual(array2);
        }

        /// <summary>
        /// Replaces find with replacement when text ends with it; an empty find changes nothing.
        /// </summary>
        public static string ReplaceAtEnd(string text, string find, string replacement)
        {
            if (string.IsNullOrEmpty(find) || !text.EndsWith(find, StringComparison.Ordinal))
            {
                return text;
            }
            return text.Substring(0, text.Length - find.Length) + replacement;
        }

        /// <summary>
        /// Runs a program with no window and waits for it to end.
        /// </summary>
        public static void ExecuteProgram(string fileName, string arguments)
        {
            int exitCode;
            ExecuteProgramWithExitCode(fileName, arguments, Timeout.Infinite, out exitCode);
        }

        /// <summary>
        /// Runs a program with no window and waits up to timeout milliseconds. Returns whether it
        /// finished; exitCode is its exit code, or -1 when it did not finish.
        /// </summary>
        public static bool ExecuteProgramWithExitCode(string fileName, string arguments, int timeout, out int exitCode)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                // Mono splits the argument string like a shell, where a backslash escapes.
                arguments = arguments.Replace("\\", "\\\\");
            }
            ProcessStartInfo startInfo = new ProcessStartInfo(fileName, arguments)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(fileName))
            };
            using (Process process = Process.Start(startInfo))
            {
                if (!process.WaitForExit(timeout))
                {
                    exitCode = -1;
                    return false;
                }
                exitCode = process.ExitCode;
                return true;
            }
        }

        public static bool ServiceIsRunning(string serviceName)
        {
            try
            {
                using (ServiceController service = new ServiceController(serviceName))
                {
                    return service.Status == ServiceControllerStatus.Running;
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// The folder of a service's program, from its ImagePath; empty when the service is not
        /// installed.
        /// </summary>
        public static string GetServicePath(string serviceName)
        {
            object imagePath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Services\" + serviceName, "ImagePath", null);
            string path = imagePath == null ? string.Empty : imagePath.ToString().Trim();
            if (path.StartsWith("\""))
            {
                path = path.Substring(1, path.IndexOf('"', 1) - 1);
            }
            return path.Length == 0 ? path : Path.GetDirectoryName(path);
        }

        /// <summary>
        /// Deletes a folder; a failure is swallowed, and logged when logError is set.
        /// </summary>
        public static void DeleteDirectoryWithNoException(string directory, bool recursive, bool logError)
        {
            try
            {
                if (Environment.OSVersion.Platform == PlatformID.Unix)
                {
                    DeleteUnixDirectory(directory, recursive);
                }
                else
                {
                    Directory.Delete(directory, recursive);
                }
            }
            catch (Exception ex)
            {
                if (logError)
                {
                    Logger.Instance.Error("Failed to delete directory {0}: {1}", directory, ex);
                }
            }
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int chmod(string path, int mode);

        [DllImport("libc", SetLastError = true)]
        private static extern int unlink(string path);

        [DllImport("libc", SetLastError = true)]
        private static extern int rmdir(string path);

        /// <summary>
        /// Deletes through the C library: with MONO_IOMAP, Mono's Directory.Delete maps the
        /// backslashes of a path even where the literal path exists (a folder named C:\).
        /// </summary>
        private static void DeleteUnixDirectory(string directory, bool recursive)
        {
            if (recursive)
            {
                foreach (string file in Directory.GetFiles(directory))
                {
                    if (unlink(file) != 0)
                    {
                        throw new IOException("Failed to delete " + file + ": error " + Marshal.GetLastWin32Error());
                    }
                }
                foreach (string subDirectory in Directory.GetDirectories(directory))
                {
                    DeleteUnixDirectory(subDirectory, true);
                }
            }
            if (rmdir(directory) != 0)
            {
                throw new IOException("Failed to delete " + directory + ": error " + Marshal.GetLastWin32Error());
            }
        }

        /// <summary>
        /// Lets every user read and write the file: full control for Users on Windows, mode 0666
        /// elsewhere.
        /// </summary>
        public static void SetFileAccessToAnyone(string path)
        {
            if (Environment.OSVersion.Platform == PlatformID.Unix)
            {
                chmod(path, Convert.ToInt32("666", 8));
                return;
            }

            FileSecurity security = File.GetAccessControl(path);
            security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null), FileSystemRights.FullControl, AccessControlType.Allow));
            File.SetAccessControl(path, security);
        }
    }
}
