using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Runtime.InteropServices;

namespace SC.Common
{
    public static class MemoryManagement
    {
        [DllImport("kernel32.dll")]
        private static extern bool SetProcessWorkingSetSize(IntPtr process, IntPtr minimumSize, IntPtr maximumSize);

        /// <summary>
        /// Collects garbage and, on Windows, trims the process working set.
        /// </summary>
        public static void FlushMemory()
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                SetProcessWorkingSetSize(Process.GetCurrentProcess().Handle, (IntPtr)(-1), (IntPtr)(-1));
            }
        }
    }

    /// <summary>
    /// Orders file paths by their creation time, oldest first.
    /// </summary>
    public class FileCreationTimeComparer : IComparer
    {
        public int Compare(object x, object y)
        {
            return File.GetCreationTime(x.ToString()).CompareTo(File.GetCreationTime(y.ToString()));
        }
    }

    /// <summary>
    /// A WebClient that accepts gzip and deflate responses.
    /// </summary>
    public class WebClientWithDecompression : WebClient
    {
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest request = base.GetWebRequest(address);
            HttpWebRequest httpRequest = request as HttpWebRequest;
            if (httpRequest != null)
            {
                httpRequest.AutomaticDecompression = DecompressionMethods.GZip | DecompressionMethods.Deflate;
            }
            return request;
        }
    }
}
