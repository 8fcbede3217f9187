// Stand-in for Java.IO.File and Java.Util.Zip (ZipOutputStream, ZipEntry) handing on to System.IO and System.IO.Compression.
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;

namespace Java.IO
{
    public class File
    {
        public File(string pathname)
        {
            Path = pathname;
        }

        public string Path { get; }

        public bool SetReadable(bool readable)
        {
            // Directories give false here, unlike java.io.File.setReadable, which also sets a
            // directory's permission.
            if (!System.IO.File.Exists(Path) || System.OperatingSystem.IsWindows())
            {
                return false;
            }
            var mode = System.IO.File.GetUnixFileMode(Path);
            System.IO.File.SetUnixFileMode(Path, readable ? mode | UnixFileMode.UserRead : mode & ~UnixFileMode.UserRead);
            return true;
        }
    }
}

namespace Java.Util.Zip
{
    public class ZipEntry
    {
        public ZipEntry(string name)
        {
            Name = name;
        }

        public string Name { get; }
    }

    public class ZipOutputStream
    {
        readonly ZipArchive _archive;
        readonly HashSet<string> _names = new HashSet<string>();
        Stream _entryStream;

        public ZipOutputStream(Stream output)
        {
            _archive = new ZipArchive(output, ZipArchiveMode.Create);
        }

        public void PutNextEntry(ZipEntry entry)
        {
            CloseEntry();
            if (!_names.Add(entry.Name))
            {
                throw new IOException("duplicate entry: " + entry.Name);
            }
            _entryStream = _archive.CreateEntry(entry.Name).Open();
        }

        public void Write(byte[] buffer)
        {
            // With no open entry this dereferences null, where Java's ZipOutputStream throws
            // ZipException ("no current ZIP entry").
            _entryStream.Write(buffer, 0, buffer.Length);
        }

        public void CloseEntry()
        {
            _entryStream?.Dispose();
            _entryStream = null;
        }

        public void Close()
        {
            CloseEntry();
            _archive.Dispose();
        }
    }
}
