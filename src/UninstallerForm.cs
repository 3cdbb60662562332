/*
 * Runs a standalone Windows Forms uninstaller. Main passes an optional first argument as a
 * suggested folder, the form fills the path box through DetectInstallDirectory, and the uninstall
 * button starts a background thread. That thread ends the program's processes by name, removes
 * shortcuts and startup scripts, clears the per-user uninstall and Run registry entries, and
 * optionally deletes the roaming app-data folder. It then deletes the install folder's contents
 * except the running exe. Progress reaches the UI through UpdateStatus, and on success
 * ScheduleSelfDelete starts a hidden cmd.exe that removes the exe and the folder after this
 * process exits.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Windows.Forms;
using System.Drawing;
using System.Threading;
using Microsoft.Win32;

namespace HanNuneUninstaller
{
    public class UninstallerForm : Form
    {
        private TextBox txtTargetPath;
        private CheckBox chkDeleteUserData;
        private ProgressBar progressBar;
        private Label lblStatus;
        private Button btnUninstall;
        private Button btnCancel;
        /// <summary>
        /// Read and written only on the UI thread. It is set from the confirmed click until the
        /// worker reports an error or the form closes, and it blocks a second run and closing
        /// mid-run.
        /// </summary>
        private bool isWorking = false;

        public UninstallerForm(string initialPath)
        {
            this.Text = "한눈에 캘린더 제거 (언인스톨)";
            this.Size = new Size(540, 380);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.StartPosition = FormStartPosition.CenterScreen;
            this.BackColor = Color.FromArgb(15, 23, 42);
            this.ForeColor = Color.White;
            this.Font = new Font("맑은 고딕", 9.5F, FontStyle.Regular);

            // 아이콘 설정 시도
            try { this.Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            // 상단 헤더
            Panel pnlHeader = new Panel();
            pnlHeader.Dock = DockStyle.Top;
            pnlHeader.Height = 84;
            pnlHeader.BackColor = Color.FromArgb(30, 41, 59);
            this.Controls.Add(pnlHeader);

            PictureBox picLogo = new PictureBox();
            picLogo.Size = new Size(50, 50);
            picLogo.Location = new Point(22, 17);
            picLogo.SizeMode = PictureBoxSizeMode.StretchImage;
            // The logo copies whatever icon the attempt above left on the form, and any conversion
            // failure leaves the logo blank.
            try { if (this.Icon != null) picLogo.Image = this.Icon.ToBitmap(); } catch { }
            pnlHeader.Controls.Add(picLogo);

            Label lblTitle = new Label();
            lblTitle.Text = "한눈에 캘린더 프로그램 제거";
            lblTitle.Font = new Font("맑은 고딕", 14.5F, FontStyle.Bold);
            lblTitle.ForeColor = Color.White;
            lblTitle.AutoSize = true;
            lblTitle.Location = new Point(84, 16);
            pnlHeader.Controls.Add(lblTitle);

            Label lblDesc = new Label();
            lblDesc.Text = "컴퓨터에 설치된 한눈에 캘린더와 바로가기 아이콘을 깔끔하게 삭제합니다.";
            lblDesc.Font = new Font("맑은 고딕", 9F, FontStyle.Regular);
            lblDesc.ForeColor = Color.FromArgb(252, 165, 165);
            lblDesc.AutoSize = true;
            lblDesc.Location = new Point(86, 48);
            pnlHeader.Controls.Add(lblDesc);

            // 경로 안내
            Label lblPath = new Label();
            lblPath.Text = "📂 제거할 설치 폴더 경로:";
            lblPath.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            lblPath.ForeColor = Color.FromArgb(226, 232, 240);
            lblPath.AutoSize = true;
            lblPath.Location = new Point(24, 104);
            this.Controls.Add(lblPath);

            txtTargetPath = new TextBox();
            // The box stays editable, so the folder actually deleted is whatever text it holds at
            // click time, not necessarily the detected one.
            txtTargetPath.Text = DetectInstallDirectory(initialPath);
            txtTargetPath.Font = new Font("맑은 고딕", 10F, FontStyle.Regular);
            txtTargetPath.BackColor = Color.FromArgb(30, 41, 59);
            txtTargetPath.ForeColor = Color.FromArgb(186, 230, 253);
            txtTargetPath.BorderStyle = BorderStyle.FixedSingle;
            txtTargetPath.Location = new Point(24, 132);
            txtTargetPath.Size = new Size(476, 28);
            this.Controls.Add(txtTargetPath);

            chkDeleteUserData = new CheckBox();
            chkDeleteUserData.Text = "이 PC에 저장된 로컬 설정·첨부 사진 데이터(hn_data)까지 완전히 초기화";
            // Unchecked by default, so a plain run keeps both the hn_data subfolder and the
            // roaming app-data folder.
            chkDeleteUserData.Checked = false;
            chkDeleteUserData.AutoSize = true;
            chkDeleteUserData.ForeColor = Color.FromArgb(241, 245, 249);
            chkDeleteUserData.Location = new Point(26, 178);
            this.Controls.Add(chkDeleteUserData);

            Label lblNotice = new Label();
            lblNotice.Text = "※ 체크하지 않으면 프로그램만 삭제되며, 클라우드(방 코드) 일정은 안전하게 유지됩니다.";
            lblNotice.Font = new Font("맑은 고딕", 8.5F, FontStyle.Regular);
            lblNotice.ForeColor = Color.FromArgb(148, 163, 184);
            lblNotice.AutoSize = true;
            lblNotice.Location = new Point(44, 204);
            this.Controls.Add(lblNotice);

            // 상태바
            lblStatus = new Label();
            lblStatus.Text = "제거 준비가 완료되었습니다. [지금 제거 시작] 버튼을 눌러주세요.";
            lblStatus.ForeColor = Color.FromArgb(148, 163, 184);
            lblStatus.AutoSize = true;
            lblStatus.Location = new Point(24, 240);
            this.Controls.Add(lblStatus);

            progressBar = new ProgressBar();
            progressBar.Location = new Point(24, 264);
            progressBar.Size = new Size(476, 20);
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;
            progressBar.Value = 0;
            this.Controls.Add(progressBar);

            // 하단 버튼
            btnUninstall = new Button();
            btnUninstall.Text = "🗑\uFE0F 지금 제거 시작";
            btnUninstall.Font = new Font("맑은 고딕", 10F, FontStyle.Bold);
            btnUninstall.FlatStyle = FlatStyle.Flat;
            btnUninstall.BackColor = Color.FromArgb(225, 29, 72);
            btnUninstall.ForeColor = Color.White;
            btnUninstall.Location = new Point(246, 298);
            btnUninstall.Size = new Size(160, 36);
            btnUninstall.Click += BtnUninstall_Click;
            this.Controls.Add(btnUninstall);

            btnCancel = new Button();
            btnCancel.Text = "취소";
            btnCancel.FlatStyle = FlatStyle.Flat;
            btnCancel.BackColor = Color.FromArgb(51, 65, 85);
            btnCancel.ForeColor = Color.White;
            btnCancel.Location = new Point(414, 298);
            btnCancel.Size = new Size(86, 36);
            // Besides the button being disabled during work, the handler itself refuses to close
            // while isWorking is set.
            btnCancel.Click += (s, e) => { if (!isWorking) this.Close(); };
            this.Controls.Add(btnCancel);
        }

        /// <summary>
        /// Tries sources in order: an existing initialPath, then this exe's own folder, then
        /// InstallLocation from the per-user uninstall key if that folder exists, then
        /// D:\HanNuneCalendar, then C:\HanNuneCalendar. The last return gives the C: path even when
        /// it does not exist, so the box is never left empty.
        /// </summary>
        private string DetectInstallDirectory(string initialPath)
        {
            if (!string.IsNullOrWhiteSpace(initialPath) && Directory.Exists(initialPath))
            {
                return initialPath;
            }

            // BaseDirectory ends with a separator, so trimming turns C:\HanNuneCalendar\ into
            // C:\HanNuneCalendar, matching the form of the other candidates.
            string baseDir = AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar);
            if (File.Exists(Path.Combine(baseDir, "hannune_runtime.exe")) || File.Exists(Path.Combine(baseDir, "한눈에캘린더.exe")))
            {
                // The own folder is used only if it holds either program exe and lacks the
                // 한눈에캘린더_PC배포용 subfolder; otherwise the search continues with the registry.
                if (!Directory.Exists(Path.Combine(baseDir, "한눈에캘린더_PC배포용")))
                    return baseDir;
            }

            // Any registry read error is swallowed, and the search falls through to the fixed
            // drive paths.
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\HanNuneCalendar"))
                {
                    if (key != null)
                    {
                        object loc = key.GetValue("InstallLocation");
                        if (loc != null && Directory.Exists(loc.ToString()))
                        {
                            return loc.ToString();
                        }
                    }
                }
            }
            catch { }

            if (Directory.Exists(@"D:\HanNuneCalendar")) return @"D:\HanNuneCalendar";
            if (Directory.Exists(@"C:\HanNuneCalendar")) return @"C:\HanNuneCalendar";
            return @"C:\HanNuneCalendar";
        }

        /// <summary>
        /// Asks for confirmation, locks the inputs, then runs every uninstall step on one worker
        /// thread so the window keeps repainting and showing progress.
        /// </summary>
        private void BtnUninstall_Click(object sender, EventArgs e)
        {
            if (isWorking) return;
            string targetDir = txtTargetPath.Text.Trim();

            DialogResult dr = MessageBox.Show("정말로 [한눈에 캘린더] 프로그램을 제거하시겠습니까?\n\n설치 경로: " + targetDir,
                "한눈에 캘린더 제거 확인", MessageBoxButtons.YesNo, MessageBoxIcon.Question);

            if (dr != DialogResult.Yes) return;

            // Controls are locked before the thread starts, so the path and checkbox cannot change
            // during the run.
            isWorking = true;
            btnUninstall.Enabled = false;
            btnCancel.Enabled = false;
            txtTargetPath.ReadOnly = true;
            chkDeleteUserData.Enabled = false;

            // The checkbox is read here on the UI thread and captured by the lambda together with
            // targetDir, because WinForms controls must not be touched from the worker thread.
            bool deleteUserData = chkDeleteUserData.Checked;

            Thread t = new Thread(() =>
            {
                try
                {
                    UpdateStatus("실행 중인 한눈에 캘린더를 종료하고 있습니다...", 15);
                    // 현재 언인스톨러 자신은 프로그램 폴더 안에 있지만 이름이 다르므로 타겟 이름은 강제 종료 안함
                    string[] procNames = { "한눈에캘린더", "hannune_runtime" };
                    // Processes are killed before any deletion so their exe and open files are not
                    // held. Each Kill waits up to 3000 ms for exit, and every failure is ignored.
                    foreach (string name in procNames)
                    {
                        try
                        {
                            Process[] ps = Process.GetProcessesByName(name);
                            foreach (Process p in ps)
                            {
                                try { p.Kill(); p.WaitForExit(3000); } catch { }
                            }
                        }
                        catch { }
                    }
                    // A fixed 600 ms pause separates the kills from the file deletions that
                    // follow.
                    Thread.Sleep(600);

                    UpdateStatus("바탕화면 및 시작 메뉴 바로가기를 삭제하고 있습니다...", 35);
                    // Shortcut and registry cleanup swallow their own errors, so neither can abort
                    // the run.
                    RemoveShortcutsAndStartup();

                    UpdateStatus("윈도우 프로그램 등록 정보를 정리하고 있습니다...", 50);
                    RemoveRegistryEntries();

                    // Only with the box checked is the roaming hannune-calendar folder removed; a
                    // failure there is ignored and the run continues.
                    if (deleteUserData)
                    {
                        UpdateStatus("로컬 설정 및 캐시 데이터를 초기화하고 있습니다...", 65);
                        try
                        {
                            string appDataDir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "hannune-calendar");
                            if (Directory.Exists(appDataDir))
                            {
                                Directory.Delete(appDataDir, true);
                            }
                        }
                        catch { }
                    }

                    UpdateStatus("설치 폴더의 프로그램 파일을 삭제하고 있습니다...", 80);
                    // The running exe's path is passed on so DeleteInstalledFiles skips it and
                    // ScheduleSelfDelete can remove it later.
                    string selfExe = Application.ExecutablePath;
                    // A missing target folder skips file deletion without error, and the run still
                    // reports completion.
                    if (Directory.Exists(targetDir))
                    {
                        DeleteInstalledFiles(targetDir, selfExe, deleteUserData);
                    }

                    UpdateStatus("프로그램 제거가 100% 완료되었습니다!", 100);

                    // Invoke runs this on the UI thread. ScheduleSelfDelete runs after the message
                    // box is dismissed and just before Close, so the cmd delay starts only shortly
                    // before this process ends.
                    this.Invoke((MethodInvoker)delegate
                    {
                        MessageBox.Show("한눈에 캘린더가 컴퓨터에서 깔끔하게 제거되었습니다.\n이용해 주셔서 감사합니다.",
                            "제거 완료", MessageBoxButtons.OK, MessageBoxIcon.Information);

                        // 언인스톨러 자기 자신도 백그라운드에서 유령처럼 삭제 예약
                        ScheduleSelfDelete(targetDir, selfExe, deleteUserData);

                        this.Close();
                    });
                }
                catch (Exception ex)
                {
                    // Exceptions that escape the steps land here, such as the IOException from
                    // DeleteInstalledFiles or a folder listing error. The controls are unlocked so
                    // the user can correct the path and retry.
                    this.Invoke((MethodInvoker)delegate
                    {
                        isWorking = false;
                        btnUninstall.Enabled = true;
                        btnCancel.Enabled = true;
                        txtTargetPath.ReadOnly = false;
                        chkDeleteUserData.Enabled = true;
                        lblStatus.Text = "제거 중 오류 발생: " + ex.Message;
                        MessageBox.Show("제거 중 오류가 발생했습니다:\n" + ex.Message, "오류", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    });
                }
            });
            // As a background thread it does not keep the process alive once the form has closed.
            t.IsBackground = true;
            t.Start();
        }

        /// <summary>
        /// Tries each of four file names in each of four folders: the desktop, a OneDrive desktop
        /// folder under the profile, Start menu Programs and Startup. Missing folders are skipped,
        /// and each delete failure is ignored.
        /// </summary>
        private void RemoveShortcutsAndStartup()
        {
            string[] shortcutFolders = {
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "OneDrive", "바탕 화면"),
                Environment.GetFolderPath(Environment.SpecialFolder.Programs),
                Environment.GetFolderPath(Environment.SpecialFolder.Startup)
            };
            string[] fileNames = { "한눈에 캘린더.lnk", "한눈에 캘린더 제거.lnk", "한눈에캘린더_자동실행.vbs", "HanNuneCalendar.vbs" };

            foreach (string folder in shortcutFolders)
            {
                if (string.IsNullOrEmpty(folder) || !Directory.Exists(folder)) continue;
                foreach (string fname in fileNames)
                {
                    try
                    {
                        string full = Path.Combine(folder, fname);
                        if (File.Exists(full)) File.Delete(full);
                    }
                    catch { }
                }
            }
        }

        /// <summary>
        /// Both removals act on HKEY_CURRENT_USER only. Passing false to DeleteSubKeyTree and
        /// DeleteValue makes them not throw when the key or value is absent, and any other error is
        /// swallowed.
        /// </summary>
        private void RemoveRegistryEntries()
        {
            try
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\Microsoft\Windows\CurrentVersion\Uninstall\HanNuneCalendar", false);
            }
            catch { }

            try
            {
                // The Run key is opened writable because DeleteValue needs write access.
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Run", true))
                {
                    if (key != null)
                    {
                        key.DeleteValue("HanNuneCalendar", false);
                    }
                }
            }
            catch { }
        }

        /// <summary>
        /// Deletes subfolders first, then top-level files, and collects failures. At the end it
        /// throws one IOException naming them; for example, a locked folder bin and file app.dll
        /// give a message ending in "bin, app.dll". That throw reaches the worker's catch, so
        /// self-delete is never scheduled.
        /// </summary>
        private void DeleteInstalledFiles(string targetDir, string selfExe, bool deleteUserData)
        {
            List<string> failed = new List<string>();
            string[] dirs = Directory.GetDirectories(targetDir);
            foreach (string dir in dirs)
            {
                string name = Path.GetFileName(dir);
                // hn_data is matched by name, case-insensitively, and only directly under the
                // install folder.
                if (!deleteUserData && string.Equals(name, "hn_data", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                // Each folder is deleted on its own and failures are collected, so one locked
                // folder does not stop the rest; they are reported once all were tried.
                try { Directory.Delete(dir, true); } catch { failed.Add(name); }
            }

            string[] files = Directory.GetFiles(targetDir);
            foreach (string f in files)
            {
                // Full paths are compared case-insensitively to keep the running uninstaller exe,
                // which Windows will not delete while it runs, for ScheduleSelfDelete.
                if (string.Equals(Path.GetFullPath(f), Path.GetFullPath(selfExe), StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                try { File.Delete(f); } catch { failed.Add(Path.GetFileName(f)); }
            }
            if (failed.Count > 0) throw new IOException("다음 항목을 삭제하지 못했습니다: " + string.Join(", ", failed));
        }

        /// <summary>
        /// Builds one of three cmd.exe command lines. If the exe is outside the folder and the
        /// folder no longer exists, nothing is started.
        /// </summary>
        private void ScheduleSelfDelete(string targetDir, string selfExe, bool deleteUserData)
        {
            try
            {
                string baseFolder = Path.GetFullPath(targetDir);
                string exeFull = Path.GetFullPath(selfExe);
                string cmdArgs;

                // The running exe lives inside the install folder only when its full path starts
                // with the folder's path and a separator, so a sibling such as C:\HanNuneCalendar2
                // does not match C:\HanNuneCalendar.
                string folderPrefix = baseFolder.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                // The data-removal case is tested first, because the next branch uses the same
                // path test without the flag.
                if (deleteUserData && exeFull.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // When the user asked for data removal, rmdir /s removes whatever is left. The
                    // ping with -n 2 waits about one second so this process can exit and release
                    // its own exe before del runs.
                    cmdArgs = $"/c ping 127.0.0.1 -n 2 > nul & del /f /q \"{exeFull}\" & rmdir /s /q \"{baseFolder}\"";
                }
                else if (exeFull.StartsWith(folderPrefix, StringComparison.OrdinalIgnoreCase))
                {
                    // Without /s, rmdir only succeeds if the folder is empty, so a kept hn_data
                    // folder leaves the install folder in place.
                    cmdArgs = $"/c ping 127.0.0.1 -n 2 > nul & del /f /q \"{exeFull}\" & rmdir \"{baseFolder}\"";
                }
                else if (Directory.Exists(baseFolder))
                {
                    // When the exe lies outside the install folder, only an empty-folder rmdir is
                    // attempted, after the same delay.
                    cmdArgs = $"/c ping 127.0.0.1 -n 2 > nul & rmdir \"{baseFolder}\"";
                }
                else return;

                // cmd.exe starts hidden and is not waited on, so it keeps running after this
                // process exits. Any failure to start it is swallowed.
                ProcessStartInfo psi = new ProcessStartInfo("cmd.exe", cmdArgs);
                psi.WindowStyle = ProcessWindowStyle.Hidden;
                psi.CreateNoWindow = true;
                psi.UseShellExecute = false;
                Process.Start(psi);
            }
            catch { }
        }

        /// <summary>
        /// Callable from the worker: off the UI thread it re-queues itself with BeginInvoke, which
        /// does not block. On the UI thread it sets the label and clamps the value into 0 to 100,
        /// so 120 becomes 100 and -5 becomes 0.
        /// </summary>
        private void UpdateStatus(string msg, int val)
        {
            if (this.InvokeRequired)
            {
                this.BeginInvoke((MethodInvoker)delegate { UpdateStatus(msg, val); });
            }
            else
            {
                lblStatus.Text = msg;
                progressBar.Value = Math.Max(0, Math.Min(100, val));
            }
        }

        /// <summary>
        /// WinForms requires the UI thread to run in a single-threaded apartment.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            // A missing argument gives an empty path, which makes DetectInstallDirectory fall
            // through to its other sources.
            string suggestedPath = (args != null && args.Length > 0) ? args[0] : "";
            Application.Run(new UninstallerForm(suggestedPath));
        }
    }
}
