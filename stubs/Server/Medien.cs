// Stand-in for the media storage of the chat and widget services: the files behind the absolute
// image/file URLs the servers hand out (/media/<name>), uploads and small PNGs made at start.
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace One.Server
{
    /// <summary>
    /// Holds every file the server serves under /media/, by its unique file name. The app caches
    /// images by the last path segment of the URL, so each name is used once.
    /// </summary>
    public class Medien
    {
        #region Felder
        private readonly ConcurrentDictionary<string, Datei> _dateien = new ConcurrentDictionary<string, Datei>(StringComparer.Ordinal);
        #endregion

        public class Datei
        {
            public byte[] Inhalt;
            public string Typ;
        }

        public void Ablegen(string name, byte[] inhalt, string typ)
        {
            _dateien[name] = new Datei { Inhalt = inhalt, Typ = typ };
        }

        public bool Enthaelt(string name)
        {
            return !string.IsNullOrEmpty(name) && _dateien.ContainsKey(name);
        }

        public Datei Holen(string name)
        {
            Datei datei;
            return name != null && _dateien.TryGetValue(name, out datei) ? datei : null;
        }

        /// <summary>
        /// Stores an upload under a new unique name that keeps the extension of the sent file name
        /// (".jpg" when it has none), and returns that name.
        /// </summary>
        public string Hochladen(byte[] inhalt, string dateiname, string typ)
        {
            string endung = Path.GetExtension(dateiname ?? "");
            if (string.IsNullOrEmpty(endung) || endung.Length > 6)
            {
                endung = ".jpg";
            }
            endung = endung.ToLowerInvariant();
            string name = "upload-" + Guid.NewGuid().ToString("N") + endung;
            if (string.IsNullOrEmpty(typ) || typ == "application/octet-stream")
            {
                typ = TypZuEndung(endung);
            }
            Ablegen(name, inhalt, typ);
            return name;
        }

        private static string TypZuEndung(string endung)
        {
            switch (endung)
            {
                case ".png": return "image/png";
                case ".gif": return "image/gif";
                case ".jpg":
                case ".jpeg": return "image/jpeg";
                case ".pdf": return "application/pdf";
                default: return "application/octet-stream";
            }
        }

        #region PNG
        /// <summary>
        /// Builds a solid-colour PNG (8-bit RGB, no interlace) for icons and avatars. The colour is
        /// "#RRGGBB"; an empty or bad value gives the app's default tile blue.
        /// </summary>
        public static byte[] Png(int breite, int hoehe, string farbe)
        {
            byte r = 0x02, g = 0x5C, b = 0x9C;
            if (!string.IsNullOrEmpty(farbe) && farbe.StartsWith("#") && farbe.Length == 7)
            {
                try
                {
                    r = Convert.ToByte(farbe.Substring(1, 2), 16);
                    g = Convert.ToByte(farbe.Substring(3, 2), 16);
                    b = Convert.ToByte(farbe.Substring(5, 2), 16);
                }
                catch (FormatException)
                {
                }
            }

            // Every scan line starts with filter type 0 (none), followed by the RGB triplets.
            byte[] roh = new byte[hoehe * (1 + breite * 3)];
            int i = 0;
            for (int y = 0; y < hoehe; y++)
            {
                roh[i++] = 0;
                for (int x = 0; x < breite; x++)
                {
                    roh[i++] = r;
                    roh[i++] = g;
                    roh[i++] = b;
                }
            }

            byte[] komprimiert;
            using (var ziel = new MemoryStream())
            {
                using (var zlib = new ZLibStream(ziel, CompressionLevel.Optimal, true))
                {
                    zlib.Write(roh, 0, roh.Length);
                }
                komprimiert = ziel.ToArray();
            }

            using (var png = new MemoryStream())
            {
                png.Write(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, 0, 8);
                byte[] kopf = new byte[13];
                SchreibeBigEndian(kopf, 0, (uint)breite);
                SchreibeBigEndian(kopf, 4, (uint)hoehe);
                kopf[8] = 8;  // bit depth
                kopf[9] = 2;  // colour type RGB
                SchreibeChunk(png, "IHDR", kopf);
                SchreibeChunk(png, "IDAT", komprimiert);
                SchreibeChunk(png, "IEND", new byte[0]);
                return png.ToArray();
            }
        }

        private static void SchreibeChunk(Stream ziel, string typ, byte[] daten)
        {
            byte[] laenge = new byte[4];
            SchreibeBigEndian(laenge, 0, (uint)daten.Length);
            ziel.Write(laenge, 0, 4);
            byte[] typBytes = Encoding.ASCII.GetBytes(typ);
            ziel.Write(typBytes, 0, 4);
            ziel.Write(daten, 0, daten.Length);
            // The CRC covers the chunk type and its data, not the length.
            uint crc = Crc32(typBytes, 0xFFFFFFFFu);
            crc = Crc32(daten, crc) ^ 0xFFFFFFFFu;
            byte[] pruef = new byte[4];
            SchreibeBigEndian(pruef, 0, crc);
            ziel.Write(pruef, 0, 4);
        }

        private static void SchreibeBigEndian(byte[] ziel, int pos, uint wert)
        {
            ziel[pos] = (byte)(wert >> 24);
            ziel[pos + 1] = (byte)(wert >> 16);
            ziel[pos + 2] = (byte)(wert >> 8);
            ziel[pos + 3] = (byte)wert;
        }

        private static readonly uint[] CrcTabelle = BaueCrcTabelle();

        private static uint[] BaueCrcTabelle()
        {
            uint[] tabelle = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                tabelle[n] = c;
            }
            return tabelle;
        }

        private static uint Crc32(byte[] daten, uint crc)
        {
            foreach (byte b in daten)
            {
                crc = CrcTabelle[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc;
        }
        #endregion
    }
}
