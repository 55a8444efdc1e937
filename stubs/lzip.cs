// Stand-in for the lzip zip plugin, which is not on this machine: the calls that the editor
// makes, handed on to System.IO.Compression. Level 0 stores; the arguments that the callers
// leave null are not used.
using System.IO;
using System.IO.Compression;

#pragma warning disable CS8981 // the plugin's own class name, as its callers write it

public static class lzip
{
    // zips the folder's files and, when includeSubfolders, its subfolders, with entry names relative to sourceDir
    public static int compressDir(string sourceDir, int level, string zipArchive, bool includeSubfolders, int[] progress, bool unused)
    {
        using (ZipArchive zip = ZipFile.Open(zipArchive, ZipArchiveMode.Create))
        {
            SearchOption depth = includeSubfolders ? SearchOption.AllDirectories : SearchOption.TopDirectoryOnly;
            foreach (string file in Directory.GetFiles(sourceDir, "*", depth))
            {
                zip.CreateEntryFromFile(file, Path.GetRelativePath(sourceDir, file).Replace('\\', '/'), Level(level));
            }
        }
        return 1;
    }

    public static int decompress_File(string zipArchive, string targetDir, int[] progress, byte[] buffer, int[] fileProgress, string password)
    {
        ZipFile.ExtractToDirectory(zipArchive, targetDir, true);
        return 1;
    }

    // puts one file into a new archive, or adds it to the existing one when append is true
    public static int compress_File(int level, string zipArchive, string inFilePath, bool append, string entryName, string comment, string password, bool unused)
    {
        if (!append)
        {
            File.Delete(zipArchive);
        }
        using (ZipArchive zip = ZipFile.Open(zipArchive, ZipArchiveMode.Update))
        {
            zip.CreateEntryFromFile(inFilePath, string.IsNullOrEmpty(entryName) ? Path.GetFileName(inFilePath) : entryName, Level(level));
        }
        return 1;
    }

    private static CompressionLevel Level(int level)
    {
        return level == 0 ? CompressionLevel.NoCompression : CompressionLevel.Optimal;
    }
}
