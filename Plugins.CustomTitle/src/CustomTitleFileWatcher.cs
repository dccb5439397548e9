/*
 * Raises Changed when the file at a path is written, created, deleted or renamed, or when the file
 * is replaced by swapping its folder. Two FileSystemWatchers do this. One watches the file's name
 * inside its folder. The other watches the grandparent folder for renames, which catches the
 * parent folder being renamed away or another folder being renamed into its place. Start rebuilds
 * both watchers and Stop tears them down, each under _sync. Changed is raised on the watcher's
 * thread, outside the lock.
 */
using System;
using System.IO;

using Finkit.ManicTime.Shared.Logging;

namespace Plugins.CustomTitle
{
    /// <summary>
    /// Custom file system watcher that is aware of replace operations.
    /// Sends the Changed event only if destination file gets changed.
    /// Watches for the source file.
    /// </summary>
    public class CustomTitleFileWatcher
    {
        public event EventHandler Changed = delegate { };

        public CustomTitleFileWatcher(string path)
        {
            // For C:\a\b\f.txt this gives the file name f.txt, the parent C:\a\b and the
            // grandparent C:\a. When the parent is a root, the grandparent is null; the indirect
            // watcher then fails to start and the error is logged, while the direct watcher keeps
            // running.
            _path = path;
            _fileName = Path.GetFileName(path);
            _parentDirectory = Path.GetDirectoryName(path);
            _grandParentDirectory = Path.GetDirectoryName(_parentDirectory);
        }

        public void Start()
        {
            lock (_sync)
            {
                try
                {
                    // Stop runs first so that calling Start again leaves no old watcher raising
                    // events. Monitor locks are reentrant, so the nested lock inside Stop does not
                    // block.
                    Stop();

                    // The filter is the file's own name, so only that entry of the parent folder
                    // raises events.
                    _directWatcher = new FileSystemWatcher(_parentDirectory, _fileName);
                    _directWatcher.Created += DirectWatcherOnCHanged;
                    _directWatcher.Changed += DirectWatcherOnCHanged;
                    _directWatcher.Deleted += DirectWatcherOnCHanged;
                    _directWatcher.Renamed += DirectWatcherOnCHanged;
                    _directWatcher.IncludeSubdirectories = false;
                    // Raising starts only after every handler is attached.
                    _directWatcher.EnableRaisingEvents = true;

                    // This watcher sees renames among the grandparent's direct children only, and
                    // the parent folder is one of them.
                    _indirectWatcher = new FileSystemWatcher(_grandParentDirectory);
                    _indirectWatcher.Renamed += IndirectWatcherOnCHanged;
                    _indirectWatcher.IncludeSubdirectories = false;
                    _indirectWatcher.EnableRaisingEvents = true;
                }
                catch (Exception ex)
                {
                    // A failure is logged, not thrown. A watcher created before the failure stays
                    // running.
                    ApplicationLog.WriteError(ex);
                }
            }
        }

        public void Stop()
        {
            lock (_sync)
            {
                if (_directWatcher != null)
                {
                    // Raising is turned off before the handlers are detached and the watcher
                    // disposed. An event already in flight can still arrive, which is why the
                    // handler checks _directWatcher.
                    _directWatcher.EnableRaisingEvents = false;
                    _directWatcher.Created -= DirectWatcherOnCHanged;
                    _directWatcher.Changed -= DirectWatcherOnCHanged;
                    _directWatcher.Deleted -= DirectWatcherOnCHanged;
                    _directWatcher.Renamed -= DirectWatcherOnCHanged;
                    _directWatcher.Dispose();
                    _directWatcher = null;
                }

                if (_indirectWatcher != null)
                {
                    _indirectWatcher.EnableRaisingEvents = false;
                    _indirectWatcher.Renamed -= IndirectWatcherOnCHanged;
                    _indirectWatcher.Dispose();
                    _indirectWatcher = null;
                }
            }
        }

        void DirectWatcherOnCHanged(object sender, FileSystemEventArgs e)
        {
            bool watched;
            lock (_sync)
            {
                // The handler reads under the lock whether Stop has run, then releases the lock so
                // subscriber code never runs while it is held.
                watched = _directWatcher != null;
            }

            // For a rename, FullPath is the new path, so this fires when an entry is renamed to
            // the file's name and not when the file is renamed away.
            if (watched && string.Compare(e.FullPath, _path, StringComparison.OrdinalIgnoreCase) == 0)
            {
                SendChanged();
            }
        }

        void IndirectWatcherOnCHanged(object sender, RenamedEventArgs e)
        {
            // The parent folder was renamed away and still holds the file. For example, C:\a\b
            // renamed to C:\a\b.old while it contains f.txt.
            var createdSaveFile =
                string.Compare(e.OldFullPath, _parentDirectory, StringComparison.OrdinalIgnoreCase) == 0
                && File.Exists(Path.Combine(e.FullPath, _fileName));
            // Another folder was renamed into the parent's place and contains the file. For
            // example, C:\a\tmp renamed to C:\a\b.
            var updatedSaveFileAndMovedTemp =
                string.Compare(e.FullPath, _parentDirectory, StringComparison.OrdinalIgnoreCase) == 0
                && File.Exists(Path.Combine(e.FullPath, _fileName));
            var updatedSaveFileAndMovedFile =
                string.Compare(e.OldFullPath, _path, StringComparison.OrdinalIgnoreCase) == 0;

            if (createdSaveFile
                || updatedSaveFileAndMovedTemp
                || updatedSaveFileAndMovedFile)
            {
                SendChanged();
            }
        }

        void SendChanged()
        {
            // Changed always has the empty handler, so it is never null.
            Changed(this, EventArgs.Empty);
        }

        readonly object _sync = new object();
        readonly string _path;
        readonly string _fileName;
        readonly string _parentDirectory;
        readonly string _grandParentDirectory;
        FileSystemWatcher _directWatcher;
        FileSystemWatcher _indirectWatcher;
    }
}
