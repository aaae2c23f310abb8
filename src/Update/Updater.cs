/*
 * Runs as its own process to replace an application's files: it reads and checks the details file
 * named by its first argument, waits for the application process to exit, then backs up the listed
 * files to a temp folder, deletes them, unpacks the update zip to another temp folder and copies
 * its contents over the application directory. The static fields carry progress from DoUpdate to
 * Restore and Cleanup, so a failure at any step can bring deleted files back and decide whether
 * the backup stays. Finally the outcome goes to a result file and the application is optionally
 * restarted.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using SolvoZa.Properties;
using ICSharpCode.SharpZipLib.Zip;

namespace SolvoZa.Update {
    static class Updater {
        /// <summary>
        /// Null until TryDeserializeDetails succeeds; SerializeUpdateResult writes nothing while it
        /// is null.
        /// </summary>
        static UpdateDetails _details;
        static string _backupDirectory;
        /// <summary>
        /// Set true once the update completes or the restore succeeds; Cleanup deletes the backup
        /// only then, so after a failed restore the backup stays on disk.
        /// </summary>
        static bool _backupNoLongerNeeded;
        /// <summary>
        /// Application files already deleted, set by DeleteFiles itself when it fails part way;
        /// null tells Restore that nothing was deleted.
        /// </summary>
        static string[] _deletedFiles;
        static string _updateUnpackDirectory;

        // Entry point of the updater executable that UpdateService.ReplaceFiles writes.
        internal static void Main(string[] args) {
            // Mono loads AssemblyInfo's Mono.Cecil field with the first log line, before Update registers this.
            TorteTix.RegisterAssemblyResolve();
            Update(args.FirstOrDefault());
        }

        public static void Update(string detailsPath) {
            if (string.IsNullOrEmpty(detailsPath))
                throw new ArgumentException(Localization.UpdaterDetailsPathMustBeDefined);

            // Must run before any logging, because UpdateLog builds both log file names from this
            // value: a details file C:\Tmp\a1b2.xml gives a1b2.Update.log and a1b2.Update.Dev.log.
            PathManager.DetailsAndLogFileName = Path.GetFileNameWithoutExtension(detailsPath);
            
            // trying to deserialize details and check them
            if (!PreparingForTheUpdate(detailsPath)) {
                // The early return skips Cleanup and RestartApplication; DoUpdate has not run, so
                // nothing is backed up or deleted yet and there is nothing to undo.
                SerializeUpdateResult(UpdateResult.Error); // update failed
                return;
            }

            TorteTix.RegisterAssemblyResolve();
            UpdateResult result = UpdateResult.None;

            try {
                DoUpdate(); // updating app
                result = UpdateResult.Success;
            }
            catch (Exception exception) {
                result = UpdateResult.Error;
                UpdateLog.LogException(exception);
                UpdateLog.LogMessageWithFileLink(Localization.UpdaterFailedToUpdate);
                // Restore brings back only deleted files; Cleanup then keeps the backup unless the
                // restore succeeded.
                Restore(); // restoring from backup
            }
            finally {
                Cleanup();
            }

            // Written after Cleanup and before the restart, so the final outcome is on disk when
            // the application reads it through UpdateDetails.LastUpdate.
            SerializeUpdateResult(result);
            RestartApplication();
        }

        static bool PreparingForTheUpdate(string detailsPath) {
            // The && chain stops at the first failure, so CheckDetails never sees null details and
            // no wait happens for invalid details.
            return
                TryDeserializeDetails(detailsPath) &&
                CheckDetails() &&
                TryProcessWaitForExit();
        }

        static bool TryDeserializeDetails(string detailsPath) {
            bool success = true;

            try {
                _details = UpdateDetailsSerializer.Deserialize(detailsPath);
            }
            catch (Exception exception) {
                UpdateLog.LogException(exception);
                UpdateLog.LogMessageWithFileLink(Localization.UpdaterFailedToParseDetails);
                success = false;
            }

            return success;
        }

        /// <summary>
        /// Checks every field instead of stopping at the first gap, so each missing one gets its
        /// own log message; a ProcessId of 0 counts as missing.
        /// </summary>
        static bool CheckDetails() {
            bool success = true;

            if (string.IsNullOrEmpty(_details.ExecutablePath)) {
                UpdateLog.LogMessage(Localization.UpdaterDetailsExecutablePathMissing);
                success = false;
            }

            if (_details.ProcessId == 0) {
                UpdateLog.LogMessage(Localization.UpdaterDetailsProcessIdMissing);
                success = false;
            }

            if (string.IsNullOrEmpty(_details.UpdateFilePath)) {
                UpdateLog.LogMessage(Localization.UpdaterDetailsUpdateFilePathMissing);
                success = false;
            }

            if (_details.Files == null || _details.Files.Length < 1) {
                UpdateLog.LogMessage(Localization.UpdaterDetailsApplicationFileListMissing);
                success = false;
            }

            return success;
        }

        static bool TryProcessWaitForExit() {
            bool success = true;
            Process process = null;

            try {
                // GetProcessById throws ArgumentException when no process has that id, which
                // counts as the application having already exited.
                process = Process.GetProcessById(_details.ProcessId);
            }
            catch (ArgumentException) {
                // process not running
            }
            catch (Exception exception) {
                UpdateLog.LogException(exception);
                success = false;
            }

            try {
                // Blocks with no timeout until the application exits, so its files are not
                // replaced while it runs.
                if (process != null)
                    process.WaitForExit();
            }
            catch (Exception exception) {
                UpdateLog.LogException(exception);
                UpdateLog.LogMessageWithFileLink(Localization.UpdaterWaitForExitFailed);
                success = false;
            }

            return success;
        }

        static void DoUpdate() {
            // Listed files are expected to be full paths under this directory; DeleteFiles,
            // CopyFiles and ChangeRoot cut that prefix off.
            string applicationDirectoryPath = Path.GetDirectoryName(_details.ExecutablePath);
            _updateUnpackDirectory = PathManager.GetRandomTempPath();
            _backupNoLongerNeeded = false;

            // The order matters: the backup must exist before anything is deleted, and the old
            // files go before the new ones arrive, so files the new version no longer ships stay
            // deleted.
            _backupDirectory = CreateBackup(applicationDirectoryPath, _details.Files);
            _deletedFiles = DeleteFiles(applicationDirectoryPath, _details.Files);
            UnpackFiles(_details.UpdateFilePath, _updateUnpackDirectory);
            CopyUnpackedFiles(applicationDirectoryPath);

            UpdateLog.LogMessage(Localization.UpdaterUpdateComplete);
            _backupNoLongerNeeded = true;
        }

        static void Restore() {
            string targetDirectory = Path.GetDirectoryName(_details.ExecutablePath);
            if (_deletedFiles == null) // OK: nothing was deleted yet
                return; // nothing to restore

            UpdateLog.LogMessage(Localization.UpdaterAttemptingToRestoreBackup);
            // Maps each deleted path from the application directory to its copy in the backup, so
            // C:\App\lib\a.dll becomes <backup>\lib\a.dll.
            string[] backupDeletedFiles = _deletedFiles.Select(x => ChangeRoot(x, targetDirectory, _backupDirectory)).ToArray();

            bool success = true;
            try {
                // restoring from backup
                CopyFiles(backupDeletedFiles, _backupDirectory, targetDirectory);
            }
            catch (Exception exception) {
                UpdateLog.LogException(exception);
                success = false;
            }

            if (success) {
                _backupNoLongerNeeded = true;
                UpdateLog.LogMessage(Localization.UpdaterBackupRestored);
            } else {
                UpdateLog.LogMessage(Localization.UpdaterBackupRestoreFailed);
            }
        }

        static void Cleanup() {
            string targetDirectory = Path.GetDirectoryName(_details.ExecutablePath);

            try {
                if (_updateUnpackDirectory != null)
                    if (Directory.Exists(_updateUnpackDirectory))
                        Directory.Delete(_updateUnpackDirectory, true);

                if (_backupDirectory != null)
                    if (Directory.Exists(_backupDirectory))
                        if (_backupNoLongerNeeded)
                            Directory.Delete(_backupDirectory, true);

                UpdateLog.LogMessage(Localization.UpdaterTempFilesDeleted);
            }
            catch (Exception exception) {
                // Failures here are only logged, so the result is still written and the
                // application still restarted.
                UpdateLog.LogException(exception);
                UpdateLog.LogMessageWithFileLink(Localization.UpdaterTempFilesDeletionFailed);
            }
        }

        static void SerializeUpdateResult(UpdateResult result) {
            // Details that failed to read name no program to record the result for; the log says why.
            if (_details == null) return;

            string path = PathManager.GetUpdateResultPath(_details.ExecutablePath);

            try {
                UpdateDetailsSerializer.Serialize(path, new UpdateDetails {
                    OldVersion = _details.OldVersion,
                    Files = _details.Files,
                    Result = result
                });
            }
            catch (Exception exception) {
                UpdateLog.LogException(exception);
            }
        }

        static void RestartApplication() {
            if (!_details.Restart) return;

            try {
                // Starts the executable directly from its path; a failure is logged and the
                // updater ends without it running.
                Process.Start(_details.ExecutablePath);
            }
            catch (Exception exception) {
                UpdateLog.LogException(exception);
            }
        }

        // copying files from current location to backup location
        static string CreateBackup(string directory, string[] files) {
            var backupDirectory = PathManager.GetRandomTempPath();
            UpdateLog.LogMessage(string.Format(Localization.UpdaterCreatingBackupFormat, backupDirectory));

            if (!Directory.Exists(backupDirectory))
                Directory.CreateDirectory(backupDirectory);

            // Using the application directory as source keeps each file's relative path inside the
            // backup, which Restore relies on to map files back.
            CopyFiles(files, directory, backupDirectory);

            UpdateLog.LogMessage(Localization.UpdaterBackupCreated);
            return backupDirectory;
        }

        static string[] DeleteFiles(string directory, string[] files) {
            var deletedFiles = new System.Collections.Generic.List<string>();
            UpdateLog.LogMessage(Localization.UpdaterRemovingPreviousVersion);

            foreach (var file in files) {
                try {
                    File.Delete(file);
                    deletedFiles.Add(file);
                    // Substring(directory.Length + 1) drops the directory and its separator,
                    // leaving the relative name for the message.
                    UpdateLog.LogMessage(string.Format(Localization.UpdaterFileDeletedFormat, file.Substring(directory.Length + 1)));
                }
                catch {
                    UpdateLog.LogMessage(string.Format(Localization.UpdaterFileDeletionErrorFormat, file.Substring(directory.Length + 1)));
                    _deletedFiles = deletedFiles.ToArray(); // so Restore brings back the files already deleted
                    throw;
                }
            }

            UpdateLog.LogMessage(Localization.UpdaterPreviousVersionRemoved);
            return deletedFiles.ToArray();
        }

        static void UnpackFiles(string zipFilePath, string targetDirectory) {
            if (!Directory.Exists(targetDirectory))
                Directory.CreateDirectory(targetDirectory);

            var fastZip = new FastZip { RestoreDateTimeOnExtract = true };
            // A null file filter extracts every entry, keeping the archive's folder layout and,
            // through RestoreDateTimeOnExtract, its stored timestamps.
            fastZip.ExtractZip(zipFilePath, targetDirectory, null);

            File.Delete(zipFilePath); // removing archive file to save space

            UpdateLog.LogMessage(string.Format(Localization.UpdaterNewVersionUnpackedFormat, _updateUnpackDirectory));
        }

        static void CopyUnpackedFiles(string destination) {
            UpdateLog.LogMessage(Localization.UpdaterCopyingNewVersion);

            // Every file in every subfolder is copied, not only those in the details list, so the
            // archive decides which files the new version has.
            var allFiles = Directory.GetFiles(_updateUnpackDirectory, "*", SearchOption.AllDirectories);
            CopyFiles(allFiles, _updateUnpackDirectory, destination);

            UpdateLog.LogMessage(Localization.UpdaterNewVersionCopied);
        }

        static void CopyFiles(string[] files, string source, string destination) {
            foreach (var file in files) {
                try {
                    var newFile = ChangeRoot(file, source, destination);
                    Directory.CreateDirectory(Path.GetDirectoryName(newFile));
                    // Overwrite is on so that copying over an existing file, during update or
                    // restore, does not fail.
                    File.Copy(file, newFile, true);
                    UpdateLog.LogMessage(string.Format(Localization.UpdaterFileCopiedFormat, file.Substring(source.Length + 1)));
                }
                catch {
                    UpdateLog.LogMessage(string.Format(Localization.UpdaterFileCopyErrorFormat, file.Substring(source.Length + 1)));
                    // Rethrows after logging, so the first failed copy stops the whole loop and
                    // reaches DoUpdate or Restore.
                    throw;
                }
            }
        }

        static string ChangeRoot(string fileName, string oldRoot, string newRoot) {
            // FullName gives the absolute length of oldRoot: for C:\App (6 characters)
            // relativeStart is 7, skipping the separator, so C:\App\lib\a.dll with newRoot D:\Bak
            // becomes D:\Bak\lib\a.dll.
            int relativeStart = new DirectoryInfo(oldRoot).FullName.Length + 1;
            return Path.Combine(newRoot, fileName.Substring(relativeStart));
        }
    }
}
