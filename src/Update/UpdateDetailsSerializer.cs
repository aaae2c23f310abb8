/*
 * Writes and reads UpdateDetails as DataContractSerializer XML files; Serialize overwrites any
 * existing file, and both let file and format exceptions reach the caller.
 */
using System.IO;
using System.Runtime.Serialization;

namespace SolvoZa.Update {
    static class UpdateDetailsSerializer {
        public static void Serialize(string path, UpdateDetails updateDetails) {
            var serializer = new DataContractSerializer(typeof (UpdateDetails));

            using (var fileStream = new FileStream(path, FileMode.Create)) {
                serializer.WriteObject(fileStream, updateDetails);
            }
        }

        public static UpdateDetails Deserialize(string path) {
            var serializer = new DataContractSerializer(typeof (UpdateDetails));

            using (var fileStream = new FileStream(path, FileMode.Open)) {
                // The cast assumes the file holds an UpdateDetails root; other content makes
                // ReadObject throw.
                return (UpdateDetails) serializer.ReadObject(fileStream);
            }
        }
    }
}
