using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace SC.Common
{
    /// <summary>
    /// Sits between a FileSystemWatcher and its handler (Created or Renamed events): an event is
    /// handed on, on a thread of its own and with this object as sender, once its file is ready,
    /// that is when its size and write time have not changed for a check period (or the file is
    /// gone). Files are checked every half second.
    /// </summary>
    public class FileWatcherTimer : IDisposable
    {
        private const int CheckPeriod = 500;
        private readonly Delegate _handler;
        private readonly Dictionary<string, KeyValuePair<FileSystemEventArgs, string>> _pending = new Dictionary<string, KeyValuePair<FileSystemEventArgs, string>>();
        private readonly Timer _timer;

        public FileWatcherTimer(RenamedEventHandler handler)
            : this((Delegate)handler)
        {
        }

        public FileWatcherTimer(FileSystemEventHandler handler)
            : this((Delegate)handler)
        {
        }

        private FileWatcherTimer(Delegate handler)
        {
            _handler = handler;
            _timer = new Timer(CheckPending, null, CheckPeriod, CheckPeriod);
        }

        /// <summary>
        /// Takes a Created or Renamed event of the watcher.
        /// </summary>
        public void OnFileChanged(object sender, FileSystemEventArgs e)
        {
            lock (_pending)
            {
                // No stamp yet: the next check takes it, so a file is handed on only after a
                // whole check period without a change, not at a check that comes just after.
                _pending[e.FullPath] = new KeyValuePair<FileSystemEventArgs, string>(e, string.Empty);
            }
        }

        private static string Stamp(string path)
        {
            FileInfo file = new FileInfo(path);
            return file.Exists ? file.Length + "/" + file.LastWriteTimeUtc.Ticks : null;
        }

        private void CheckPending(object state)
        {
            List<FileSystemEventArgs> ready = new List<FileSystemEventArgs>();
            lock (_pending)
            {
                foreach (var entry in _pending.ToList())
                {
                    string stamp = Stamp(entry.Key);
                    if (stamp == null || stamp == entry.Value.Value)
                    {
                        ready.Add(entry.Value.Key);
                        _pending.Remove(entry.Key);
                    }
                    else
                    {
                        _pending[entry.Key] = new KeyValuePair<FileSystemEventArgs, string>(entry.Value.Key, stamp);
                    }
                }
            }
            ready.ForEach(Dispatch);
        }

        private void Dispatch(FileSystemEventArgs e)
        {
            new Thread(() =>
            {
                try
                {
                    // A rename seen as the Created event of the new name reaches a rename
                    // handler as a rename from an unknown name.
                    _handler.DynamicInvoke(this, _handler is RenamedEventHandler && !(e is RenamedEventArgs)
                        ? new RenamedEventArgs(WatcherChangeTypes.Renamed, Path.GetDirectoryName(e.FullPath), e.Name, string.Empty)
                        : e);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error("Failed to handle the change of {0}: {1}", e.FullPath, ex.InnerException ?? ex);
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
