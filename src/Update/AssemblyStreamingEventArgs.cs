/*
 * Event arguments carrying a Stream that handlers can set or read.
 */
using System;
using System.IO;

namespace SolvoZa.Update {
    public class AssemblyStreamingEventArgs : EventArgs {
        public Stream Stream { get; set; }
    }
}
