namespace App.CertificateStorage
{
    using System;
    using System.IO;

    /// <summary>
    /// A path in the file system (a java.io.File): it names a file or directory that may or may
    /// not exist, and answers questions about it. Also opens files and creates temporary files.
    /// </summary>
    internal class TempFile
    {
        /// <summary>The platform's directory separator, as text.</summary>
        public static readonly string Separator = Path.DirectorySeparatorChar.ToString();

        private readonly string path;

        public TempFile(string path) { this.path = path ?? ""; }

        // ------------------------------------------------------------ opening files

        public static Stream Open(string path, FileMode mode, FileAccess access, FileShare share) { return new FileStream(path, mode, access, share); }
        public static Stream OpenStream(string path, FileMode mode, FileAccess access, FileShare share) { return Open(path, mode, access, share); }

        /// <summary>Creates a new empty file named prefix + random + suffix in the directory (the system temp directory when null or empty).</summary>
        public static TempFile CreateTemp(string prefix, string suffix, TempFile directory)
        {
            string dir = directory == null || directory.path.Length == 0 ? Path.GetTempPath() : directory.path;
            if (!Directory.Exists(dir)) throw new IOException("The directory \"" + dir + "\" does not exist.");
            while (true) {
                string candidate = Path.Combine(dir, prefix + Path.GetRandomFileName().Replace(".", "") + (suffix ?? ".tmp"));
                try {
                    using (new FileStream(candidate, FileMode.CreateNew, FileAccess.Write)) { }
                    return new TempFile(candidate);
                } catch (IOException) when (File.Exists(candidate)) {
                    // taken meanwhile: try another name
                }
            }
        }

        /// <summary>A new temporary file in the given directory (the system temp directory when empty).</summary>
        public static TempFile CreateInDirectory(string directory)
        {
            return CreateTemp("tmp", ".tmp", string.IsNullOrEmpty(directory) ? null : new TempFile(directory));
        }

        // ------------------------------------------------------------ names

        public string GetPath() { return path; }
        public string GetFilePath() { return path; }
        public string GetAbsolutePath() { return Path.GetFullPath(path); }
        public string GetName() { return Path.GetFileName(path.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)); }
        public string GetEntryName() { return GetName(); }
        public override string ToString() { return path; }

        /// <summary>True when the path is well formed for this platform.</summary>
        public bool IsValidName()
        {
            if (path.Length == 0 || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) return false;
            if (GetName().IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return false;
            try {
                Path.GetFullPath(path);
                return true;
            } catch (Exception e) when (e is ArgumentException || e is NotSupportedException || e is PathTooLongException) {
                return false;
            }
        }

        // ------------------------------------------------------------ state

        public bool Exists() { return File.Exists(path) || Directory.Exists(path); }
        public bool ExistsOnDisk() { return Exists(); }
        public bool IsFile() { return File.Exists(path); }
        public bool IsDirectory() { return Directory.Exists(path); }
        public bool IsFolder() { return IsDirectory(); }

        /// <summary>Size of the file in bytes; 0 when it is not a file.</summary>
        public long Length { get { return IsFile() ? new FileInfo(path).Length : 0; } }
        public long FileSize { get { return Length; } }

        /// <summary>Last write time in milliseconds since 1970 (UTC); 0 when the path does not exist.</summary>
        public long LastModified()
        {
            if (!Exists()) return 0;
            return new DateTimeOffset(File.GetLastWriteTimeUtc(path)).ToUnixTimeMilliseconds();
        }

        /// <summary>The entries of a directory; null when the path is not a directory.</summary>
        public TempFile[] ListFiles()
        {
            if (!IsDirectory()) return null;
            string[] entries = Directory.GetFileSystemEntries(path);
            TempFile[] result = new TempFile[entries.Length];
            for (int i = 0; i < entries.Length; i++) result[i] = new TempFile(entries[i]);
            return result;
        }

        // ------------------------------------------------------------ changes

        /// <summary>Deletes the file or empty directory; true when it existed and is gone.</summary>
        public bool Delete()
        {
            if (File.Exists(path)) File.Delete(path);
            else if (Directory.Exists(path)) Directory.Delete(path);
            else return false;
            return !Exists();
        }

        /// <summary>Moves the file or directory to the destination path; false when that fails.</summary>
        public bool RenameTo(TempFile destination)
        {
            try {
                if (IsDirectory()) Directory.Move(path, destination.path);
                else File.Move(path, destination.path);
                return true;
            } catch (Exception e) when (e is IOException || e is UnauthorizedAccessException) {
                return false;
            }
        }
    }
}
