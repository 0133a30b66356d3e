/*
 * Tests a preferences migrator by copying a sample profiles tree to a scratch folder, running the
 * built assembly under mono as one profile's user, then reading the resulting Preferences files
 * back. Each migration test starts with its own CopySample call, so runs never touch the sample
 * tree or each other. The last test uses the Preferences class directly: missing or unparsable
 * values fall back to defaults, and saved values load back unchanged.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using Xunit;

namespace MigratePreferences.Tests
{
    public class MigratePreferencesTests
    {
        // The sample profiles tree in stubs/Users, as copied beside the tests.
        static readonly string Sample = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stubs", "Users");

        // A scratch copy of the sample profiles tree; returns its Users folder.
        static string CopySample()
        {
            // A fresh GUID folder per call keeps every copy independent. Only files are
            // enumerated, so empty folders in the sample are not copied.
            string users = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "Users");
            foreach (string file in Directory.GetFiles(Sample, "*", SearchOption.AllDirectories))
            {
                // The substring keeps the path below Sample with its leading separator, so
                // Sample/me/a.xml becomes users/me/a.xml.
                string copy = users + file.Substring(Sample.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(copy));
                File.Copy(file, copy);
            }
            return users;
        }

        // The application folder of a profile, named as in the sample tree.
        static string AppFolder(string users, string profile)
        {
            string local = Path.Combine(Sample, "me", "AppData", "Local");
            // The folder name comes from the first subfolder under the sample's me/AppData/Local
            // and is reused for any profile, including renamed ones.
            return Path.Combine(users, profile, "AppData", "Local", Path.GetFileName(Directory.GetDirectories(local)[0]));
        }

        // Starts the built program as the current user (by default "me") of the given profiles tree.
        static void Run(string users, string argument, string user = "me")
        {
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + typeof(Preferences).Assembly.Location + "\" " + argument);
            start.UseShellExecute = false;
            // MONO_IOMAP=all lets Mono resolve paths regardless of case and backslash separators.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["USER"] = user;
            // USER and XDG_DATA_HOME together make Users/<user>/AppData/Local the program's local
            // app-data folder.
            start.EnvironmentVariables["XDG_DATA_HOME"] = Path.Combine(users, user, "AppData", "Local");
            using (Process process = Process.Start(start))
            {
                process.WaitForExit();
                // A nonzero exit code fails the test.
                Assert.Equal(0, process.ExitCode);
            }
        }

        [Fact]
        public void NamedProfileTakesItsOldSettings()
        {
            string users = CopySample();
            string me = AppFolder(users, "me");
            string oldText = File.ReadAllText(Path.Combine(me, "Old", "Preferences.xml"));

            Run(users, "me");

            Preferences pref = new Preferences(me);
            Preferences old = new Preferences(Path.Combine(me, "Old"));
            Assert.Equal(old.WindowLocation, pref.WindowLocation);
            Assert.Equal(old.WindowSize, pref.WindowSize);
            // Colours and fonts are checked against fixed expected values, not against the old
            // file.
            Assert.Equal("LightYellow", pref.RxWindowBackgroundColor.Name);
            Assert.Equal("DejaVu Serif", pref.RxWindowTextFont.Name);
            Assert.Equal(12f, pref.RxWindowTextFont.Size);
            Assert.Equal(old.SlidersRigControlSelectedIndex, pref.SlidersRigControlSelectedIndex);
            Assert.True(pref.GrabCallsigns);
            Assert.Equal(old.LogBookColumns, pref.LogBookColumns);
            Assert.Equal(old.ShowWaterfallSpectrum, pref.ShowWaterfallSpectrum);
            // The splitter distance is expected to keep the new file's value, 70, rather than the
            // old file's 55.
            Assert.Equal(70, pref.MCDSplitterDistance);
            Assert.Equal(55, old.MCDSplitterDistance);
            Assert.Equal(oldText, File.ReadAllText(Path.Combine(me, "Old", "Preferences.xml")));

            // A user name with regex metacharacters is still found in the local app-data path.
            users = CopySample();
            // Parentheses and a space in the profile name check that the user name is matched
            // literally.
            Directory.Move(Path.Combine(users, "me"), Path.Combine(users, "me (2)"));
            Run(users, "me", "me (2)");
            Assert.Equal(old.WindowLocation, new Preferences(AppFolder(users, "me (2)")).WindowLocation);
        }

        [Fact]
        public void OtherProfilesAreBackedUpThenRewritten()
        {
            string users = CopySample();
            string other = AppFolder(users, "other");
            string file = Path.Combine(other, "Preferences.xml");
            // An unparsable WindowLocationX checks two things: the backup keeps the text exactly,
            // and the rewritten file falls back to the default X of 78.
            string text = File.ReadAllText(file).Replace("<WindowLocationX>40<", "<WindowLocationX>x<");
            File.WriteAllText(file, text);
            Directory.CreateDirectory(Path.Combine(users, "guest", "AppData", "Local"));

            Run(users, "me");

            Assert.Equal(text, File.ReadAllText(Path.Combine(other, "Old", "Preferences.xml")));
            // The rewritten file is expected to carry an inline XML schema.
            Assert.Contains("<xs:schema", File.ReadAllText(file));
            Preferences pref = new Preferences(other);
            Assert.Equal(new Point(78, 50), pref.WindowLocation);
            Assert.Equal("Maroon", pref.TxWindowTextColor.Name);
            Assert.Empty(Directory.GetDirectories(Path.Combine(users, "guest", "AppData", "Local")));
        }

        [Fact]
        public void PreferencesLoadDefaultsAndSaveRoundTrips()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string file = Path.Combine(dir, "Preferences.xml");
            // Y is present, X is missing and the width is unparsable, so both fall back to the
            // defaults 78 and 785.
            File.WriteAllText(file, "<NewDataSet><Preferences><WindowLocationY>5</WindowLocationY><WindowSizeWidth>wide</WindowSizeWidth></Preferences></NewDataSet>");
            Preferences partial = new Preferences(dir);
            Assert.Equal(new Point(78, 5), partial.WindowLocation);
            Assert.Equal(new Size(785, 600), partial.WindowSize);
            Assert.True(partial.DisplayToneFrequency);
            Assert.Equal("B", partial.ShowWaterfallSpectrum);

            // The full sample file replaces the partial one so the round trip covers every
            // setting.
            File.Copy(Path.Combine(AppFolder(Sample, "other"), "Preferences.xml"), file, true);
            Preferences pref = new Preferences(dir);
            pref.WindowSize = new Size(1, 2);
            pref.TxWindowTextColor = Color.Teal;
            pref.TxWindowTextFont = new Font("DejaVu Serif", 14f);
            pref.PSKReporter = true;
            pref.MCDSplitterDistance = 33;
            pref.ShowWaterfallSpectrum = "W";
            pref.Save();

            Preferences saved = new Preferences(dir);
            Assert.Equal(new Size(1, 2), saved.WindowSize);
            Assert.Equal(Color.Teal, saved.TxWindowTextColor);
            Assert.Equal("DejaVu Serif", saved.TxWindowTextFont.Name);
            Assert.Equal(14f, saved.TxWindowTextFont.Size);
            Assert.True(saved.PSKReporter);
            Assert.Equal(33, saved.MCDSplitterDistance);
            Assert.Equal("W", saved.ShowWaterfallSpectrum);
            // Values that were not changed must also survive the save.
            Assert.Equal(pref.LogBookColumns, saved.LogBookColumns);
        }
    }
}
