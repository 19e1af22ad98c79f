namespace App.CertificateStorage
{
    using System.IO;

    /// <summary>Reads a file from its start (a file input stream).</summary>
    internal class FileSource : StreamAdapter
    {
        public FileSource(string path) : base(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)) { }

        public FileSource(TempFile file) : this(file.GetPath()) { }
    }
}
