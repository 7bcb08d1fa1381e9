using System;
using System.IO;

namespace BackgroundProcess {

    /// <summary>
    /// One folder watcher of the appointment, the instrument its files are reported for, and its subscription.
    /// </summary>
    public class WatcherHolder {
        public FileSystemWatcher watcher;
        public string instrument;
        public IDisposable disposer;

        public WatcherHolder(FileSystemWatcher watcher, string instrument, IDisposable disposer) {
            this.watcher = watcher;
            this.instrument = instrument;
            this.disposer = disposer;
        }
    }
}
