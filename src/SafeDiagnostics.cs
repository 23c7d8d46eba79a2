/*
 * Appends text to a file under a process-wide lock, opening it with FileShare.ReadWrite so other
 * readers and writers can still use it, and silently drops IO and access errors.
 */
using System;
using System.IO;
using System.Text;

namespace GarbeZa
{
    internal static class SafeDiagnostics
    {
        private static readonly object Sync = new object();

        internal static void Append(string path, string text)
        {
            try
            {
                lock (Sync)
                    using (var stream = new FileStream(path, FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
                    using (var writer = new StreamWriter(stream, Encoding.UTF8)) writer.Write(text);
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }
    }
}
