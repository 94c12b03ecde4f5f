/*
 * Reads and writes a firmware container made of one ASCII header line and the raw image after it.
 * The header has six space-separated fields: magic, product, version, image size, the image's
 * SHA-256 in hex and a 64-byte signature in hex. Parse checks the container's shape, size and hash
 * without touching a device, and Build writes the same layout. SignedText joins product, version,
 * size and hash with pipes. FirmwareUpdater.Upload then drives one install: FW BEGIN, both
 * signature halves, acknowledged data chunks, and FW END.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace LanviLia.Core
{
    /// <summary>
    /// The firmware image as it is moved around: a header line followed by
    /// the image itself.
    /// </summary>
    public sealed class FirmwarePackage
    {
        public const string Magic = "FIDRAFW1";

        public string Product;
        public string Version;
        public byte[] Sha256;
        public byte[] Signature;
        public byte[] Image;

        /// <summary>
        /// Example result: "MIDALIN-FW-1|P|1.2|1000|" followed by the 64 lowercase hex digits of
        /// the hash.
        /// </summary>
        public static string SignedText(string product, string version, int size, byte[] sha256)
        {
            return "MIDALIN-FW-1|" + product + "|" + version + "|"
                 + size.ToString(CultureInfo.InvariantCulture) + "|" + Hex(sha256);
        }

        /// <summary>
        /// Two lowercase digits per byte, so a 32-byte hash becomes 64 characters and a 64-byte
        /// signature becomes 128.
        /// </summary>
        public static string Hex(byte[] data)
        {
            var sb = new StringBuilder(data.Length * 2);
            foreach (var b in data) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }

        /// <summary>
        /// The text must be exactly 2 × bytes digits long. HexNumber accepts either case, so
        /// upper-case hex written by another tool still parses.
        /// </summary>
        private static byte[] Unhex(string hex, int bytes)
        {
            if (hex.Length != bytes * 2) throw new System.IO.InvalidDataException("the file's first line is damaged");
            var result = new byte[bytes];
            for (var i = 0; i < bytes; i++)
            {
                if (!byte.TryParse(hex.Substring(i * 2, 2), NumberStyles.HexNumber,
                    CultureInfo.InvariantCulture, out result[i]))
                    throw new System.IO.InvalidDataException("the file's first line is damaged");
            }
            return result;
        }

        /// <summary>Split a firmware file into its signed contents. Anything wrong with
        /// the container itself is reported here, before a channel is touched.</summary>
        public static FirmwarePackage Parse(byte[] file)
        {
            // The newline is searched for only in the first 400 bytes, so a header longer than
            // that is rejected as not a firmware file.
            var nl = Array.IndexOf(file, (byte)'\n', 0, Math.Min(file.Length, 400));
            if (nl < 0) throw new System.IO.InvalidDataException("not a Midalin firmware file");
            // TrimEnd accepts a CRLF ending. Splitting on single spaces means a doubled space adds
            // an empty field, and the count then fails the six-field check.
            var head = Encoding.ASCII.GetString(file, 0, nl).TrimEnd('\r').Split(' ');
            if (head.Length != 6 || head[0] != Magic)
                throw new System.IO.InvalidDataException("not a Midalin firmware file");
            int size;
            // NumberStyles.None allows digits only. The size must match the bytes after the
            // newline exactly: with the newline at index 299 and a 1300-byte file, 1300 - 299 - 1
            // = 1000.
            if (!int.TryParse(head[3], NumberStyles.None, CultureInfo.InvariantCulture, out size)
                || size <= 0 || size != file.Length - nl - 1)
                throw new System.IO.InvalidDataException("the file is incomplete");

            var p = new FirmwarePackage
            {
                Product = head[1], Version = head[2],
                Sha256 = Unhex(head[4], 32), Signature = Unhex(head[5], 64),
                Image = new byte[size]
            };
            Array.Copy(file, nl + 1, p.Image, 0, size);
            using (var sha = SHA256.Create())
            {
                if (!sha.ComputeHash(p.Image).SequenceEqual(p.Sha256))
                    throw new System.IO.InvalidDataException("the file is damaged (checksum)");
            }
            return p;
        }

        /// <summary>
        /// The product and version must not contain spaces, and the signature should be 64 bytes,
        /// or Parse will reject the result.
        /// </summary>
        public static byte[] Build(string product, string version, byte[] image, byte[] signature)
        {
            byte[] hash;
            using (var sha = SHA256.Create()) hash = sha.ComputeHash(image);
            var line = Encoding.ASCII.GetBytes(Magic + " " + product + " " + version + " "
                + image.Length.ToString(CultureInfo.InvariantCulture) + " " + Hex(hash) + " "
                + Hex(signature) + "\n");
            return line.Concat(image).ToArray();
        }
    }

    /// <summary>
    /// The chunked install over a configuration channel.
    /// </summary>
    public static class FirmwareUpdater
    {
        public static void Upload(HidConfigClient client, FirmwarePackage package,
            Action<int, int> progress = null)
        {
            client.Command("FW BEGIN " + package.Image.Length.ToString(CultureInfo.InvariantCulture)
                + " " + package.Version, 15_000);
            try
            {
                // Each half carries 32 bytes, so Signature must hold 64.
                client.SendSignatureHalf(0, package.Signature);
                client.SendSignatureHalf(1, package.Signature);
                var total = package.Image.Length;
                for (var offset = 0; offset < total;)
                {
                    // Chunks are at most DataMax (56) bytes. For a 120-byte image, chunks of 56,
                    // 56 and 8 expect acknowledgements 56, 112 and 120.
                    var count = Math.Min(HidConfigClient.DataMax, total - offset);
                    var ack = client.SendData((uint)offset, package.Image, offset, count);
                    // The device says how far it got. Anything else means it
                    // lost count, and carrying on would write garbage in
                    // silence.
                    if (ack != (uint)(offset + count))
                        throw new HidCommandException("offset", "the device lost count of the data");
                    offset += count;
                    if (progress != null) progress(offset, total);
                }
                client.Command("FW END", 30_000);
            }
            catch (HidCommandException e) when (e.Code != "sig" && e.Code != "size"
                && e.Code != "nosig" && e.Code != "write" && e.Code != "timeout")
            {
                // Only refusals whose code is outside sig, size, nosig, write and timeout reach
                // this point, the loop's own "offset" among them. The abort is best effort: any
                // IOException it throws is dropped, so the original exception is the one rethrown.
                try { client.Command("FW ABORT", 3_000); } catch (System.IO.IOException) { }
                throw;
            }
        }
    }
}
