namespace CymeTec
{
    using System;
    using System.Collections.ObjectModel;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Reflection;

    /// <summary>
    /// Manages the recent files lists and serialization to and from a file
    /// </summary>
    public class RecentFilesManager
    {
        /// <summary>
        /// name of serialization file
        /// </summary>
        private const string RecentFilesFileName = "recentfiles";

        /// <summary>
        /// collection of recent files
        /// </summary>
        private ObservableCollection<string> RecentFiles;

        /// <summary>
        /// Gets a list of recentfiles
        /// </summary>
        public System.Collections.Generic.IList<string> Files 
        {
            get
            {
                return this.RecentFiles.ToList();
            }
        }

        private string FileName
        {
            get
            {
                // The path is the application data folder, then the entry assembly's company and
                // product names, then "recentfiles".
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
                string companyName = info.CompanyName;
                string productName = info.ProductName;
                
                return Path.Combine(
                     Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                     companyName,
                     productName,
                     RecentFilesFileName);
            }
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RecentFilesManager" /> class.
        /// </summary>
        public RecentFilesManager()
        {
            RecentFiles = new ObservableCollection<string>();
        }

        /// <summary>
        /// Loads current recent file list from from disk.
        /// </summary>
        public void Load()
        {
            try
            {
                // The file is a run of length-prefixed strings as BinaryWriter.Write(string)
                // writes them. Any error, such as a missing file on first run, leaves the list as
                // it was. Loaded entries are appended with no duplicate check and no size cap.
                using (BinaryReader reader = new BinaryReader(new FileStream(FileName, FileMode.Open)))
                {
                    while (reader.BaseStream.Position < reader.BaseStream.Length)
                    {
                        RecentFiles.Add(reader.ReadString());
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// saves the recent files to disk.
        /// </summary>
        public void Save()
        {
            // The folder must exist before FileMode.Create, which also truncates an existing file.
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            using (BinaryWriter writer = new BinaryWriter(new FileStream(FileName, FileMode.Create)))
            {
                foreach (string file in RecentFiles)
                {
                    writer.Write(file);
                }
            }
        }

        /// <summary>
        /// Adds an entry to the recentfiles list.
        /// </summary>
        /// <param name="path">Adds an entry to the recent files list.</param>
        public void AddEntry(string path)
        {
            // Newest first: a path already present moves to the front instead of being added
            // twice. Matching is ordinal and case-sensitive.
            if (!RecentFiles.Contains(path))
            {
                RecentFiles.Insert(0, path);
            }
            else
            {
                int index = RecentFiles.IndexOf(path);
                RecentFiles.Move(index, 0);
            }

            // Only one entry is added per call, so dropping index 10 keeps the list at ten.
            if (RecentFiles.Count > 10)
            {
                RecentFiles.RemoveAt(10);
            }
        }

        /// <summary>
        /// Destroys objects in the recentfile manager
        /// </summary>
        ~RecentFilesManager()
        {
            // A list that cannot be saved here is left as last saved: an exception thrown from a
            // finalizer would end the process.
            try
            {
                Save();
            }
            catch (Exception)
            {
            }
        }
    }
}
