/*
 * Migrates a per-user preferences XML file across every profile folder on the machine. Main
 * derives the profiles root from the current user's local app-data path and walks each profile.
 * For each one it may back up Preferences.xml into an Old subfolder, then it calls
 * ConvertPreferences. That method loads the current file and, when a backup exists, the backup
 * too, through Preferences. It copies most settings from the backup object to the current one and
 * saves. Preferences reads the first row of the file's first table into typed fields with a
 * default per field, and Save writes them back and rewrites the file with its schema.
 */
using System;
using System.IO;
using System.Data;
using System.Drawing;
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace MigratePreferences
{
    class MigratePreferences
    {
        /// <summary>
        /// Takes one argument, a text matched against profile folder names; with no argument
        /// args[0] throws before any profile is touched. Each profile is handled inside its own
        /// try, so an exception of any kind in one profile moves on to the next.
        /// </summary>
        static void Main(string[] args)
        {
            string argument = args[0];

            string localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // Splits the current user's local app-data path on the user name, so one path serves
            // as a template for every profile. The prefix is the profiles root and the suffix is
            // the rest of the path. This assumes the user name occurs exactly once in the path. If
            // it is missing, pathParts has one element and reading index 1 throws before the
            // loop runs. If it repeats, the suffix is cut short.
            string[] pathParts = Regex.Split(localAppData, Regex.Escape(Environment.UserName));
            string firstPart = pathParts[0];
            string lastPart = pathParts[1];

            // GetDirectories lists every folder under the root, not only profiles. Folders without
            // the application subfolder are skipped by the Exists check below, or by the exception
            // the other branch raises.
            DirectoryInfo users = new DirectoryInfo(firstPart);
            foreach (DirectoryInfo item in users.GetDirectories())
            {
                string userDir = firstPart + item.Name + lastPart + @"\Airlink Express";
                try
                {
                    // Contains is a case-sensitive substring test, so an argument of user matches
                    // both user1 and user2. A matched profile is converted with no new backup and
                    // no Exists check. Any Old copy left from an earlier run supplies the values,
                    // and a missing folder makes the Preferences constructor throw into the catch
                    // below.
                    if (item.Name.Contains(argument))
                        ConvertPreferences(userDir);
                    else if (Directory.Exists(userDir))
                    {
                        // The Old folder has to exist before the copy, because File.Copy does not
                        // create directories.
                        if (!Directory.Exists(userDir + @"\Old"))
                            Directory.CreateDirectory(userDir + @"\Old");
                        // Overwrite is true, so each run replaces the previous backup with the
                        // current file. The copy must come before ConvertPreferences rewrites
                        // Preferences.xml. In this branch the backup and the file being converted
                        // are identical when both are loaded.
                        if (File.Exists(userDir + @"\Preferences.xml"))
                            File.Copy(userDir + @"\Preferences.xml", userDir + @"\Old\Preferences.xml", true);
                        ConvertPreferences(userDir);
                    }
                }
                catch { /*Not Administrator */ }
            }
        }

        /// <summary>
        /// Loads the file in userDir, overlays the settings from the Old copy when one exists, and
        /// writes the file back. Save runs even without a backup, so the file is still rewritten,
        /// with any unreadable values replaced by the constructor's defaults.
        /// </summary>
        static private void ConvertPreferences(string userDir)
        {
            Preferences pref = new Preferences(userDir);
            // The new file must load before this check. Its constructor throws when
            // Preferences.xml is absent or has no row, so a profile without the file is skipped
            // entirely.
            if (File.Exists(userDir + @"\Old\Preferences.xml"))
            {
                // Loaded only to read its fields; its own Save is never called, so the backup file
                // stays as it is.
                Preferences oldPref = new Preferences(userDir + @"\Old");

                // MCDSplitterDistance is not among the copied properties, so Save writes the value
                // loaded from the current file, or 70 if that load failed. The two Font values are
                // references, so the new object ends up holding the same Font instances as the
                // backup.
                pref.WindowLocation = oldPref.WindowLocation;
                pref.WindowSize = oldPref.WindowSize;
                pref.RxWindowBackgroundColor = oldPref.RxWindowBackgroundColor;
                pref.TxWindowBackgroundColor = oldPref.TxWindowBackgroundColor;
                pref.RxWindowTextColor = oldPref.RxWindowTextColor;
                pref.TxWindowTextColor = oldPref.TxWindowTextColor;
                pref.TransmittedTextColor = oldPref.TransmittedTextColor;
                pref.RxWindowTextFont = oldPref.RxWindowTextFont;
                pref.TxWindowTextFont = oldPref.TxWindowTextFont;
                pref.SlidersRigControlSelectedIndex = oldPref.SlidersRigControlSelectedIndex;
                pref.CallbookLookup = oldPref.CallbookLookup;
                pref.GrabCallsigns = oldPref.GrabCallsigns;
                pref.DisplayToneFrequency = oldPref.DisplayToneFrequency;
                pref.LogWindowLocation = oldPref.LogWindowLocation;
                pref.LogWindowSize = oldPref.LogWindowSize;
                pref.ShowLogWindowOnSearch = oldPref.ShowLogWindowOnSearch;
                pref.OpenLogOnStartup = oldPref.OpenLogOnStartup;
                pref.LogBookColumns = oldPref.LogBookColumns;
                pref.TxRxSplitterDistance = oldPref.TxRxSplitterDistance;
                pref.WfSvSplitterDistance = oldPref.WfSvSplitterDistance;
                pref.ShowWaterfallSpectrum = oldPref.ShowWaterfallSpectrum;
                pref.MainWindowMaximized = oldPref.MainWindowMaximized;
                pref.MultiChannelDisplay = oldPref.MultiChannelDisplay;
                pref.PSKReporter = oldPref.PSKReporter;
                pref.OptionalLogFields = oldPref.OptionalLogFields;
            }
            // Save writes to the path given to the first Preferences, so only Preferences.xml in
            // userDir changes.
            pref.Save();
        }
    }
}

