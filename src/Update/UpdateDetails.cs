/*
 * Describes one update for the updater process and, in trimmed form, its outcome; LastUpdate lets
 * the restarted application read that outcome once from the result file the updater writes, then
 * deletes the file.
 */
using System.IO;
using System.Windows.Forms;

namespace SolvoZa.Update {
    public class UpdateDetails {
        static UpdateDetails _lastUpdate;

        public string ExecutablePath { get; set; }
        public int ProcessId { get; set; }
        public string UpdateFilePath { get; set; }
        public string[] Files { get; set; }
        public bool Restart { get; set; }
        public string OldVersion { get; set; }
        public UpdateResult Result { get; set; }

        public static UpdateDetails LastUpdate {
            get {
                // A null result is not cached, so a missing or unreadable file is checked again on
                // the next access.
                return _lastUpdate ?? (_lastUpdate = ReadLastUpdateDetails());
            }
        }

        static UpdateDetails ReadLastUpdateDetails() {
            string path = PathManager.GetUpdateResultPath(Application.ExecutablePath);

            if (!File.Exists(path)) return null;

            try {
                var details = UpdateDetailsSerializer.Deserialize(path);
                File.Delete(path);
                return details;
            }
            catch {
                return null;
            }
        }
    }
}
