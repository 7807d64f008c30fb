using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Ralvalix.Plugins.Core
{
    /// <summary>
    /// The transcribe state of each media file, kept in a file across restarts: states such as
    /// "started", "done", "failed" and "pending:{jobId}:{lang}", the last being enough to resume a job
    /// by id instead of submitting the same audio twice. Each line holds the state, a tab and the path.
    /// </summary>
    public sealed class RalvalixTranscribeLedger
    {
        private readonly string _file;
        /// <summary>
        /// Keys are compared by exact ordinal match, so paths that differ only in case are separate
        /// entries.
        /// </summary>
        private readonly Dictionary<string, string> _states = new Dictionary<string, string>(StringComparer.Ordinal);

        public RalvalixTranscribeLedger(string file)
        {
            _file = file;
            if (!File.Exists(file))
                return;
            foreach (var line in File.ReadAllLines(file, Encoding.UTF8))
            {
                int tab = line.IndexOf('\t');
                // The state comes before the first tab and the path is everything after it, so
                // tabs in a path survive; lines without a tab, or starting with one, are skipped.
                if (tab > 0)
                    _states[line.Substring(tab + 1)] = line.Substring(0, tab);
            }
        }

        public string Get(string path) => _states.TryGetValue(path, out var s) ? s : null;

        /// <summary>
        /// Every change rewrites the whole file at once, so a crash loses at most the change in
        /// progress.
        /// </summary>
        public void Set(string path, string state) { _states[path] = state; Save(); }

        public void Remove(string path)
        {
            if (_states.Remove(path))
                Save();
        }

        private void Save()
        {
            string dir = Path.GetDirectoryName(_file);
            if (!string.IsNullOrEmpty(dir))
                Directory.CreateDirectory(dir);
            string tmp = _file + ".tmp";
            File.WriteAllLines(tmp, _states.Select(p => p.Value + "\t" + p.Key), Encoding.UTF8);
            // Replaced in one step, so the old ledger stays whole until the new one is in place.
            if (File.Exists(_file))
                File.Replace(tmp, _file, null);
            else
                File.Move(tmp, _file);
        }
    }

}
