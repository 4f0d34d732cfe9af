/*
 * Writes a Windows shortcut file pointing at Target, filling only the header, a LinkInfo with a
 * local base path, and the string data. Save builds and closes the whole file in one pass, so
 * Dispose has nothing to release.
 */
using System;
using System.IO;
using System.Text;

namespace Briravo.Installer.Link
{
    // Acceso directo de Windows (.lnk), escrito en el formato binario Shell Link (MS-SHLLINK)
    class ShellLink : IDisposable
    {
        public enum LinkDisplayMode
        {
            edmNormal = 1 // SW_SHOWNORMAL
        }

        private const int HAS_LINK_INFO = 0x02;
        private const int HAS_NAME = 0x04;
        private const int HAS_WORKING_DIR = 0x10;
        private const int HAS_ICON_LOCATION = 0x40;
        private const int IS_UNICODE = 0x80;

        public string Target { get; set; }
        public string WorkingDirectory { get; set; }
        public string Description { get; set; }
        public LinkDisplayMode DisplayMode { get; set; }
        public string IconPath { get; set; }
        public int IconIndex { get; set; }

        public void Save(string linkFile)
        {
            // Each flag set here promises a matching block below; a flag without its block, or a
            // block without its flag, makes readers misparse the rest.
            int flags = HAS_LINK_INFO | HAS_NAME | HAS_WORKING_DIR | IS_UNICODE;
            if (IconPath != null)
                flags |= HAS_ICON_LOCATION;

            // The header totals 76 bytes (0x4C, its own first field): the size field, 16-byte
            // class id, flags, 32 bytes, icon index, show command and 12 bytes, so
            // 4+16+4+32+4+4+12.
            using (var w = new BinaryWriter(File.Create(linkFile)))
            {
                // Cabecera
                w.Write(0x4C);
                w.Write(new Guid("00021401-0000-0000-C000-000000000046").ToByteArray());
                w.Write(flags);
                w.Write(new byte[32]); // Atributos, fechas y tamaño del destino
                w.Write(IconIndex);
                w.Write((int)DisplayMode);
                w.Write(new byte[12]); // HotKey y reservados

                // LinkInfo: VolumeID y LocalBasePath con el destino
                byte[] path = Encoding.Default.GetBytes(Target + "\0");
                const int headerSize = 0x1C, volumeIdSize = 0x11;
                // LinkInfoSize counts the 28-byte header, the 17-byte VolumeID, the path bytes
                // with their terminator, and one zero byte for an empty common suffix; a 9-byte
                // path gives 55.
                w.Write(headerSize + volumeIdSize + path.Length + 1);
                w.Write(headerSize);
                w.Write(1); // VolumeIDAndLocalBasePath
                w.Write(headerSize);
                w.Write(headerSize + volumeIdSize);
                w.Write(0);
                w.Write(headerSize + volumeIdSize + path.Length);
                w.Write(volumeIdSize);
                w.Write(3); // DRIVE_FIXED
                w.Write(0);
                // Offset of the volume label inside VolumeID; the single zero byte written next is
                // an empty label, making VolumeID 16+1 bytes.
                w.Write(0x10);
                w.Write((byte)0);
                w.Write(path);
                w.Write((byte)0);

                // StringData
                WriteString(w, Description);
                WriteString(w, WorkingDirectory);
                if (IconPath != null)
                    WriteString(w, IconPath);

                w.Write(0); // Bloque terminal
            }
        }

        private static void WriteString(BinaryWriter w, string s)
        {
            // The count is in UTF-16 code units, matching the bytes from Encoding.Unicode; a null
            // string throws here, so Description and WorkingDirectory must be set.
            w.Write((ushort)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        public void Dispose()
        {
        }
    }
}
