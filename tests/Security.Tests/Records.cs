/*
 * Builds the inputs the tests feed the library: minutiae, views and whole ANSI or ISO minutiae
 * records with the fixed header values that FmdTests.AssertRead checks. It also builds binary PGM
 * images, and reads and writes big-endian fields. It sets and unsets variables in the native
 * process environment, which is how tests hand over a finger image or a trace path.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using DPUruNet;

[assembly: CollectionBehavior(DisableTestParallelization = true)] // one stand-in driver, one environment

namespace Security.Tests
{
    /// <summary>
    /// Builds the records and images that the tests feed the library.
    /// </summary>
    internal static class Records
    {
        /// <summary>
        /// The two equipment values share one two-byte header field: 0x80 &lt;&lt; 8 | 0x123 =
        /// 0x8123.
        /// </summary>
        internal const int EquipmentId = 0x123, EquipmentComp = 0x80, Width = 320, Height = 360;

        /// <summary>A minutia: type, x, y, angle, quality.</summary>
        internal static byte[] Minutia(int type, int x, int y, int angle, int quality) =>
            [(byte)(type << 6 | x >> 8), (byte)x, (byte)(y >> 8), (byte)y, (byte)angle, (byte)quality];

        internal static byte[] View(int finger, int viewNumber, int quality, byte[][] minutiae, byte[] extended)
        {
            // Byte casts keep only the low 8 bits, so a view number must stay below 16 to fit the
            // high nibble, and there can be at most 255 minutiae.
            var view = new List<byte> { (byte)finger, (byte)(viewNumber << 4), (byte)quality, (byte)minutiae.Length };
            foreach (byte[] minutia in minutiae) view.AddRange(minutia);
            Put(view, extended.Length, 2);
            view.AddRange(extended);
            return view.ToArray();
        }

        /// <summary>An ANSI 378 or ISO 19794-2 record of the views (ANSI with the CBEFF id given).</summary>
        internal static byte[] Fmd(Constants.Formats.Fmd format, int cbeff, params byte[][] views)
        {
            // ANSI header: 8 identifier, 2 length, 4 CBEFF id, 2 equipment, 2 width, 2 height, two
            // more 2-byte fields, and 2 count bytes, making 26. ISO has a 4-byte length and no
            // CBEFF id, making 24.
            int length = (format == Constants.Formats.Fmd.ANSI ? 26 : 24);
            foreach (byte[] view in views) length += view.Length;
            bool longAnsi = format == Constants.Formats.Fmd.ANSI && length > 0xFFFF;
            var record = new List<byte>("FMR\0 20\0"u8.ToArray());
            // Long ANSI records put 0 in the two-byte length and the length in four more bytes,
            // which it must count too. For FmdTests' long record that is 80065 + 4 = 80069.
            if (format == Constants.Formats.Fmd.ISO) Put(record, length, 4);
            else if (longAnsi) { Put(record, 0, 2); Put(record, length + 4, 4); }
            else Put(record, length, 2);
            if (format == Constants.Formats.Fmd.ANSI) Put(record, cbeff, 4);
            Put(record, EquipmentComp << 8 | EquipmentId, 2);
            Put(record, Width, 2);
            Put(record, Height, 2);
            Put(record, 197, 2);
            Put(record, 197, 2);
            record.Add((byte)views.Length);
            record.Add(0);
            foreach (byte[] view in views) record.AddRange(view);
            return record.ToArray();
        }

        /// <summary>A binary PGM of the pixels that pixel(x, y) gives.</summary>
        internal static byte[] Pgm(int width, int height, System.Func<int, int, byte> pixel)
        {
            // A P5 header with width, height and maximum 255, then one byte per pixel, row by row.
            // Tests that need raw pixels take the last width × height bytes.
            var image = new List<byte>(System.Text.Encoding.ASCII.GetBytes($"P5\n{width} {height}\n255\n"));
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    image.Add(pixel(x, y));
            return image.ToArray();
        }

        /// <summary>Vertical stripes 4 pixels wide: a ridge-like image.</summary>
        internal static byte Ridges(int x, int y) => (byte)(x / 4 % 2 == 0 ? 30 : 220);

        internal static int Read(byte[] bytes, int offset, int length)
        {
            int value = 0;
            for (int i = 0; i < length; i++) value = value << 8 | bytes[offset + i];
            return value;
        }

        private static void Put(List<byte> bytes, long value, int length)
        {
            // Writes the low length bytes of value, most significant first; any higher bytes are
            // dropped.
            for (int i = length - 1; i >= 0; i--) bytes.Add((byte)(value >> (8 * i)));
        }

        /// <summary>Sets a variable in the native environment, where the stand-ins read it.</summary>
        [DllImport("libc.so.6", EntryPoint = "setenv")]
        internal static extern int SetNativeEnvironment(string name, string value, int overwrite);

        /// <summary>
        /// Removes the variable so that later tests run without it.
        /// </summary>
        [DllImport("libc.so.6", EntryPoint = "unsetenv")]
        internal static extern int UnsetNativeEnvironment(string name);
    }
}
