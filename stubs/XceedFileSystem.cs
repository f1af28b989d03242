// Stand-in for Xceed.FileSystem (no registry serves it): the members that ScanLibrary calls, written
// from those callers. It scans real folders, applies real filters and models no licensing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Xceed.FileSystem
{
    /// <summary>
    /// Stands in for a file-system scanning library. DiskFolder.GetFiles walks real folders
    /// depth-first, taking a folder's files before its subfolders. It keeps each file that every
    /// Files-scope filter matches and descends only into subfolders that every CurrentFolder-scope
    /// filter matches. Progress and read failures are reported through a FileSystemEvents object,
    /// and a too-long path rethrows unless a handler asks to ignore it. Each filter pairs a scope
    /// with an IsMatch test, and NotFilter inverts another filter while keeping its scope.
    /// </summary>
    public static class Licenser
    {
        public static string LicenseKey { get; set; }
    }

    public enum FilterScope { Files, CurrentFolder }
    public enum FilterResult { Include, Exclude }
    public enum ItemExceptionAction { Abort, Ignore }

    public class FileSystemItem
    {
        protected readonly FileSystemInfo info;

        protected FileSystemItem(FileSystemInfo fsInfo, string hostedFullName)
        {
            info = fsInfo;
            HostedFullName = hostedFullName;
        }

        public string Name { get { return info.Name; } }
        public string HostedFullName { get; private set; }
        internal FileAttributes Attributes { get { return info.Attributes; } }
        public DateTime LastWriteDateTime { get { return info.LastWriteTime; } }
        public DateTime LastAccessDateTime { get { return info.LastAccessTime; } }
        public DateTime CreationDateTime { get { return info.CreationTime; } }
    }

    public class AbstractFile : FileSystemItem
    {
        protected AbstractFile(string path) : base(new FileInfo(path), path) { }
        public long Size { get { return ((FileInfo)info).Length; } }
    }

    public class DiskFile : AbstractFile
    {
        public DiskFile(string path) : base(path) { }
    }

    public class DiskFolder : FileSystemItem
    {
        public DiskFolder(string path) : base(new DirectoryInfo(path), path) { }

        /// <summary>
        /// The files of the folder, and of the subfolders that the CurrentFolder filters let in when
        /// recurse is set, that every Files filter accepts.
        /// </summary>
        public AbstractFile[] GetFiles(FileSystemEvents events, object userData, bool recurse, params Filter[] filters)
        {
            List<AbstractFile> found = new List<AbstractFile>();
            Scan(this, events ?? new FileSystemEvents(), recurse, Filter.GetFiltersFromParams(filters), found);
            return found.ToArray();
        }

        private static void Scan(DiskFolder folder, FileSystemEvents events, bool recurse, Filter[] filters, List<AbstractFile> found)
        {
            events.OnScanningFolder(folder);
            string[] files, folders;
            try
            {
                files = Directory.GetFiles(folder.HostedFullName);
                folders = recurse ? Directory.GetDirectories(folder.HostedFullName) : new string[0];
            }
            catch (Exception excp)
            {
                events.OnException(folder, excp);
                return;
            }
            foreach (string path in files)
            {
                DiskFile file = new DiskFile(path);
                try
                {
                    if (Accepted(file, FilterScope.Files, filters))
                    {
                        found.Add(file);
                        events.OnItemProgression(file);
                    }
                }
                catch (Exception excp)
                {
                    events.OnException(file, excp);
                }
            }
            foreach (string path in folders)
            {
                DiskFolder sub = new DiskFolder(path);
                if (Accepted(sub, FilterScope.CurrentFolder, filters))
                {
                    Scan(sub, events, recurse, filters, found);
                }
            }
        }

        private static bool Accepted(FileSystemItem item, FilterScope scope, Filter[] filters)
        {
            foreach (Filter filter in filters)
            {
                if (filter.Scope == scope && !filter.IsMatch(item))
                {
                    return false;
                }
            }
            return true;
        }
    }

    public abstract class Filter
    {
        protected Filter(FilterScope scope)
        {
            Scope = scope;
        }

        internal FilterScope Scope { get; private set; }

        internal abstract bool IsMatch(FileSystemItem item);

        public static Filter[] GetFiltersFromParams(Filter[] filters)
        {
            return Array.FindAll(filters ?? new Filter[0], f => f != null);
        }

        /// <summary>Exclude when the item matches one of the filters of that scope.</summary>
        public static FilterResult IsItemMatchingOne(FileSystemItem item, FilterScope scope, Filter[] filters)
        {
            foreach (Filter filter in GetFiltersFromParams(filters))
            {
                if (filter.Scope == scope && filter.IsMatch(item))
                {
                    return FilterResult.Exclude;
                }
            }
            return FilterResult.Include;
        }
    }

    public class NameFilter : Filter
    {
        private readonly Regex masks;

        /// <summary>'|'-separated masks with '*' and '?', case-insensitive.</summary>
        public NameFilter(string masks, FilterScope scope) : base(scope)
        {
            string pattern = Regex.Escape(masks).Replace(@"\*", ".*").Replace(@"\?", ".").Replace(@"\|", ")|(?:");
            this.masks = new Regex("^(?:" + pattern + ")$", RegexOptions.IgnoreCase);
        }

        internal override bool IsMatch(FileSystemItem item)
        {
            return masks.IsMatch(item.Name);
        }
    }

    public class AttributeFilter : Filter
    {
        private readonly FileAttributes attributes;

        public AttributeFilter(FileAttributes attributes, FilterScope scope) : base(scope)
        {
            this.attributes = attributes;
        }

        internal override bool IsMatch(FileSystemItem item)
        {
            return (item.Attributes & attributes) != 0;
        }
    }

    public class SizeFilter : Filter
    {
        private readonly long min, max;

        public SizeFilter(long min, long max) : base(FilterScope.Files)
        {
            this.min = min;
            this.max = max;
        }

        internal override bool IsMatch(FileSystemItem item)
        {
            AbstractFile file = item as AbstractFile;
            return file != null && file.Size >= min && file.Size <= max;
        }
    }

    public class DateTimeFilter : Filter
    {
        [Flags]
        public enum ApplicableDateTime { LastWriteDateTime = 1, LastAccessDateTime = 2, CreationDateTime = 4 }

        private readonly DateTime min, max;
        private readonly ApplicableDateTime dates;

        public DateTimeFilter(DateTime min, DateTime max, ApplicableDateTime dates, FilterScope scope) : base(scope)
        {
            this.min = min;
            this.max = max;
            this.dates = dates;
        }

        internal override bool IsMatch(FileSystemItem item)
        {
            return (dates.HasFlag(ApplicableDateTime.LastWriteDateTime) && InRange(item.LastWriteDateTime))
                || (dates.HasFlag(ApplicableDateTime.LastAccessDateTime) && InRange(item.LastAccessDateTime))
                || (dates.HasFlag(ApplicableDateTime.CreationDateTime) && InRange(item.CreationDateTime));
        }

        private bool InRange(DateTime date)
        {
            return date >= min && date <= max;
        }
    }

    public class NotFilter : Filter
    {
        private readonly Filter filter;

        public NotFilter(Filter filter) : base(filter.Scope)
        {
            this.filter = filter;
        }

        internal override bool IsMatch(FileSystemItem item)
        {
            return !filter.IsMatch(item);
        }
    }

    public class ItemProgressionEventArgs : EventArgs
    {
        public FileSystemItem CurrentItem { get; internal set; }
    }

    public class ByteProgressionEventArgs : EventArgs
    {
        public FileSystemItem CurrentItem { get; internal set; }
    }

    public class ScanningFolderEventArgs : EventArgs
    {
        public FileSystemItem CurrentItem { get; internal set; }
    }

    public class ItemExceptionEventArgs : EventArgs
    {
        public FileSystemItem CurrentItem { get; internal set; }
        public Exception Exception { get; internal set; }
    }

    public class PathExceptionEventArgs : EventArgs
    {
        public string Path { get; internal set; }
        public Exception Exception { get; internal set; }
        public ItemExceptionAction Action { get; set; }
    }

    public delegate void ItemProgressionEventHandler(object sender, ItemProgressionEventArgs e);
    public delegate void ByteProgressionEventHandler(object sender, ByteProgressionEventArgs e);
    public delegate void ScanningFolderEventHandler(object sender, ScanningFolderEventArgs e);
    public delegate void ItemExceptionEventHandler(object sender, ItemExceptionEventArgs e);
    public delegate void PathExceptionEventHandler(object sender, PathExceptionEventArgs e);

    public class FileSystemEvents
    {
        public event ItemProgressionEventHandler ItemProgression;
        public event ByteProgressionEventHandler ByteProgression;
        public event ScanningFolderEventHandler ScanningFolder;
        public event ItemExceptionEventHandler ItemException;
        public event PathExceptionEventHandler PathException;

        internal void OnScanningFolder(FileSystemItem folder)
        {
            ScanningFolder?.Invoke(this, new ScanningFolderEventArgs { CurrentItem = folder });
        }

        internal void OnItemProgression(FileSystemItem file)
        {
            ItemProgression?.Invoke(this, new ItemProgressionEventArgs { CurrentItem = file });
        }

        /// <summary>
        /// A path too long goes to PathException, and is skipped only when a handler sets Ignore;
        /// any other failure to read an item goes to ItemException.
        /// </summary>
        internal void OnException(FileSystemItem item, Exception excp)
        {
            if (excp is PathTooLongException)
            {
                PathExceptionEventArgs args = new PathExceptionEventArgs { Path = item.HostedFullName, Exception = excp };
                PathException?.Invoke(this, args);
                if (args.Action != ItemExceptionAction.Ignore)
                {
                    throw excp;
                }
                return;
            }
            ItemException?.Invoke(this, new ItemExceptionEventArgs { CurrentItem = item, Exception = excp });
        }
    }
}
