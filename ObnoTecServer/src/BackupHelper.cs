namespace ObnoTec
{
    using System;
    using System.IO;
    using System.IO.Compression;

    /// <summary>
    /// Backs the data folder up to a zip file and restores it from one.
    /// </summary>
    public static class BackupHelper
    {
        public static String CreateFileName()
        {
            return "Backup-" + DateTime.Now.ToString("yyyy-MM-dd-HHmm") + ".zip";
        }

        public static void Backup(String zipPath, String dataPath)
        {
            File.Delete(zipPath);
            ZipFile.CreateFromDirectory(dataPath, zipPath);
        }

        public static void Restore(String zipPath, String dataPath)
        {
            ZipFile.ExtractToDirectory(zipPath, dataPath, true);
        }
    }
}
