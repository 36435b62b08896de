/*
 * Packs a folder tree into one SharpZipLib archive at maximum compression with an optional
 * password, and extracts such an archive into a folder. ZipFiles gets its paths from the recursive
 * GenerateFileList and names each entry relative to the folder's parent, so the folder's own name
 * becomes the top level of the archive. UnZipFiles writes each file entry under the output folder,
 * skipping names that contain ".ini" or that resolve outside that folder, and can delete the
 * archive afterwards.
 */
using System;
using System.Collections;
using System.IO;

namespace WELLEVIK
{

    public static class ZipUtil
    {
        /// <summary>
        /// ZippedFile.zip
        /// </summary>
        /// <param name="inputFolderPath">Folder to be zipped</param>
        /// <param name="outputPathAndFile">is the zipped file name</param>
        /// <param name="password">must be null or "" if not used</param>
        public static void ZipFiles(string inputFolderPath, string outputPathAndFile, string password)
        {
            // Files of each folder come first, then its subfolders depth first; an empty leaf
            // folder appears as its path plus "/".
            ArrayList ar = GenerateFileList(inputFolderPath);
            // Length of the parent path plus one for the separator; for example, C:\data\photos
            // gives 7 + 1 = 8, so C:\data\photos\a.jpg becomes the entry photos\a.jpg.
            int TrimLength = (Directory.GetParent(inputFolderPath)).ToString().Length;
            TrimLength += 1; //remove '\'
            string outPath = outputPathAndFile;
            // Both streams are closed by the using blocks even if a file read fails partway.
            using (FileStream fsOut = File.Create(outPath))
            using (ICSharpCode.SharpZipLib.Zip.ZipOutputStream zipStream = new ICSharpCode.SharpZipLib.Zip.ZipOutputStream(fsOut))
            {
                // A password is set only when it is non-null and non-empty.
                if (password != null && password != String.Empty)
                    zipStream.Password = password;
                zipStream.SetLevel(9); //0-9, 9 being the highest level of compression
                foreach (string filePath in ar)
                {
                    // Each path gets an entry, but only files get data; folder markers ending in
                    // "/" stay empty entries.
                    ICSharpCode.SharpZipLib.Zip.ZipEntry ent = new ICSharpCode.SharpZipLib.Zip.ZipEntry(filePath.Remove(0, TrimLength));
                    zipStream.PutNextEntry(ent);
                    if (!filePath.EndsWith("/"))
                    {
                        using (FileStream fs = File.OpenRead(filePath))
                        {
                            // Each file is read into one buffer the size of the file and written
                            // to the entry in a single call.
                            byte[] buffer = new byte[fs.Length];
                            fs.Read(buffer, 0, buffer.Length);
                            fs.Close();
                            zipStream.Write(buffer, 0, buffer.Length);
                        }
                    }
                }
                zipStream.Finish();
                zipStream.Close();
            }
        }

        /// <summary>
        /// Returns full file paths for Dir and all its subfolders, and adds a "Dir/" marker only
        /// for a folder that has neither files nor subfolders.
        /// </summary>
        private static ArrayList GenerateFileList(string Dir)
        {
            ArrayList fils = new ArrayList();
            bool Empty = true;
            foreach (string file in Directory.GetFiles(Dir))
            {
                fils.Add(file);
                Empty = false;
            }
            // A folder with no files but with subfolders gets no marker, because its subfolders'
            // entries already imply it.
            if (Empty)
            {
                if (Directory.GetDirectories(Dir).Length == 0)
                {
                    fils.Add(Dir + "/");
                }
            }
            foreach (string dirs in Directory.GetDirectories(Dir))
            {
                foreach (object obj in GenerateFileList(dirs))
                {
                    fils.Add(obj);
                }
            }
            return fils; // return file list
        }

        /// <summary>
        /// ZippedFile.zip will be unzipped
        /// </summary>
        /// <param name="zipPathAndFile">Zipped file with path</param>
        /// <param name="outputFolder">output folder</param>
        /// <param name="password">must be null or "" if not used</param>
        /// <param name="deleteZipFile">if true delete zip file </param>
        public static void UnZipFiles(string zipPathAndFile, string outputFolder, string password, bool deleteZipFile)
        {
            // Entries are read one after another; each Read call returns data from the current
            // entry only.
            using (ICSharpCode.SharpZipLib.Zip.ZipInputStream s = new ICSharpCode.SharpZipLib.Zip.ZipInputStream(File.OpenRead(zipPathAndFile)))
            {
                if (password != null && password != String.Empty)
                    s.Password = password;
                ICSharpCode.SharpZipLib.Zip.ZipEntry theEntry;
                string tmpEntry = String.Empty;
                // The trailing separator keeps a sibling such as C:\outer from passing the prefix
                // test against C:\out.
                string baseFullPath = Path.GetFullPath(outputFolder + "\\");
                while ((theEntry = s.GetNextEntry()) != null)
                {
                    // Every entry goes under outputFolder; folders inside the entry name are
                    // created further down.
                    string directoryName = outputFolder;
                    // Folder entries have an empty file name and are skipped; their folders appear
                    // only when a file needs them.
                    string fileName = Path.GetFileName(theEntry.Name);
                    // create directory 
                    if (directoryName != "")
                    {
                        Directory.CreateDirectory(directoryName);
                    }

                    // Any name that contains ".ini" anywhere is skipped, not only names that end
                    // with it.
                    if (fileName != String.Empty && theEntry.Name.IndexOf(".ini") < 0)

                    {
                        string fullPath = directoryName + "\\" + theEntry.Name;
                        // Removes one space right after a backslash, so "a\ b.jpg" is written as
                        // "a\b.jpg".
                        fullPath = fullPath.Replace("\\ ", "\\");
                        fullPath = Path.GetFullPath(fullPath);
                        // Entries whose resolved path is not inside the output folder are skipped.
                        if (!fullPath.StartsWith(baseFullPath, StringComparison.OrdinalIgnoreCase))
                        {
                            continue;
                        }
                        string fullDirPath = Path.GetDirectoryName(fullPath);
                        if (!Directory.Exists(fullDirPath)) Directory.CreateDirectory(fullDirPath);
                        using (FileStream streamWriter = File.Create(fullPath))
                        {
                            // Copies in 2048-byte chunks until Read returns 0 at the end of the
                            // entry.
                            int size = 2048;
                            byte[] data = new byte[2048];
                            while (true)
                            {
                                size = s.Read(data, 0, data.Length);
                                if (size > 0)
                                {
                                    streamWriter.Write(data, 0, size);
                                }
                                else
                                {
                                    break;
                                }
                            }
                            streamWriter.Close();
                        }
                    }
                }
                s.Close();
            }
            // The archive is deleted only after the input stream has been closed.
            if (deleteZipFile)
                File.Delete(zipPathAndFile);
        }
    }
}