namespace MigratePreferences
{
    /// <summary>
    /// Holds one settings record in memory, loaded from and saved to a single Preferences.xml. The
    /// constructor and Save both use the first row of the first table, and Save requires that table
    /// to have every column it writes.
    /// </summary>
    public class Preferences
    {
        /// <summary>
        /// Keeps the whole file as read, so Save writes back other tables and columns this class
        /// never touches.
        /// </summary>
        private DataSet preferences_ds = new DataSet();
        /// <summary>
        /// Set once by the constructor, so Save overwrites the same file it read.
        /// </summary>
        private string preferences_XMLPath;
        /// <summary>
        /// Same row that Save reaches through Tables[0].Rows[0]; only the constructor reads through
        /// it.
        /// </summary>
        private DataRow preferences_dr;

        private Point m_WindowLocation;
        private Size m_WindowSize;
        private Color m_TransmittedTextColor;
        private Color m_RxWindowBackgroundColor;
        private Color m_TxWindowBackgroundColor;
        private Color m_RxWindowTextColor;
        private Color m_TxWindowTextColor;
        /// <summary>
        /// Fonts are kept as objects and turned to and from text with the Font TypeConverter, in
        /// Save and in the constructor.
        /// </summary>
        private Font m_RxWindowTextFont;
        private Font m_TxWindowTextFont;
        private int m_SlidersRigControlSelectedIndex;
        private bool m_GrabCallsigns;
        private bool m_CallbookLookup;
        private bool m_DisplayToneFrequency;
        private Point m_LogWindowLocation;
        private Size m_LogWindowSize;
        private bool m_ShowLogWindowOnSearch;
        private bool m_OpenLogOnStartup;
        private string m_LogBookColumns;
        private int m_TxRxSplitterDistance;
        private int m_WfSvSplitterDistance;
        private int m_MCDSplitterDistance;
        private string m_ShowWaterfallSpectrum;
        private bool m_MainWindowMaximized;
        private bool m_MultiChannelDisplay;
        private bool m_PSKReporter;
        private bool m_OptionalLogFields;

