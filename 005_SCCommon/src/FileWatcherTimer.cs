using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;

namespace SC.Common
{
    /// <summary>
    /// Sits between a FileSystemWatcher and its handler (Created or Renamed events): an event is
    /// handed on, on a thread of its own and with this object as sender, as soon as its file can
    /// be opened exclusively (or is gone); until then it is checked again every half second.
    /// </summary>
    public class FileWatcherTimer : IDisposable
    {
        private const int CheckPeriod = 500;
        private readonly Delegate _handler;
        private readonly Dictionary<string, FileSystemEventArgs> _pending = new Dictionary<string, FileSystemEventArgs>();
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
            if (IsReady(e.FullPath))
            {
                Dispatch(e);
                return;
            }
            lock (_pending)
            {
                _pending[e.FullPath] = e;
            }
        }

        private void CheckPending(object state)
        {
            List<FileSystemEventArgs> ready;
            lock (_pending)
            {
                ready = _pending.Values.Where(e => IsReady(e.FullPath)).ToList();
                ready.ForEach(e => _pending.Remove(e.FullPath));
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

        private static bool IsReady(string path)
        {
            try
            {
                using (new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.None))
                {
                    return true;
                }
            }
            catch (FileNotFoundException)
            {
                return true;
            }
            catch (IOException)
            {
                return false;
            }
            catch (UnauthorizedAccessException)
            {
                return false;
            }
        }

        public void Dispose()
        {
            _timer.Dispose();
        }
    }
}
