using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Updater
{
    internal class Program
    {

        /// <summary>
        /// Guards every append to Updater.log so calls from the UI thread and the worker thread
        /// write one whole line at a time.
        /// </summary>
        private static readonly object LogLock = new object();
        /// <summary>
        /// The remote version check waits at most this many milliseconds, 3 seconds, before
        /// treating the remote version as unknown.
        /// </summary>
        private const int RemoteCheckTimeoutMs = 3000;
        /// <summary>
        /// Created in Main on the UI thread and then used by the worker thread, which reaches it
        /// only through the marshalling methods SetStatus and CloseSafely.
        /// </summary>
        private static ProgressForm progressForm;

        // args: <localExePath> <remoteExePath>
        [STAThread]
        private static int Main(string[] args)
        {
            // With fewer than two arguments no window is shown and the process exits with code 1.
            if (args.Length < 2)
            {
                Log("ERROR: Expected 2 arguments: <localExePath> <remoteExePath>");
                return 1;
            }

            string localRaw = args[0];
            string remoteRaw = args[1];

            // A relative local path resolves against the updater's own base directory, not the
            // current working directory, so "app.exe" becomes "<updater folder>\app.exe".
            string localPath = Path.IsPathRooted(localRaw) ? localRaw : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, localRaw);
            string remotePath = remoteRaw; // UNC path can be used directly

            // Show progress window while performing update
            progressForm = new ProgressForm();

            // Run update logic on background thread so UI remains responsive
            var worker = new Thread(() =>
            {
                try
                {
                    progressForm.SetStatus("Buscando atualizações...");

                    // A failed check is only logged, so the local app is still launched whether or
                    // not the update succeeded.
                    try
                    {
                        RunUpdateCheck(localPath, remotePath);
                    }
                    catch (Exception ex)
                    {
                        Log("Falha ao verificar atualização: " + ex);
                    }

                    progressForm.SetStatus("Iniciando aplicação...");
                    LaunchLocalApp(localPath);
                }
                finally
                {
                    // Closing in finally ends Application.Run on the main thread, so Main returns
                    // even if the update or the launch throws.
                    progressForm.CloseSafely();
                }
            })
            { IsBackground = true };

            // Starting the worker only once the form is shown means its window handle exists
            // before the worker calls SetStatus, so InvokeRequired reports the cross-thread call
            // and marshals it.
            progressForm.Shown += (s, e) => worker.Start();

            // Run the form's message loop on main thread — this keeps the window visible
            Application.Run(progressForm);

            // Returns 0 whenever the form's message loop ends, whatever the outcome of the update
            // or the launch.
            return 0;
        }

        /// <summary>
        /// Updates whenever the two version strings differ in any way, not only when the remote one
        /// is higher, so an older remote file also replaces the local one.
        /// </summary>
        private static void RunUpdateCheck(string localPath, string remotePath)
        {
            string localVersion = GetLocalVersion(localPath);

            // Check remote version with timeout
            var remoteVersion = GetRemoteVersionWithTimeout(remotePath, RemoteCheckTimeoutMs);

            if (remoteVersion == null)
            {
                Log("Não foi possível confirmar a versão remota. Ignorando atualização.");
                return;
            }

            bool same = string.Equals(localVersion, remoteVersion, StringComparison.OrdinalIgnoreCase);
            if (same)
                return; // nothing to update

            // Perform update
            progressForm.SetStatus("Baixando atualização...");
            PerformUpdate(localPath, remotePath, localVersion, remoteVersion);
        }

        private static string GetLocalVersion(string localPath)
        {
            if (!File.Exists(localPath))
                return "0.0.0.0"; // treat missing local as very old

            try
            {
                var info = FileVersionInfo.GetVersionInfo(localPath);
                return string.IsNullOrEmpty(info.FileVersion) ? "0.0.0.0" : info.FileVersion;
            }
            catch (Exception ex)
            {
                Log("Falha ao ler versão local: " + ex.Message);
                return "0.0.0.0";
            }
        }

        /// <summary>
        /// Returns null for a missing remote file, an exception or a timeout. The caller treats
        /// null as "skip the update".
        /// </summary>
        private static string GetRemoteVersionWithTimeout(string remotePath, int timeoutMs)
        {
            try
            {
                // The existence check and the version read run on a separate task, so a slow
                // network share cannot block the worker longer than timeoutMs.
                var task = Task.Factory.StartNew(() =>
                {
                    if (!File.Exists(remotePath))
                        return null;
                    return FileVersionInfo.GetVersionInfo(remotePath).FileVersion;
                });

                // On timeout the task is left running; only its result is abandoned.
                if (task.Wait(timeoutMs))
                {
                    return task.Result;
                }
                else
                {
                    Log("Tempo esgotado ao verificar versão remota.");
                    return null;
                }
            }
            catch (Exception ex)
            {
                Log("Falha ao verificar versão remota: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Swaps files in stages: copy the remote file to "&lt;local&gt;.new", move the current
        /// file aside to a versioned backup, then move ".new" into place. On failure it tries to
        /// restore the backup.
        /// </summary>
        private static void PerformUpdate(string localPath, string remotePath, string localVersion, string remoteVersion)
        {
            string newPath = localPath + ".new";
            string backupPath = BuildBackupPath(localPath, localVersion);

            try
            {
                // Copy remote -> new file (overwrite if exists)
                if (File.Exists(newPath)) File.Delete(newPath);
                File.Copy(remotePath, newPath, true);

                // If previous backup exists with same name, delete it (shouldn't happen ideally)
                if (File.Exists(backupPath))
                {
                    SafeDelete(backupPath);
                }

                // Rename current local to backup
                if (File.Exists(localPath))
                {
                    // File.Move fails if the target exists, which is why any old backup with the
                    // same name was deleted first.
                    File.Move(localPath, backupPath);
                }

                // Rename new to local
                File.Move(newPath, localPath);

                Log($"{localPath} atualizado de {localVersion} para {remoteVersion}");
            }
            catch (Exception ex)
            {
                Log("Falha ao atualizar: " + ex);

                // Try to revert backup if something failed
                SafeDelete(newPath);
                // Restores only if the local file is gone and a backup exists, meaning the failure
                // happened between the two moves.
                if (!File.Exists(localPath) && File.Exists(backupPath))
                {
                    try
                    {
                        File.Move(backupPath, localPath);
                    }
                    catch (Exception revertEx)
                    {
                        Log("Falha ao reverter atualização: " + revertEx);
                    }
                }
            }
        }

        /// <summary>
        /// Builds the backup path by inserting the version between the file name and the extension,
        /// in the same directory. With no directory part, the result is just the bare file name.
        /// </summary>
        private static string BuildBackupPath(string localPath, string localVersion)
        {
            string dir = Path.GetDirectoryName(localPath);
            string name = Path.GetFileNameWithoutExtension(localPath);
            string ext = Path.GetExtension(localPath);
            string backupName = $"{name}-{localVersion}{ext}";
            if (!string.IsNullOrEmpty(dir))
                return Path.Combine(dir, backupName);
            return backupName;
        }

        /// <summary>
        /// Swallows every exception, so cleanup in a catch block cannot raise a second error.
        /// </summary>
        private static void SafeDelete(string path)
        {
            try
            {
                if (File.Exists(path)) File.Delete(path);
            }
            catch { }
        }

        private static void LaunchLocalApp(string localPath)
        {
            try
            {
                if (!File.Exists(localPath))
                {
                    Log("ERROR: Local exe not found, cannot launch: " + localPath);
                    return;
                }

                // Setting the working directory to the exe's folder lets the launched app find
                // files relative to its own location.
                var psi = new ProcessStartInfo
                {
                    FileName = localPath,
                    WorkingDirectory = Path.GetDirectoryName(localPath)
                };

                Process.Start(psi);
            }
            catch (Exception ex)
            {
                Log("Falha ao iniciar aplicação: " + ex);
            }
        }

        /// <summary>
        /// Each call reopens the log file and appends one timestamped line. Failures are ignored so
        /// logging can never stop the update or the launch.
        /// </summary>
        private static void Log(string message)
        {
            try
            {
                string logPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Updater.log");
                string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] {message}";
                lock (LogLock)
                {
                    File.AppendAllText(logPath, line + Environment.NewLine);
                }
            }
            catch
            {
                // ignore logging errors
            }
        }
    }

    // Simple small progress form — shows status and a marquee progress bar
    internal class ProgressForm : Form
    {
        private readonly Label statusLabel;
        private readonly ProgressBar progressBar;

        /// <summary>
        /// A fixed, borderless-control, always-on-top window with no taskbar button, so the user
        /// cannot close or minimize it while the worker runs.
        /// </summary>
        public ProgressForm()
        {
            Text = "Ello";
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            MinimizeBox = false;
            MaximizeBox = false;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            TopMost = true;
            ShowInTaskbar = false;
            ClientSize = new System.Drawing.Size(300, 100);

            statusLabel = new Label
            {
                Text = "Buscando atualizações...",
                AutoSize = false,
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter,
                Location = new System.Drawing.Point(12, 15),
                Size = new System.Drawing.Size(276, 30)
            };

            progressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Marquee,
                MarqueeAnimationSpeed = 30,
                Location = new System.Drawing.Point(12, 50),
                Size = new System.Drawing.Size(276, 20)
            };

            Controls.Add(statusLabel);
            Controls.Add(progressBar);
        }

        public void SetStatus(string text)
        {
            // Called from the worker thread, the update is re-run synchronously on the UI thread
            // through Invoke, because controls may only be touched from the thread that created
            // them.
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)(() => SetStatus(text)));
                return;
            }

            statusLabel.Text = text;
        }

        /// <summary>
        /// Uses the same marshalling as SetStatus. Close on the UI thread ends the Application.Run
        /// loop started in Main.
        /// </summary>
        public void CloseSafely()
        {
            if (InvokeRequired)
            {
                Invoke((MethodInvoker)CloseSafely);
                return;
            }

            Close();
        }
    }
}
