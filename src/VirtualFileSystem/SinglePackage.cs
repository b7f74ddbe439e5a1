/*
 * Packs a whole file as a 16-byte header followed by zlib-compressed data, and unpacks it again.
 * Encrypt writes three fixed 32-bit values and the input length, then deflates the input. Decrypt
 * skips those 16 bytes and inflates the rest, without reading the stored length. Both return null
 * instead of throwing when anything fails, and ReadFile and WriteFile apply them to whole files on
 * disk.
 */
using System;
using System.IO;
using zlib;

namespace Ixsarix.Pegasus.IO.VirtualFileSystem
{
    public class SinglePackage : ISinglePackage
    {
        public byte[] Decrypt(byte[] data)
        {
            using (var fileStream = new MemoryStream())
            {
                // A ZOutputStream made without a level inflates what is written to it and collects
                // the result in fileStream.
                using (var z = new ZOutputStream(fileStream))
                {
                    using (var input = new MemoryStream(data))
                    {
                        try
                        {
                            ExtractStream(input, z);
                            return fileStream.ToArray();
                        }
                        catch
                        {
                            return null;
                        }
                    }
                }
            }
        }

        public byte[] Encrypt(byte[] data)
        {
            using (var input = new MemoryStream(data))
            {
                using (var output = new MemoryStream())
                {
                    try
                    {
                        InfuseStream(input, output);
                        return output.ToArray();
                    }
                    catch
                    {
                        return null;
                    }
                }
            }
        }

        private static void InfuseStream(Stream input, Stream output)
        {
            // The length is the uncompressed byte count, so a 100-byte input stores 100 in the
            // last four header bytes.
            var magic = (int)input.Length;


            var m = 0x883DF70A;
            var m1 = 0x93847584;
            var m2 = 0xABFDEFBD;

            var m_ = BitConverter.GetBytes(magic);

            var m2_ = BitConverter.GetBytes(m);
            var m3_ = BitConverter.GetBytes(m1);
            var m4_ = BitConverter.GetBytes(m2);

            // The fixed values go first and the length fourth, making up the 16 bytes that
            // ExtractStream skips.
            output.Write(m2_, 0, m2_.Length);
            output.Write(m3_, 0, m3_.Length);
            output.Write(m4_, 0, m4_.Length);
            output.Write(m_, 0, m_.Length);

            var z = new ZOutputStream(output, zlibConst.Z_DEFAULT_COMPRESSION);
            var data = new byte[input.Length];
            input.Read(data, 0, data.Length);
            z.Write(data, 0, data.Length);
            z.finish();
        }

        private static void ExtractStream(Stream input, Stream output)
        {
            var contents = new byte[input.Length];
            // An input shorter than 16 bytes makes this length negative and throws, so Decrypt
            // returns null.
            var buffer = new byte[contents.Length - 16];

            input.Read(contents, 0, contents.Length);

            Array.Copy(contents, 16, buffer, 0, buffer.Length);

            output.Write(buffer, 0, buffer.Length);
        }

        public byte[] ReadFile(string fileName)
        {
            using (var stream = new FileStream(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                var buffer = new byte[stream.Length];
                stream.Read(buffer, 0, buffer.Length);
                return Decrypt(buffer);
            }
        }

        public void WriteFile(string fileName, byte[] data)
        {
            var encryptedData = Encrypt(data);
            File.WriteAllBytes(fileName, encryptedData);
        }
    }
}