        public Point WindowLocation
        {
            get { return m_WindowLocation; }
            set { m_WindowLocation = value; }
        }
        public Color TransmittedTextColor
        {
            get { return m_TransmittedTextColor; }
            set { m_TransmittedTextColor = value; }
        }
        public Size WindowSize
        {
            get { return m_WindowSize; }
            set { m_WindowSize = value; }
        }
        public Color RxWindowBackgroundColor
        {
            get { return m_RxWindowBackgroundColor; }
            set { m_RxWindowBackgroundColor = value; }
        }
        public Color TxWindowBackgroundColor
        {
            get { return m_TxWindowBackgroundColor; }
            set { m_TxWindowBackgroundColor = value; }
        }
        public Color RxWindowTextColor
        {
            get { return m_RxWindowTextColor; }
            set { m_RxWindowTextColor = value; }
        }
        public Color TxWindowTextColor
        {
            get { return m_TxWindowTextColor; }
            set { m_TxWindowTextColor = value; }
        }
        public Font RxWindowTextFont
        {
            get { return m_RxWindowTextFont; }
            set { m_RxWindowTextFont = value; }
        }
        public Font TxWindowTextFont
        {
            get { return m_TxWindowTextFont; }
            set { m_TxWindowTextFont = value; }
        }
        public int SlidersRigControlSelectedIndex
        {
            get { return m_SlidersRigControlSelectedIndex; }
            set
            {
                m_SlidersRigControlSelectedIndex = value;
            }
        }
        public bool GrabCallsigns
        {
            get { return m_GrabCallsigns; }
            set { m_GrabCallsigns = value; }
        }
        public bool CallbookLookup
        {
            get { return m_CallbookLookup; }
            set { m_CallbookLookup = value; }
        }
        public bool DisplayToneFrequency
        {
            get { return m_DisplayToneFrequency; }
            set { m_DisplayToneFrequency = value; }
        }
        public Point LogWindowLocation
        {
            get { return m_LogWindowLocation; }
            set { m_LogWindowLocation = value; }
        }
        public Size LogWindowSize
        {
            get { return m_LogWindowSize; }
            set { m_LogWindowSize = value; }
        }
        public bool ShowLogWindowOnSearch
        {
            get { return m_ShowLogWindowOnSearch; }
            set { m_ShowLogWindowOnSearch = value; }
        }
        public bool OpenLogOnStartup
        {
            get { return m_OpenLogOnStartup; }
            set { m_OpenLogOnStartup = value; }
        }
        public string LogBookColumns
        {
            get { return m_LogBookColumns; }
            set { m_LogBookColumns = value; }
        }
        public int TxRxSplitterDistance
        {
            get { return m_TxRxSplitterDistance; }
            set { m_TxRxSplitterDistance = value; }
        }
        public int WfSvSplitterDistance
        {
            get { return m_WfSvSplitterDistance; }
            set { m_WfSvSplitterDistance = value; }
        }
        public int MCDSplitterDistance
        {
            get { return m_MCDSplitterDistance; }
            set { m_MCDSplitterDistance = value; }
        }
        public string ShowWaterfallSpectrum
        {
            get { return m_ShowWaterfallSpectrum; }
            set { m_ShowWaterfallSpectrum = value; }
        }
        public bool MainWindowMaximized
        {
            get { return m_MainWindowMaximized; }
            set { m_MainWindowMaximized = value; }
        }
        public bool MultiChannelDisplay
        {
            get { return m_MultiChannelDisplay; }
            set { m_MultiChannelDisplay = value; }
        }
        public bool PSKReporter
        {
            get { return m_PSKReporter; }
            set { m_PSKReporter = value; }
        }
        public bool OptionalLogFields
        {
            get { return m_OptionalLogFields; }
            set { m_OptionalLogFields = value; }
        }


