/*
 * Appends timestamped entries to two UTF-8 log files in a folder under the temp directory, one for
 * messages and one for full exception texts. Both file names come from
 * PathManager.DetailsAndLogFileName, so it must be set before the first write for entries to land
 * in the intended files. ReadMessages returns message entries newest first, and
 * IsMessageWithFileLink picks out entries that point at the exception log.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using SolvoZa.Properties;

namespace SolvoZa.Update {
    static class UpdateLog {
        static readonly string Root = Path.Combine(Path.GetTempPath(), "TorteTix");

        public static string MessagesPath { get { return Path.Combine(Root, string.Format("{0}.Update.log", PathManager.DetailsAndLogFileName)); } }
        public static string ExceptionsPath { get { return Path.Combine(Root, string.Format("{0}.Update.Dev.log", PathManager.DetailsAndLogFileName)); } }
        
        static string FileLink { 
            get {
                return string.Format(Localization.UpdateLogDetailsFormat, ExceptionsPath);
            }
        }

        public static void ClearMessages() {
            if (File.Exists(MessagesPath))
                File.Delete(MessagesPath);
        }

        public static void LogException(Exception exception) {
            Log(ExceptionsPath, exception.ToString());
        }

        public static void LogMessage(string message) {
            Log(MessagesPath, message);
        }

        public static void LogMessageWithFileLink(string message) {
            var messageWithFileLink = string.Format("{0}\r\n{1}.", message, FileLink);
            LogMessage(messageWithFileLink);
        }

        static void Log(string path, string message) {
            // Each entry ends in a blank line; ReadMessages splits on that \r\n\r\n, so the
            // timestamp and its text stay together as one entry.
            var timedMessage = string.Format("{0}\r\n{1}\r\n\r\n", DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss"), message);

            if (!Directory.Exists(Path.GetDirectoryName(path)))
                Directory.CreateDirectory(Path.GetDirectoryName(path));

            File.AppendAllText(path, timedMessage, Encoding.UTF8);
        }

        public static bool IsMessageWithFileLink(string message) {
            // Matches only if the localized format put the exceptions path into the text.
            return message.Contains(ExceptionsPath);
        }

        public static string[] ReadMessages() {
            return File.Exists(MessagesPath)
                ? File.ReadAllText(MessagesPath, Encoding.UTF8).Split(new[] { "\r\n\r\n" }, StringSplitOptions.RemoveEmptyEntries).Reverse().ToArray()
                : new string[0];
        }

    }
}
