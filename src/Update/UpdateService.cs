/*
 * Checks a server for a newer version, downloads the matching package on a worker thread, and
 * later hands it to an updater process or to msiexec. Every State change raises StateChanged on
 * the thread that makes it, so listeners have to marshal to the UI themselves. A check reads
 * update.xml, compares its version attribute with the running version, and picks the zip for a
 * portable copy or the msi for an installed one. Each failure ends in ServerError or
 * DownloadFailed, with the cause written to the update log.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using Mono.Cecil;
using SolvoZa.Properties;

namespace SolvoZa.Update {
    // Each state's text is the Localization string UpdateServiceState<name>.
    enum UpdateServiceState {
        Default,
        UpdateAvailable,
        UpdateNotNeeded,
        ServerError,
        Downloading,
        DownloadFailed,
        DownloadCompletePortable,
        DownloadCompleteInstalled
    }

    static class UpdateService {
        static UpdateServiceState _state;
        static string _downloadedFilePath;

        public static event EventHandler StateChanged;

        static string ServerUrl {
            // The TORTETIX_UPDATE_URL environment variable, when set, replaces the built-in
            // address.
            get { return Environment.GetEnvironmentVariable("TORTETIX_UPDATE_URL") ?? "http://update.example/"; }
        }

        public static UpdateServiceState State {
            get { return _state; }
            private set {
                _state = value;
                StateChanged?.Invoke(null, EventArgs.Empty);
            }
        }

        public static string StateText {
            // Builds the resource key from the member name; for example, DownloadFailed reads
            // UpdateServiceStateDownloadFailed, so renaming a member needs a matching Localization
            // string.
            get { return Localization.ResourceManager.GetString("UpdateServiceState" + State, Localization.Culture); }
        }

        public static bool IsDownloadComplete {
            get { return State == UpdateServiceState.DownloadCompletePortable || State == UpdateServiceState.DownloadCompleteInstalled; }
        }

        public static Task CheckForUpdates() {
            return Task.Run(() => Check());
        }

        static void Check() {
            string file;
            try {
                XElement update;
                using (var client = new WebClient())
                    update = XElement.Parse(client.DownloadString(GetUrl("update.xml")));

                // A missing or malformed version attribute throws inside the try and ends as
                // ServerError; an equal version counts as not needed.
                if (new Version((string)update.Attribute("version")) <= AssemblyInfo.Version) {
                    State = UpdateServiceState.UpdateNotNeeded;
                    return;
                }
                file = (string)update.Attribute(TorteTix.IsPortable ? "zip" : "msi");
            }
            catch (Exception exception) {
                UpdateLog.LogException(exception);
                State = UpdateServiceState.ServerError;
                return;
            }

            // An update.xml without the attribute for this kind of copy is also a server error,
            // logged with its own message.
            if (string.IsNullOrEmpty(file)) {
                UpdateLog.LogMessage(TorteTix.IsPortable ? Localization.UpdateServiceMissingZip : Localization.UpdateServiceMissingMsi);
                State = UpdateServiceState.ServerError;
                return;
            }

            State = UpdateServiceState.UpdateAvailable;
            Download(file);
        }

        static void Download(string file) {
            State = UpdateServiceState.Downloading;
            // The package is saved in the temp directory under the file name that update.xml gives
            // it.
            string path = Path.Combine(Path.GetTempPath(), file);

            try {
                using (var client = new WebClient())
                    client.DownloadFile(GetUrl(file), path);
            }
            catch (Exception exception) {
                UpdateLog.LogException(exception);
                UpdateLog.LogMessageWithFileLink(Localization.UpdateServiceDownloadError);
                State = UpdateServiceState.DownloadFailed;
                return;
            }

            _downloadedFilePath = path;
            State = TorteTix.IsPortable ? UpdateServiceState.DownloadCompletePortable : UpdateServiceState.DownloadCompleteInstalled;
        }

        static string GetUrl(string file) {
            // An address ending in one or more slashes keeps exactly one, followed by the product
            // name and the file.
            return ServerUrl.TrimEnd('/') + "/" + TorteTix.ProductName + "/" + file;
        }

        // A completed download is kept, so it can still be applied.
        public static void Reset() {
            if (!IsDownloadComplete)
                State = UpdateServiceState.Default;
        }

        /// <summary>
        /// Starts a copy of this assembly as the updater, which waits for this process to exit.
        /// </summary>
        public static void ReplaceFiles(bool restart) {
            string directory = PathManager.GetRandomTempPath();
            Directory.CreateDirectory(directory);
            string detailsPath = Path.Combine(directory, PathManager.DetailsAndLogFileName + ".xml");
            string executablePath = Application.ExecutablePath;

            // Files lists every file under the executable's directory, subfolders included, as
            // they stand before the update.
            UpdateDetailsSerializer.Serialize(detailsPath, new UpdateDetails {
                ExecutablePath = executablePath,
                ProcessId = Process.GetCurrentProcess().Id,
                UpdateFilePath = _downloadedFilePath,
                Files = Directory.GetFiles(Path.GetDirectoryName(executablePath), "*", SearchOption.AllDirectories),
                Restart = restart,
                OldVersion = AssemblyInfo.Version.ToString()
            });

            string updaterPath = Path.Combine(directory, "TorteTix.Updater.exe");
            WriteUpdater(updaterPath);
            // The details path is quoted so that a temp path containing spaces stays one argument.
            Process.Start(updaterPath, "\"" + detailsPath + "\"");

            // With restart, this process exits at once so the waiting updater can proceed.
            if (restart)
                Environment.Exit(0);
        }

        internal static void WriteUpdater(string path) {
            using (var stream = TorteTix.GetAssemblyStream()) {
                var assembly = AssemblyDefinition.ReadAssembly(stream);
                // The copy of this assembly becomes a Windows GUI executable whose entry point is
                // the Main of SolvoZa.Update.Updater.
                assembly.MainModule.Kind = ModuleKind.Windows;
                assembly.EntryPoint = assembly.MainModule.GetType("SolvoZa.Update.Updater").Methods.First(x => x.Name == "Main");
                assembly.Write(path);
            }
        }

        public static void Reinstall() {
            // Runs msiexec /i on the path that only a completed download sets.
            Process.Start("msiexec", "/i \"" + _downloadedFilePath + "\"");
        }
    }
}