        /// <summary>
        /// Writes every field into the first row as text, then writes the whole DataSet. Indexing a
        /// column the table lacks throws ArgumentException, so a file missing any of these columns
        /// is not rewritten and the exception reaches the caller; Main swallows it.
        /// </summary>
        public void Save()
        {
            preferences_ds.Tables[0].Rows[0]["WindowLocationX"] = m_WindowLocation.X.ToString();
            preferences_ds.Tables[0].Rows[0]["WindowLocationY"] = m_WindowLocation.Y.ToString();
            preferences_ds.Tables[0].Rows[0]["WindowSizeWidth"] = m_WindowSize.Width.ToString();
            preferences_ds.Tables[0].Rows[0]["WindowSizeHeight"] = m_WindowSize.Height.ToString();
            // Color.Name round-trips with Color.FromName in the constructor, so a value read as
            // White is written back as White.
            preferences_ds.Tables[0].Rows[0]["RxWindowBackgroundColor"] = m_RxWindowBackgroundColor.Name;
            preferences_ds.Tables[0].Rows[0]["TxWindowBackgroundColor"] = m_TxWindowBackgroundColor.Name;
            preferences_ds.Tables[0].Rows[0]["RxWindowTextColor"] = m_RxWindowTextColor.Name;
            preferences_ds.Tables[0].Rows[0]["TxWindowTextColor"] = m_TxWindowTextColor.Name;
            preferences_ds.Tables[0].Rows[0]["TransmittedTextColor"] = m_TransmittedTextColor.Name;

            TypeConverter converter = TypeDescriptor.GetConverter(typeof(Font));

            // ConvertToString produces text in the same form as the constructor's default font
            // string, which ConvertFromString parses back on the next load.
            preferences_ds.Tables[0].Rows[0]["RxWindowTextFont"] = converter.ConvertToString(m_RxWindowTextFont);
            preferences_ds.Tables[0].Rows[0]["TxWindowTextFont"] = converter.ConvertToString(m_TxWindowTextFont);
            preferences_ds.Tables[0].Rows[0]["SlidersRigControlSelectedIndex"] = m_SlidersRigControlSelectedIndex.ToString();
            // Booleans are written as True or False, a form Convert.ToBoolean accepts when
            // reading.
            preferences_ds.Tables[0].Rows[0]["GrabCallsigns"] = m_GrabCallsigns.ToString();
            preferences_ds.Tables[0].Rows[0]["CallbookLookup"] = m_CallbookLookup.ToString();
            preferences_ds.Tables[0].Rows[0]["DisplayToneFrequency"] = m_DisplayToneFrequency.ToString();
            preferences_ds.Tables[0].Rows[0]["LogWindowLocationX"] = m_LogWindowLocation.X.ToString();
            preferences_ds.Tables[0].Rows[0]["LogWindowLocationY"] = m_LogWindowLocation.Y.ToString();
            preferences_ds.Tables[0].Rows[0]["LogWindowSizeWidth"] = m_LogWindowSize.Width.ToString();
            preferences_ds.Tables[0].Rows[0]["LogWindowSizeHeight"] = m_LogWindowSize.Height.ToString();
            preferences_ds.Tables[0].Rows[0]["ShowLogWindowOnSearch"] = m_ShowLogWindowOnSearch.ToString();
            preferences_ds.Tables[0].Rows[0]["OpenLogOnStartup"] = m_OpenLogOnStartup.ToString();
            // String settings are stored as they are, with no conversion.
            preferences_ds.Tables[0].Rows[0]["LogBookColumns"] = m_LogBookColumns;
            preferences_ds.Tables[0].Rows[0]["TxRxSplitterDistance"] = m_TxRxSplitterDistance.ToString();
            preferences_ds.Tables[0].Rows[0]["WfSvSplitterDistance"] = m_WfSvSplitterDistance.ToString();
            preferences_ds.Tables[0].Rows[0]["ShowWaterfallSpectrum"] = m_ShowWaterfallSpectrum;
            preferences_ds.Tables[0].Rows[0]["MCDSplitterDistance"] = m_MCDSplitterDistance.ToString();
            preferences_ds.Tables[0].Rows[0]["MainWindowMaximized"] = m_MainWindowMaximized.ToString();
            preferences_ds.Tables[0].Rows[0]["MultiChannelDisplay"] = m_MultiChannelDisplay.ToString();
            preferences_ds.Tables[0].Rows[0]["PSKReporter"] = m_PSKReporter.ToString();
            preferences_ds.Tables[0].Rows[0]["OptionalLogFields"] = m_OptionalLogFields.ToString();
            // Marks the edited row as unchanged; the file gets the current values either way.
            preferences_ds.AcceptChanges();

            // WriteSchema puts the schema inline ahead of the data, so the next ReadXml rebuilds
            // the same tables and columns before loading the row.
            preferences_ds.WriteXml(preferences_XMLPath, XmlWriteMode.WriteSchema);
        }

