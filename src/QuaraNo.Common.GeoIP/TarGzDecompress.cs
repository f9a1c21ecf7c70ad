/*
 * Streams a gzip-compressed tar archive and copies the first non-directory entry whose file name
 * matches into a new temporary file.
 */
#nullable enable

using ICSharpCode.SharpZipLib.GZip;
using ICSharpCode.SharpZipLib.Tar;
using System;
using System.IO;
using System.Text;

namespace QuaraNo.Common.GeoIP;

public class TarGzDecompress
{
    public FileInfo? ExtractFileFromTar(FileInfo tarFile, string matchFilename)
    {
        using Stream streamToUnTar = File.OpenRead(tarFile.FullName);
        using Stream streamToGunTar = new GZipInputStream(streamToUnTar);
        using var tarArchive = new TarInputStream(streamToGunTar, Encoding.Default);
        TarEntry entry;
        while ((entry = tarArchive.GetNextEntry()) != null)
        {
            if (!entry.IsDirectory)
            {
                // Normalising separators lets GetFileName drop any folder prefix, so an entry such
                // as "SomeFolder/GeoLite2-City.mmdb" matches "geolite2-city.mmdb".
                string filePath = entry.Name.Replace('/', Path.DirectorySeparatorChar);
                if (String.Equals(Path.GetFileName(filePath), matchFilename, StringComparison.OrdinalIgnoreCase))
                {

                    var extractFile = new FileInfo(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
                    using (var outputFile = new FileStream(extractFile.FullName, FileMode.Create))
                    {
                        tarArchive.CopyEntryContents(outputFile);
                    }
                    // Stamps the entry time as UTC. The Refresh call lets the returned FileInfo
                    // report the new length, which callers check.
                    var date = DateTime.SpecifyKind(entry.ModTime, DateTimeKind.Utc);
                    File.SetLastWriteTime(extractFile.FullName, date);
                    extractFile.Refresh();
                    return extractFile;
                }
            }
        }
        // Reached only when no entry matches. The temporary file is otherwise left for the caller
        // to move.
        return null;
    }
}
