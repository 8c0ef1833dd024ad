// Stand-in for the BsDiff package, which no registry here serves: a bspatch of the BSDIFF40 format
// that Debian's bsdiff writes, with only the member that Updater calls.
using System;
using System.IO;
using ICSharpCode.SharpZipLib.BZip2;

namespace BsDiff
{
    public static class BinaryPatch
    {
        private const int HEADER_SIZE = 32;
        private const string MAGIC = "BSDIFF40";

        /// <summary>
        /// Writes to output the file that the patch makes from input. The patch is opened once for
        /// the header and once for each of its three bzip2 blocks: control, diff and extra.
        /// </summary>
        public static void Apply(Stream input, Func<Stream> openPatchStream, Stream output)
        {
            var header = new byte[HEADER_SIZE];
            using (var patch = openPatchStream())
            {
                ReadExactly(patch, header, 0, HEADER_SIZE);
            }
            if (MAGIC != System.Text.Encoding.ASCII.GetString(header, 0, MAGIC.Length))
            {
                throw new InvalidDataException("Not a BSDIFF40 patch");
            }
            long controlLength = ReadOffset(header, 8);
            long diffLength = ReadOffset(header, 16);
            long newSize = ReadOffset(header, 24);

            var oldData = new byte[input.Length - input.Position];
            ReadExactly(input, oldData, 0, oldData.Length);
            var newData = new byte[newSize];

            using (var control = OpenBlock(openPatchStream, HEADER_SIZE))
            using (var diff = OpenBlock(openPatchStream, HEADER_SIZE + controlLength))
            using (var extra = OpenBlock(openPatchStream, HEADER_SIZE + controlLength + diffLength))
            {
                var triple = new byte[24];
                long oldPosition = 0;
                long newPosition = 0;
                while (newPosition < newSize)
                {
                    ReadExactly(control, triple, 0, triple.Length);
                    long addLength = ReadOffset(triple, 0);
                    long copyLength = ReadOffset(triple, 8);
                    long seek = ReadOffset(triple, 16);

                    ReadExactly(diff, newData, newPosition, addLength);
                    for (long index = 0; index < addLength; ++index)
                    {
                        long oldIndex = oldPosition + index;
                        if (0 <= oldIndex && oldIndex < oldData.Length)
                        {
                            newData[newPosition + index] += oldData[oldIndex];
                        }
                    }
                    newPosition += addLength;
                    oldPosition += addLength;

                    ReadExactly(extra, newData, newPosition, copyLength);
                    newPosition += copyLength;
                    oldPosition += seek;
                }
            }
            output.Write(newData, 0, newData.Length);
        }

        private static Stream OpenBlock(Func<Stream> openPatchStream, long offset)
        {
            var patch = openPatchStream();
            patch.Seek(offset, SeekOrigin.Begin);
            return new BZip2InputStream(patch);
        }

        /// <summary>
        /// An 8-byte number: little-endian magnitude in the low 63 bits, the sign in the top bit.
        /// </summary>
        private static long ReadOffset(byte[] buffer, int offset)
        {
            long value = buffer[offset + 7] & 0x7F;
            for (int index = 6; 0 <= index; --index)
            {
                value = (value << 8) | buffer[offset + index];
            }
            return 0 != (buffer[offset + 7] & 0x80) ? -value : value;
        }

        private static void ReadExactly(Stream stream, byte[] buffer, long offset, long count)
        {
            while (0 < count)
            {
                int read = stream.Read(buffer, (int)offset, (int)Math.Min(count, int.MaxValue));
                if (0 >= read)
                {
                    throw new EndOfStreamException("The patch ends early");
                }
                offset += read;
                count -= read;
            }
        }
    }
}