        /// <summary>
        /// Reads xmlpath\Preferences.xml and fills every field from the first row. A missing file,
        /// or a file with no table or no row, throws out of the constructor. Past that point each
        /// field has its own try, so one bad value resets only that field to its default.
        /// </summary>
        public Preferences(String xmlpath)
        {
            // The same name that Main backs up, so it is found where letter case matters too.
            preferences_XMLPath = xmlpath + @"\Preferences.xml";

            preferences_ds.ReadXml(preferences_XMLPath);
            preferences_dr = preferences_ds.Tables[0].Rows[0];

            // int.Parse throws FormatException on text that is not an integer, so a stored
            // WindowLocationX of abc loads as 78. A missing column throws ArgumentException and
            // gives the same result.
            try { m_WindowLocation.X = int.Parse(preferences_dr["WindowLocationX"].ToString()); }
            catch { m_WindowLocation.X = 78; }

            try { m_WindowLocation.Y = int.Parse(preferences_dr["WindowLocationY"].ToString()); }
            catch { m_WindowLocation.Y = 60; }

            try { m_WindowSize.Height = int.Parse(preferences_dr["WindowSizeHeight"].ToString()); }
            catch { m_WindowSize.Height = 600; }

            try { m_WindowSize.Width = int.Parse(preferences_dr["WindowSizeWidth"].ToString()); }
            catch { m_WindowSize.Width = 785; }

            // Color.FromName does not throw on an unknown name, so the White fallback is taken
            // mainly when the column is absent.
            try { m_RxWindowBackgroundColor = Color.FromName(preferences_dr["RxWindowBackgroundColor"].ToString()); }
            catch { m_RxWindowBackgroundColor = Color.FromName("White"); }

            try { m_TxWindowBackgroundColor = Color.FromName(preferences_dr["TxWindowBackgroundColor"].ToString()); }
            catch { m_TxWindowBackgroundColor = Color.FromName("White"); }


            try { m_RxWindowTextColor = Color.FromName(preferences_dr["RxWindowTextColor"].ToString()); }
            catch { m_RxWindowTextColor = Color.FromName("Black"); }


            try { m_TxWindowTextColor = Color.FromName(preferences_dr["TxWindowTextColor"].ToString()); }
            catch { m_TxWindowTextColor = Color.FromName("Black"); }

            try { m_TransmittedTextColor = Color.FromName(preferences_dr["TransmittedTextColor"].ToString()); }
            catch { m_TransmittedTextColor = Color.FromName("Black"); }


            // fonts

            TypeConverter converter = TypeDescriptor.GetConverter(typeof(Font));

            // Text the converter can't parse throws, and the default font is used instead. The
            // cast is needed because ConvertFromString returns object.
            try { m_RxWindowTextFont = (Font)converter.ConvertFromString(preferences_dr["RxWindowTextFont"].ToString()); }
            catch { m_RxWindowTextFont = (Font)converter.ConvertFromString("Microsoft Sans Serif, 9.75pt"); }

            try { m_TxWindowTextFont = (Font)converter.ConvertFromString(preferences_dr["TxWindowTextFont"].ToString()); }
            catch { m_TxWindowTextFont = (Font)converter.ConvertFromString("Microsoft Sans Serif, 9.75pt"); }

            try { m_SlidersRigControlSelectedIndex = int.Parse(preferences_dr["SlidersRigControlSelectedIndex"].ToString()); }
            catch { m_SlidersRigControlSelectedIndex = 1; }

            // Convert.ToBoolean parses cell text such as True or false; other text or a null cell
            // throws, and the field becomes false.
            try { m_GrabCallsigns = Convert.ToBoolean(preferences_dr["GrabCallsigns"]); }
            catch { m_GrabCallsigns = false; }

            try { m_CallbookLookup = Convert.ToBoolean(preferences_dr["CallbookLookup"]); }
            catch { m_CallbookLookup = false; }

            // Unlike the other flags, this one defaults to true.
            try { m_DisplayToneFrequency = Convert.ToBoolean(preferences_dr["DisplayToneFrequency"]); }
            catch { m_DisplayToneFrequency = true; }

            try { m_LogWindowLocation.X = int.Parse(preferences_dr["LogWindowLocationX"].ToString()); }
            catch { m_LogWindowLocation.X = 116; }

            try { m_LogWindowLocation.Y = int.Parse(preferences_dr["LogWindowLocationY"].ToString()); }
            catch { m_LogWindowLocation.Y = 125; }


            try { m_LogWindowSize.Height = int.Parse(preferences_dr["LogWindowSizeHeight"].ToString()); }
            catch { m_LogWindowSize.Height = 200; }

            try { m_LogWindowSize.Width = int.Parse(preferences_dr["LogWindowSizeWidth"].ToString()); }
            catch { m_LogWindowSize.Width = 800; }

            try
            {
                m_ShowLogWindowOnSearch = Convert.ToBoolean(preferences_dr["ShowLogWindowOnSearch"]);
            }
            catch
            {
                m_ShowLogWindowOnSearch = false;
            }

            try
            {
                m_OpenLogOnStartup = Convert.ToBoolean(preferences_dr["OpenLogOnStartup"]);
            }
            catch
            {
                m_OpenLogOnStartup = false;
            }

            // ToString does not throw on a null cell, so the long default below is used only when
            // the column is missing.
            try { m_LogBookColumns = preferences_dr["LogBookColumns"].ToString(); }
            catch { m_LogBookColumns = "0,70,True,1,60,True,2,44,True,3,50,True,4,80,True,5,80,True,6,100,True,7,70,True,8,70,True,9,65,True,10,88,True,11,100,False,12,100,True,13,100,True,14,100,True,15,100,True,16,100,True,17,100,True,18,100,True,19,100,True,20,100,True,"; }

            try { m_TxRxSplitterDistance = int.Parse(preferences_dr["TxRxSplitterDistance"].ToString()); }
            catch { m_TxRxSplitterDistance = 242; }

            try { m_WfSvSplitterDistance = int.Parse(preferences_dr["WfSvSplitterDistance"].ToString()); }
            catch { m_WfSvSplitterDistance = 70; }

            // Same rule as LogBookColumns: the default applies only when the column is absent.
            try { m_ShowWaterfallSpectrum = preferences_dr["ShowWaterfallSpectrum"].ToString(); }
            catch { m_ShowWaterfallSpectrum = "B"; }

            // ConvertPreferences never overwrites this value, so whatever loads here is what Save
            // writes back.
            try { m_MCDSplitterDistance = int.Parse(preferences_dr["MCDSplitterDistance"].ToString()); }
            catch { m_MCDSplitterDistance = 70; }

            try { m_MainWindowMaximized = Convert.ToBoolean(preferences_dr["MainWindowMaximized"]); }
            catch { m_MainWindowMaximized = false; }

            try { m_MultiChannelDisplay = Convert.ToBoolean(preferences_dr["MultiChannelDisplay"]); }
            catch { m_MultiChannelDisplay = false; }

            try { m_PSKReporter = Convert.ToBoolean(preferences_dr["PSKReporter"]); }
            catch { m_PSKReporter = false; }

            try { m_OptionalLogFields = Convert.ToBoolean(preferences_dr["OptionalLogFields"]); }
            catch { m_OptionalLogFields = false; }

        }
    }
}
