// Sustituto de la librería ZipStorer: solo los miembros que usa el instalador,
// que delegan en System.IO.Compression.ZipArchive del framework.
using System.Collections.Generic;
using System.Linq;

namespace System.IO.Compression
{
    class ZipStorer : IDisposable
    {
        public class ZipFileEntry
        {
            internal ZipArchiveEntry Entry;

            public string FilenameInZip { get { return Entry.FullName; } }
        }

        private ZipArchive archive;

        public static ZipStorer Open(string filename, FileAccess access)
        {
            return new ZipStorer { archive = new ZipArchive(new FileStream(filename, FileMode.Open, access)) };
        }

        public List<ZipFileEntry> ReadCentralDir()
        {
            return archive.Entries.Select(e => new ZipFileEntry { Entry = e }).ToList();
        }

        /// <summary>
        /// Returns nothing, unlike ZipStorer's ExtractFile, which returns a bool telling whether
        /// extraction succeeded.
        /// </summary>
        public void ExtractFile(ZipFileEntry entry, string filename)
        {
            if (entry.Entry.Name == "")
            {
                Directory.CreateDirectory(filename);
                return;
            }
            Directory.CreateDirectory(Path.GetDirectoryName(filename));
            using (var input = entry.Entry.Open())
            using (var output = File.Create(filename))
                input.CopyTo(output);
        }

        public void Dispose()
        {
            archive.Dispose();
        }
    }
}
