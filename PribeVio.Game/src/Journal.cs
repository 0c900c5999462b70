using System.Collections.Generic;
using System.IO;
using System.Text;

namespace PribeVio.Game
{
    /// <summary>Carnet de bord daté du village : tout ce qui arrive, dix jours de file pour ne rien noyer.</summary>
    public sealed class Journal
    {
        /// <summary>Nombre de jours de jeu gardés dans le carnet.</summary>
        public const int Days = 10;

        public struct Entry
        {
            /// <summary>Jour de jeu où l'entrée a eu lieu (jour 1 pour le premier de la partie).</summary>
            public int Day;
            public string Text;
        }

        const int MaxEntries = 500;
        const long TicksPerDay = 1440;
        readonly List<Entry> _entries = new List<Entry>();

        public IReadOnlyList<Entry> Entries
        {
            get { return _entries; }
        }

        public void Add(long tick, string text)
        {
            // A day is 1440 ticks, one per game minute, and the day number starts at 1. For
            // example, tick 1500 is day 2 at 00h60 → "01h00".
            int day = (int)(tick / TicksPerDay) + 1;
            int minute = (int)(tick % TicksPerDay);
            _entries.Add(new Entry { Day = day, Text = $"{minute / 60:00}h{minute % 60:00}  {text}" });
            int drop = 0;
            // This drops the oldest entries from the front while they are older than Days or the
            // list is over MaxEntries. It relies on entries being added in time order.
            while (drop < _entries.Count && (_entries[drop].Day <= day - Days || _entries.Count - drop > MaxEntries))
                drop++;
            if (drop > 0)
                _entries.RemoveRange(0, drop);
        }

        /// <summary>Une ligne par entrée : le jour, une tabulation, puis le texte jusqu'à la fin de ligne.</summary>
        public void Save(string path)
        {
            StringBuilder text = new StringBuilder();
            for (int i = 0; i < _entries.Count; i++)
                text.Append(_entries[i].Day).Append('\t').Append(_entries[i].Text.Replace('\n', ' ')).Append('\n');
            // The file is written to a temporary file and then moved, so a crash while writing
            // leaves the old file whole.
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, text.ToString(), Encoding.UTF8);
            if (File.Exists(path))
                File.Delete(path);
            File.Move(temporary, path);
        }

        public void Load(string path)
        {
            _entries.Clear();
            if (!File.Exists(path))
                return;
            try
            {
                foreach (string line in File.ReadAllLines(path, Encoding.UTF8))
                {
                    // Lines with no tab, a tab in first place, or a non-numeric day are skipped.
                    int tab = line.IndexOf('\t');
                    if (tab > 0 && int.TryParse(line.Substring(0, tab), out int day))
                        _entries.Add(new Entry { Day = day, Text = line.Substring(tab + 1) });
                }
            }
            catch (IOException)
            {
                // A read error leaves an empty logbook rather than a partial one.
                _entries.Clear();
            }
        }
    }
}
