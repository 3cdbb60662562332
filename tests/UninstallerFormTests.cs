/*
 * Tests for the uninstaller window: which folder it shows, what an uninstall removes or keeps, and
 * the delayed self-deletion run through cmd.exe. Each test builds a fake installation in a
 * temporary folder, on the real Desktop, in the current user's registry and in application data.
 * It then drives the window with Application.Run and a timer that answers each message box.
 * Dispose removes everything a test may have left behind. ScheduleSelfDelete is private, so the
 * tests call it through reflection and poll until its delayed deletion has happened.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

// The tests share the user's registry, Desktop and application data folder, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace HanNuneUninstaller.Tests
{
    public class UninstallerFormTests : IDisposable
    {
        const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\HanNuneCalendar";
        const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
        const string OtherRunValue = "HanNuneCalendarTestNeighbour";

        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own GUID-named temporary
        /// root.
        /// </summary>
        readonly string root = Path.Combine(Path.GetTempPath(), "hannune-test-" + Guid.NewGuid().ToString("N"));
        readonly string install;
        /// <summary>
        /// The real Desktop and application data folders are used, so Dispose must clear what
        /// Install put there.
        /// </summary>
        readonly string desktop = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory);
        readonly string appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "hannune-calendar");
        readonly string shortcut;
        readonly string otherDesktopFile;

        static UninstallerFormTests()
        {
            // ScheduleSelfDelete starts cmd.exe from PATH: the stand-in in stubs/ plays it here.
            string stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..", "stubs"));
            // Putting stubs first on PATH makes a cmd.exe there be found before the system one.
            // The static constructor sets this once, before the first test runs.
            Environment.SetEnvironmentVariable("PATH", stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        }

        public UninstallerFormTests()
        {
            install = Path.Combine(root, "HanNuneCalendar");
            shortcut = Path.Combine(desktop, "한눈에 캘린더.lnk");
            otherDesktopFile = Path.Combine(desktop, OtherRunValue + ".txt");
        }

        public void Dispose()
        {
            // Cleanup runs after every test, even one that never called Install, so each step
            // tolerates a missing target. File.Delete and the false arguments below do not throw
            // on a missing file, key or value.
            foreach (string dir in new[] { root, appData })
            {
                if (Directory.Exists(dir)) Directory.Delete(dir, true);
            }
            File.Delete(shortcut);
            File.Delete(otherDesktopFile);
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            // CreateSubKey opens the Run key writable and creates it if it is absent, so the
            // DeleteValue calls always have a key to work on.
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                run.DeleteValue("HanNuneCalendar", false);
                run.DeleteValue(OtherRunValue, false);
            }
        }

        // Lays out an installed calendar: program files, a subfolder and hn_data in the install folder,
        // its shortcut beside another Desktop file, its registry entries and its application data.
        void Install()
        {
            Directory.CreateDirectory(Path.Combine(install, "hn_data"));
            Directory.CreateDirectory(Path.Combine(install, "lib"));
            File.WriteAllText(Path.Combine(install, "hannune_runtime.exe"), "");
            File.WriteAllText(Path.Combine(install, "lib", "core.dll"), "");
            File.WriteAllText(Path.Combine(install, "hn_data", "settings.json"), "{}");
            Directory.CreateDirectory(desktop);
            File.WriteAllText(shortcut, "");
            File.WriteAllText(otherDesktopFile, "");
            Directory.CreateDirectory(appData);
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
            {
                key.SetValue("InstallLocation", install);
            }
            using (RegistryKey run = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                run.SetValue("HanNuneCalendar", "wscript.exe HanNuneCalendar.vbs");
                run.SetValue(OtherRunValue, "other.exe");
            }
        }

        static string PathBox(string argument)
        {
            using (UninstallerForm form = new UninstallerForm(argument))
            {
                // Returns the text of the form's single TextBox; Single throws if the form has
                // none or more than one.
                return form.Controls.OfType<TextBox>().Single().Text;
            }
        }

        static Button FindButton(Form form, string text)
        {
            // Matches by substring, so the button label may carry extra text around the search
            // words.
            return form.Controls.OfType<Button>().Single(b => b.Text.Contains(text));
        }

        // Runs the window as Main does, clicks the uninstall button and then 취소, and answers the
        // message boxes in turn, any box beyond the answers with Cancel. Returns the number of boxes
        // answered once the window has closed, or -1 when the test closed it after 30 s.
        static int ClickThrough(UninstallerForm form, params DialogResult[] answers)
        {
            int answered = 0;
            Stopwatch watch = Stopwatch.StartNew();
            System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
            timer.Interval = 100;
            timer.Tick += (s, e) =>
            {
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f != form && f.Visible);
                // The answered >= 0 check stops indexing after a timeout has set -1. Cancel
                // answers are not counted. With answers Yes, OK: box one gets Yes (1), box two
                // gets OK (2), and a third would get Cancel and leave the count at 2.
                if (box != null) box.DialogResult = answered >= 0 && answered < answers.Length ? answers[answered++] : DialogResult.Cancel;
                if (watch.Elapsed.TotalSeconds > 30)
                {
                    answered = -1;
                    form.Close();
                }
            };
            form.Shown += (s, e) =>
            {
                // The timer ticks on the UI thread, so it can still answer boxes while the
                // PerformClick below waits on a modal message box.
                timer.Start();
                FindButton(form, "지금 제거 시작").PerformClick();
                // Runs only after the uninstall click has returned, so closing the window comes
                // after every box.
                FindButton(form, "취소").PerformClick();
            };
            Application.Run(form);
            timer.Dispose();
            return answered;
        }

        static void ScheduleSelfDelete(string targetDir, string selfExe, bool deleteUserData)
        {
            using (UninstallerForm form = new UninstallerForm(targetDir))
            {
                // ScheduleSelfDelete is private, so it is found with NonPublic | Instance and
                // called on a throwaway form.
                typeof(UninstallerForm).GetMethod("ScheduleSelfDelete", BindingFlags.NonPublic | BindingFlags.Instance)
                    .Invoke(form, new object[] { targetDir, selfExe, deleteUserData });
            }
        }

        // Waits up to 10 s for the delayed deletion by the cmd.exe stand-in.
        static bool Gone(string path)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (File.Exists(path) || Directory.Exists(path))
            {
                if (watch.Elapsed.TotalSeconds > 10) return false;
                Thread.Sleep(100);
            }
            return true;
        }

        [Fact]
        public void Start_ShowsTheFolderThatDetectInstallDirectoryPicks()
        {
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            string besideExe = Path.Combine(baseDir, "hannune_runtime.exe");
            string distFolder = Path.Combine(baseDir, "한눈에캘린더_PC배포용");
            string missing = Path.Combine(root, "missing");
            Directory.CreateDirectory(install);
            try
            {
                // With no argument and no registry entry, the window falls back to the fixed
                // default folder.
                Assert.Equal(@"C:\HanNuneCalendar", PathBox(""));

                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(UninstallKey))
                {
                    key.SetValue("InstallLocation", install);
                }
                // The argument folder does not exist, so the registry InstallLocation is shown.
                // The next line shows that an existing argument folder wins over it.
                Assert.Equal(install, PathBox(missing));
                Assert.Equal(root, PathBox(root));

                File.WriteAllText(besideExe, "");
                // A hannune_runtime.exe beside the test binaries makes that folder win over the
                // registry.
                Assert.Equal(baseDir, PathBox(missing));
                Directory.CreateDirectory(distFolder);
                // Once the distribution folder also sits there, the registry entry is shown again.
                Assert.Equal(install, PathBox(missing));
            }
            finally
            {
                File.Delete(besideExe);
                if (Directory.Exists(distFolder)) Directory.Delete(distFolder);
            }
        }

        [Fact]
        public void Uninstall_KeepingData_RemovesTheProgramAndLeavesHnData()
        {
            Install();
            string runtime = Path.Combine(root, "hannune_runtime");
            // The copy is named hannune_runtime. The assertion below expects the uninstall to end
            // that process within 5 s, although it was started to run for 60.
            File.Copy("/bin/sleep", runtime);
            Process running = Process.Start(runtime, "60");

            // Two boxes are expected: Yes to the first, OK to the second.
            Assert.Equal(2, ClickThrough(new UninstallerForm(install), DialogResult.Yes, DialogResult.OK));

            Assert.True(running.WaitForExit(5000));
            Assert.False(File.Exists(shortcut));
            // Only the calendar's shortcut and Run value may go; the neighbouring Desktop file and
            // Run value must survive.
            Assert.True(File.Exists(otherDesktopFile));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
            using (RegistryKey run = Registry.CurrentUser.OpenSubKey(RunKey))
            {
                Assert.Null(run.GetValue("HanNuneCalendar"));
                Assert.NotNull(run.GetValue(OtherRunValue));
            }
            // Of the three entries Install made, only hn_data remains after an uninstall that
            // keeps data.
            Assert.Equal(new[] { "hn_data" }, Directory.GetFileSystemEntries(install).Select(Path.GetFileName));
            Assert.True(File.Exists(Path.Combine(install, "hn_data", "settings.json")));
            Assert.True(Directory.Exists(appData));
        }

        [Fact]
        public void Uninstall_WithDataTicked_RemovesDataAndTheWholeFolder()
        {
            Install();
            UninstallerForm form = new UninstallerForm(install);
            // The form's only CheckBox is the choice to delete user data.
            form.Controls.OfType<CheckBox>().Single().Checked = true;

            Assert.Equal(2, ClickThrough(form, DialogResult.Yes, DialogResult.OK));

            Assert.False(Directory.Exists(appData));
            Assert.False(Directory.Exists(Path.Combine(install, "hn_data")));
            // The install folder itself goes later through the scheduled deletion, so the test
            // polls instead of checking at once.
            Assert.True(Gone(install));
        }

        [Fact]
        public void Decline_ChangesNothing_AndCancelClosesTheWindow()
        {
            Install();

            // Answering No to the first box ends the flow after one box.
            Assert.Equal(1, ClickThrough(new UninstallerForm(install), DialogResult.No));

            // Three entries stay: hn_data, lib and hannune_runtime.exe.
            Assert.Equal(3, Directory.GetFileSystemEntries(install).Length);
            Assert.True(File.Exists(shortcut));
            Assert.NotNull(Registry.CurrentUser.OpenSubKey(UninstallKey));
            Assert.True(Directory.Exists(appData));
        }

        [Fact]
        public void Uninstall_OfAMissingFolder_StillRemovesShortcutsAndRegistry()
        {
            Install();
            // The folder is removed before the uninstall, so only the shortcut and registry
            // cleanup can be checked.
            Directory.Delete(install, true);

            Assert.Equal(2, ClickThrough(new UninstallerForm(install), DialogResult.Yes, DialogResult.OK));

            Assert.False(File.Exists(shortcut));
            Assert.Null(Registry.CurrentUser.OpenSubKey(UninstallKey));
        }

        [Fact]
        public void ScheduleSelfDelete_EachBranchDeletesWhatItOwns()
        {
            // Exe inside, data ticked, the path given with a trailing separator: everything goes.
            string full = Path.Combine(root, "full");
            Directory.CreateDirectory(Path.Combine(full, "hn_data"));
            File.WriteAllText(Path.Combine(full, "HanNuneUninstaller.exe"), "");
            // The trailing separator checks that a path ending in a separator is still treated as
            // the same install folder.
            ScheduleSelfDelete(full + Path.DirectorySeparatorChar, Path.Combine(full, "HanNuneUninstaller.exe"), true);
            // Exe inside, data kept: only the exe goes.
            string kept = Path.Combine(root, "kept");
            Directory.CreateDirectory(Path.Combine(kept, "hn_data"));
            File.WriteAllText(Path.Combine(kept, "HanNuneUninstaller.exe"), "");
            ScheduleSelfDelete(kept, Path.Combine(kept, "HanNuneUninstaller.exe"), false);
            // Exe outside: the empty install folder goes, the exe stays.
            string empty = Directory.CreateDirectory(Path.Combine(root, "empty")).FullName;
            string outside = Path.Combine(root, "HanNuneUninstaller.exe");
            File.WriteAllText(outside, "");
            // Here the exe lies outside the install folder, so only the folder is a deletion
            // target.
            ScheduleSelfDelete(empty, outside, false);

            Assert.True(Gone(full));
            Assert.True(Gone(Path.Combine(kept, "HanNuneUninstaller.exe")));
            Assert.True(Gone(empty));
            // This wait lets any wrong deletion finish before the test checks what must stay.
            Thread.Sleep(500);
            Assert.True(Directory.Exists(Path.Combine(kept, "hn_data")));
            Assert.True(File.Exists(outside));
        }

        [Fact]
        public void ScheduleSelfDelete_TakesNoSiblingFolderForTheInstallFolder()
        {
            Directory.CreateDirectory(install);
            string siblingExe = Path.Combine(root, "HanNuneCalendar2", "HanNuneUninstaller.exe");
            Directory.CreateDirectory(Path.GetDirectoryName(siblingExe));
            File.WriteAllText(siblingExe, "");

            // The sibling folder's name starts with the install folder's name. A plain prefix test
            // would count the exe as inside the install folder.
            ScheduleSelfDelete(install, siblingExe, true);

            Assert.True(Gone(install));
            Assert.True(File.Exists(siblingExe));
        }
    }
}
