using System;
using System.IO;
using System.Threading;
using ICSharpCode.SharpZipLib.Zip;
using NLog;

namespace GarvoNia.Common.Util
{
    public class BINFileReader
    {
        /// <summary>
        /// Only .bin and .zip files are checked; any other extension returns false.
        /// </summary>
        public static bool IsBINFile(string strFirmwareFile)
        {
            bool bBINFile = false;

            string strExt = Path.GetExtension(strFirmwareFile);
            if (strExt.Equals(".bin", StringComparison.InvariantCultureIgnoreCase))
            {
                // Two tries with 100 ms between them cover a file still held by another process. A
                // second IOException leaves the result false.
                for(int attempt = 0; attempt < 2; attempt++)
                {
                    try
                    {
                        // A non-IO exception here leaves the stream unclosed and propagates to the
                        // caller.
                        FileStream fs = File.Open(strFirmwareFile, FileMode.Open, FileAccess.Read);
                        bBINFile = IsBINStream(fs);
                        fs.Close();
                    }
                    catch (System.IO.IOException)
                    {
                        Thread.Sleep(100);
                        continue;
                    }
                    break;
                }
            }
            else if (strExt.Equals(".zip", StringComparison.InvariantCultureIgnoreCase))
            {
                bBINFile = IsBINZipFile(strFirmwareFile);
            }

            return bBINFile;
        }

        /// <summary>
        /// Only the first decompressible entry ending in ".bin" is checked, and the match is
        /// case-sensitive. An archive with no such entry returns false.
        /// </summary>
        public static bool IsBINZipFile(string strFirmwareFile)
        {
            bool bBIN = false;
            for (int attempt = 0; attempt < 2; attempt++)
            {
                try
                {
                    using (ICSharpCode.SharpZipLib.Zip.ZipFile zFile = new ICSharpCode.SharpZipLib.Zip.ZipFile(strFirmwareFile))
                    for (int ii = 0; ii < zFile.Count; ii++)
                    {
                        ZipEntry item = zFile[ii];
                        if (item.IsFile && item.CanDecompress && item.Name.EndsWith(".bin"))
                        {
                            // if this file is a binary file, then
                            // all we need to know is whether any of the
                            // bytes aren't ASCII, so don't read the
                            // whole thing because we don't know how big it is

                            Stream stream = zFile.GetInputStream(item);
                            bBIN = IsBINStream(stream);
                            stream.Close();
                            break;
                        }
                    }
                }
                catch (System.IO.IOException)
                {
                    Thread.Sleep(100);
                    continue;
                }
                break;
            }

            return bBIN;
        }

        /// <summary>
        /// Treats the content as binary if any of the first 256 bytes falls outside 0x20–0x7A. Tab,
        /// CR and LF also count as binary. The stream position is restored afterwards.
        /// </summary>
        private static bool IsBINStream(Stream stream)
        {
            bool bBin;
            long position = stream.Position;
            try
            {
                // Oversize or unreadable streams are logged and reported as not binary. A zip entry's
                // stream has no length (SharpZipLib throws on Length), so only seekable streams are
                // measured; the check reads 256 bytes at most either way.
                if (stream.CanSeek && stream.Length > (2 * 1024 * 1024)) // a 2MB file is the current limit on .bin files
                { throw new Exception("2MB Flash size is the current limit on .bin files"); }
                if (stream.CanSeek) { stream.Seek(0, SeekOrigin.Begin); }
                bBin = false;
                byte[] inputBuf = new byte[256];
                int len = stream.Read(inputBuf, 0, inputBuf.Length);
                for (int ii = 0; ii < len && !bBin; ii++)
                {
                    if (inputBuf[ii] < 0x20 || inputBuf[ii] > 0x7A) { bBin = true; }
                }
            }
            catch (Exception e)
            {
                bBin = false;
                LogManager.GetCurrentClassLogger().Error(e.Message, e);
            }
            finally
            {
                if (stream.CanSeek) { stream.Seek(position, SeekOrigin.Begin); }
            }
            return bBin;
        }

    }
}
