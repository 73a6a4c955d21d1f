using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace LibRebirth
{
    /// <summary>
    /// Polled after each extracted entry. Returning true stops the extraction before the next entry
    /// is written.
    /// </summary>
    public delegate bool ShouldCancelOp();

    /// <summary>
    /// Assistant class for the management of various file operations for Rebirth.
    /// </summary>
    public class RebirthFileUtil
    {
        private bool _RootIsValid = false;
        private string _RootDir = "";

        private void CheckRootDir()
        {
            if (!_RootIsValid)
            {
                throw new Exception("Set the root directory first.");
            }
        }

        public RebirthFileUtil() { }

        private static bool IsInsideDirectory(string baseDir, string path)
        {
            // The root gets a trailing separator so that a sibling folder that shares a prefix,
            // such as "Out2" next to "Out", does not count as inside.
            string root = Path.GetFullPath(baseDir).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // Both paths go through GetFullPath first, so ".." segments in an asset path are
            // resolved before the prefix compare.
            return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Get all cat files in the Rebirth root directory.
        /// </summary>
        public List<String> GetCatFiles()
        {
            // Throws unless SetRootDir has succeeded.
            CheckRootDir();

            return new List<string>(Directory.GetFiles(_RootDir, "*.cat"));
        }

        /// <summary>
        /// Reads the contents of a .cat file line by line.
        /// </summary>
        /// <remarks>
        /// Calculates physical byte offset based on file size.
        /// The offset can then be used to seek the corresponding .dat file.
        /// </remarks>
        public List<CatEntry> GetFilesInCat(string path)
        {
            if (!File.Exists(path))
            {
                throw new Exception("No such cat file: " + path);
            }
            if (Path.GetExtension(path) != ".cat")
            {
                throw new Exception("Invalid cat file extension. Should be .cat");
            }

            List<CatEntry> entries = new List<CatEntry>();

            string[] fileLines = File.ReadAllLines(path);
            // Entries are stored back to back in the .dat in cat order. Each offset is the sum of
            // all earlier sizes, so sizes 10, 20, 5 give offsets 0, 10, 30.
            long FileOffset = 0;
            foreach (string item in fileLines)
            {
                // Splitting on single spaces means a path containing spaces spans several
                // components.
                string[] components = item.Split(' ');
                CatEntry entry = new CatEntry();
                entry.OwningCat = Path.GetFileNameWithoutExtension(path);
                // Number of spaces inside file paths can vary, so the last three components
                // are always taken as size, timestamp and hash.
                if (components.Length == 4) // File name without spaces
                {
                    entry.AssetPath = components[0];
                    // A size that fails to parse is left at 0. That entry then adds nothing to the
                    // running offset.
                    Int32.TryParse(components[1], out entry.Size);
                    Int32.TryParse(components[2], out entry.Timestamp);
                    entry.MD5Hash = components[3];
                }
                else if (components.Length > 4) // File name with spaces
                {
                    // Everything before the last three components is rejoined with single spaces
                    // to rebuild the path.
                    entry.AssetPath = String.Join(" ", components.Take(components.Length - 3));
                    Int32.TryParse(components[components.Length - 3], out entry.Size);
                    Int32.TryParse(components[components.Length - 2], out entry.Timestamp);
                    entry.MD5Hash = components[components.Length - 1];
                }
                else
                {
                    // Fewer than four components, including an empty line, rejects the whole file
                    // and returns no entries.
                    throw new Exception("File " + path + " has invalid format");
                }
                
                entry.ByteOffset = FileOffset;
                FileOffset += entry.Size;
                entries.Add(entry);
            }
            return entries;
        }

        /// <summary>
        /// Sets the X Rebirth root folder.
        /// </summary>
        /// <remarks>
        /// Checks if selected folder is correct by checking for existence of XRebirth.exe.
        /// </remarks>
        public void SetRootDir(string path)
        {
            // Cleared first so a failed call leaves the helper unusable rather than keeping an
            // older root.
            _RootIsValid = false;
            
            // Check if path even exists.
            if (!System.IO.Directory.Exists(path))
            {
                throw new Exception("Invalid path");
            }

            if (!System.IO.File.Exists(Path.Combine(path, "XRebirth.exe"))) 
            {
                throw new Exception("The selected path is not a valid path of X Rebirth");
            }

            _RootDir = path;
            _RootIsValid = true;
        }

        /// <summary>
        /// Read and export a file from a .dat file as identified by the catEntry.
        /// </summary>
        public void ExportAsset(CatEntry item, string destFilename)
        {
            // There is no CheckRootDir here. With no root set, the path is resolved relative to
            // the working directory.
            string datFile = Path.Combine(_RootDir, item.OwningCat + ".dat");
            if (!File.Exists(datFile))
            {
                throw new Exception("Dat file " + datFile + " does not exist");
            }
            FileStream fs = File.OpenRead(datFile);

            fs.Seek(item.ByteOffset, SeekOrigin.Begin);
            byte[] buffer = new byte[item.Size];
            fs.Read(buffer, 0, item.Size);
            fs.Close();

            // An existing destination file is never overwritten. The call then quietly does
            // nothing.
            if (!File.Exists(destFilename))
            {
                using FileStream nFs = File.Open(destFilename, FileMode.Create);
                nFs.Write(buffer, 0, item.Size);
                nFs.Close();
            }
        }

        /// <summary>
        /// Extracts the entire asset bundle from .cat/.dat to the provided directory.
        /// </summary>
        /// 
        /// <param name="destDirectory">
        /// Existing or non-existing directory.
        /// </param>
        /// 
        /// <param name="cancelCheckFunc">
        /// A function to check whether or not the current extraction operation needs to be aborted.
        /// </param>
        public void ExtractAll(string destDirectory, ShouldCancelOp cancelCheckFunc)
        {
            List<string> catFiles = GetCatFiles();
            // CreateDirectory also creates any missing parent folders.
            if (!Directory.Exists(destDirectory))
            {
                 Directory.CreateDirectory(destDirectory);
            }
           
            foreach (string catFile in catFiles)
            {
                
                List<CatEntry> catEntries = GetFilesInCat(catFile);
                
                // The .dat is opened once per cat file and read by seeking to each entry's offset.
                using FileStream datStream = File.OpenRead(Path.ChangeExtension(catFile, ".dat"));

                foreach (CatEntry entry in catEntries)
                {
                    string fullPath = Path.Combine(destDirectory, entry.AssetPath);
                    // An asset path that would resolve outside the target folder aborts the
                    // extraction. Files already written stay on disk.
                    if (!IsInsideDirectory(destDirectory, fullPath))
                    {
                        datStream.Close();
                        throw new Exception("File " + catFile + " has invalid asset path: " + entry.AssetPath);
                    }
                    string dir = Path.GetDirectoryName(fullPath);
                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                    }
                    byte[] resource = new byte[entry.Size];
                    datStream.Seek(entry.ByteOffset, SeekOrigin.Begin);
                    datStream.Read(resource, 0, entry.Size);
                    // FileMode.Create overwrites existing files, unlike ExportAsset.
                    using FileStream fWrite = File.Open(fullPath, FileMode.Create);
                    fWrite.Write(resource, 0, entry.Size);
                    fWrite.Close();

                    // The check runs after the write, so at least one entry is written per cat
                    // before a cancel takes effect.
                    if (cancelCheckFunc())
                    {
                        datStream.Close();
                        return;

                    }
                }

                datStream.Close();
            }
        }

        /// <summary>
        /// Same as ExtractAll(string destDirectory, ShouldCancelOp cancelCheckFunc) except no directory shall be provided.
        /// </summary>
        /// <remarks>
        /// In Rebirth root a subdirectory /Extracted will be created for content.
        /// </remarks>
        public void ExtractAll(ShouldCancelOp cancelCheckFunc)
        {
            // The default target is an "Extracted" folder inside the game root.
            ExtractAll(Path.Combine(_RootDir, "Extracted"), cancelCheckFunc);
        }
    }
}
