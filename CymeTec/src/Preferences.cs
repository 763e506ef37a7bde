namespace CymeTec
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Reflection;
    using System.Xml.Serialization;

    /// <summary>
    /// The application preferences (licence, updates, version) and the user preferences of type T,
    /// kept in a per-user XML file.
    /// </summary>
    /// <typeparam name="T">the class of the user preferences</typeparam>
    public class Preferences<T> : IPreferences where T : class, new()
    {
        /// <summary>
        /// name of serialization file
        /// </summary>
        private const string PreferencesFileName = "preferences.xml";

        /// <summary>
        /// Initializes a new instance of the <see cref="Preferences{T}" /> class with the default values.
        /// </summary>
        public Preferences()
        {
            CheckForUpdates = true;
            BlackList = new List<int>();
            UserPreferences = new T();
        }

        public bool CheckForUpdates { get; set; }

        public DateTime LastUpdateCheck { get; set; }

        public uint LastUpdate { get; set; }

        public uint LastUpgrade { get; set; }

        public List<int> BlackList { get; set; }

        public string LastProgramVersion { get; set; }

        public string LicenceName { get; set; }

        public string LicenceAddress { get; set; }

        public string LicenceEncrypted { get; set; }

        /// <summary>
        /// Gets or sets the user preferences.
        /// </summary>
        public T UserPreferences { get; set; }

        /// <summary>
        /// The file is in the application data folder, under the entry assembly's company and
        /// product names.
        /// </summary>
        private static string FileName
        {
            get
            {
                FileVersionInfo info = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
                return Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    info.CompanyName,
                    info.ProductName,
                    PreferencesFileName);
            }
        }

        /// <summary>
        /// Loads the stored preferences and saves them back, so the file exists from then on.
        /// </summary>
        public static Preferences<T> Load()
        {
            return Load(true);
        }

        /// <summary>
        /// Loads the stored preferences, or the defaults when there are none.
        /// </summary>
        /// <param name="save">whether to save them back at once</param>
        public static Preferences<T> Load(bool save)
        {
            Preferences<T> preferences = Read() ?? new Preferences<T>();
            if (save)
            {
                preferences.Save();
            }

            return preferences;
        }

        /// <summary>
        /// Saves all the preferences.
        /// </summary>
        public void Save()
        {
            Save(true, true);
        }

        /// <summary>
        /// Saves the chosen parts of these preferences; the other part keeps what is stored.
        /// </summary>
        /// <param name="userPreferences">whether to save the user preferences</param>
        /// <param name="applicationPreferences">whether to save the licence, update and version preferences</param>
        public void Save(bool userPreferences, bool applicationPreferences)
        {
            Preferences<T> stored = Read() ?? new Preferences<T>();
            Preferences<T> written = applicationPreferences ? (Preferences<T>)MemberwiseClone() : stored;
            written.UserPreferences = userPreferences ? UserPreferences : stored.UserPreferences;
            Write(written);
        }

        /// <summary>
        /// Sets every preference back to its default.
        /// </summary>
        /// <param name="save">whether to save the defaults</param>
        public void Reset(bool save)
        {
            var defaults = new Preferences<T>();
            foreach (PropertyInfo property in typeof(Preferences<T>).GetProperties())
            {
                property.SetValue(this, property.GetValue(defaults));
            }

            if (save)
            {
                Save();
            }
        }

        /// <summary>
        /// Sets one user preference here and in the file, leaving the other stored preferences as
        /// they are.
        /// </summary>
        public void UpdateUserPreference(string name, object value)
        {
            UserPreferences.SetValue(name, value);
            Preferences<T> stored = Read() ?? new Preferences<T>();
            stored.UserPreferences.SetValue(name, value);
            Write(stored);
        }

        /// <summary>
        /// Reads the stored preferences; null when there are none or the file can't be read.
        /// </summary>
        private static Preferences<T> Read()
        {
            try
            {
                using (var stream = new FileStream(FileName, FileMode.Open, FileAccess.Read))
                {
                    return (Preferences<T>)new XmlSerializer(typeof(Preferences<T>)).Deserialize(stream);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static void Write(Preferences<T> preferences)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FileName));
            using (var stream = new FileStream(FileName, FileMode.Create))
            {
                new XmlSerializer(typeof(Preferences<T>)).Serialize(stream, preferences);
            }
        }
    }
}
