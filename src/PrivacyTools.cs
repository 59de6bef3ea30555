/*
 * Overwrites data on disk before removing it. ShredFile writes over one file in place, in two
 * passes through OverwriteStream, and then deletes the file. WipeFreeSpace fills a drive's free
 * space with a temporary file and then deletes that file, returning how many bytes it wrote.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace ShieldPilot
{
    internal static class PrivacyTools
    {
        /// <summary>
        /// Returns false for a missing file or on any exception, so a locked file looks the same to
        /// the caller as a missing one. The original length is captured first, so both passes cover
        /// exactly the old size.
        /// </summary>
        public static bool ShredFile(string path)
        {
            try
            {
                FileInfo info = new FileInfo(path);
                if (!info.Exists)
                {
                    return false;
                }

                // Attributes are reset before opening because a read-only file would refuse both
                // the overwrite and the deletion.
                info.Attributes = FileAttributes.Normal;
                long length = info.Length;
                byte[] buffer = new byte[81920];

                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                using (FileStream stream = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.None))
                {
                    // The first pass writes random bytes, and Flush(true) pushes them to the disk
                    // before the stream is rewound. The second pass then writes zeros over the
                    // same range.
                    OverwriteStream(stream, length, buffer, rng, true);
                    stream.Flush(true);
                    stream.Position = 0;
                    OverwriteStream(stream, length, buffer, rng, false);
                    stream.Flush(true);
                }

                File.Delete(path);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only the root of the given path is used, so any path on the drive selects that drive.
        /// </summary>
        public static long WipeFreeSpace(string driveRoot)
        {
            string root = Path.GetPathRoot(driveRoot);
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root))
            {
                throw new InvalidOperationException("Invalid drive selected.");
            }

            string tempFile = Path.Combine(root, "shieldpilot_free_space_wipe.tmp");
            byte[] buffer = new byte[1024 * 1024];
            long written = 0;

            try
            {
                using (FileStream stream = new FileStream(tempFile, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    while (true)
                    {
                        DriveInfo drive = new DriveInfo(root);
                        // Free space is read again before every 1 MB write, and filling stops at
                        // 250 MB so the drive is not filled completely. The buffer is never filled
                        // with data, so the file holds only zero bytes.
                        if (drive.AvailableFreeSpace <= 250L * 1024 * 1024)
                        {
                            break;
                        }
                        stream.Write(buffer, 0, buffer.Length);
                        written += buffer.Length;
                    }
                    stream.Flush(true);
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                // The temporary file is removed even after a failure, so the space it took is
                // given back.
                try
                {
                    if (File.Exists(tempFile))
                    {
                        File.Delete(tempFile);
                    }
                }
                catch
                {
                }
            }

            return written;
        }

        /// <summary>
        /// Writes length bytes in buffer-sized pieces. For example, length 200,000 with the
        /// 81,920-byte buffer writes 81,920, 81,920 and then 36,160 bytes. The whole buffer is
        /// refilled each time, but only count bytes are written.
        /// </summary>
        private static void OverwriteStream(FileStream stream, long length, byte[] buffer, RandomNumberGenerator rng, bool random)
        {
            long remaining = length;
            while (remaining > 0)
            {
                int count = (int)Math.Min(buffer.Length, remaining);
                if (random)
                {
                    rng.GetBytes(buffer);
                }
                else
                {
                    Array.Clear(buffer, 0, buffer.Length);
                }

                stream.Write(buffer, 0, count);
                remaining -= count;
            }
        }
    }
}
