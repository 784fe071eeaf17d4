using System.IO;
using System.IO.Compression;
using System.Xml.Linq;

namespace Office_Tools_Database_Backup
{
    /// <summary>
    /// Helpers shared by the backup service.
    /// </summary>
    public static class GlobalFunctions
    {
        #region Settings
        /// <summary>
        /// Loads the settings file and returns its root element. A missing or unreadable file throws.
        /// </summary>
        /// <param name="path"></param>
        /// <returns></returns>
        public static XElement LoadSettings(string path)
        {
            return XElement.Load(path);
        }
        #endregion

        #region Compression
        /// <summary>
        /// Compresses the file into a zip beside it (X.bak -> X.bak.zip) holding the file as its
        /// one entry, then deletes the uncompressed file.
        /// </summary>
        /// <param name="file"></param>
        public static void CompressFile(FileInfo file)
        {
            using (FileStream zipStream = new FileStream(file.FullName + ".zip", FileMode.Create))
            using (ZipArchive archive = new ZipArchive(zipStream, ZipArchiveMode.Create))
            using (Stream entryStream = archive.CreateEntry(file.Name).Open())
            using (FileStream source = file.OpenRead())
            {
                source.CopyTo(entryStream);
            }
            file.Delete();
        }
        #endregion
    }
}
