using PribeVio.Simulation;
using System;
using System.IO;
using System.Text;
using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Écrit le journal technique du village ouvert : une photo toutes les heures du
    /// jeu, qui s'ajoute à la suite dans persistentDataPath/journal/journal-technique.txt,
    /// le village est signalé en tête, et un fichier dépassé 4 Mo part dans l'ancien
    /// (journal-technique.1.txt). Rien à cliquer en partie : le fichier se lit ensuite
    /// hors du jeu, au chemin noté ici.
    ///
    /// Pas de photo pendant le rattrapage hors ligne : une par heure du jeu pendant des
    /// heures, ça noierait ce qui a vraiment été joué ; à la place, une ligne signale
    /// le début du rattrapage.
    /// </summary>
    public sealed class TechnicalLogWriter : MonoBehaviour
    {
        /// <summary>
        /// Rotation only happens when the file is already over 4 MiB (4 194 304 bytes), so it can
        /// grow by one write past this size before moving.
        /// </summary>
        private const long MaxBytes = 4 * 1024 * 1024;

        private GameBootstrap _game = null!;
        private Village? _village;
        private readonly StringBuilder _text = new StringBuilder(16 * 1024);
        /// <summary>
        /// long.MinValue never equals a real hour, so the first update after opening a village
        /// always writes a snapshot.
        /// </summary>
        private long _lastHour = long.MinValue;
        private bool _catchingUp;
        private string _path = string.Empty;

        /// <summary>Le dossier où va le journal.</summary>
        public static string Folder => Path.Combine(Application.persistentDataPath, "journal");

        public void Initialize(GameBootstrap game)
        {
            _game = game;
            _path = Path.Combine(Folder, "journal-technique.txt");
        }

        private void Update()
        {
            Village village = _game.Village;
            // Showcase mode writes nothing, not even the opening header.
            if (village == null || _game.IsShowcase) { return; }
            // A different village object, whether newly loaded or reloaded, gets a new header and
            // resets the hour counter.
            if (village != _village)
            {
                _village = village;
                _lastHour = long.MinValue;
                Write($"\n##### {DateTime.Now:yyyy-MM-dd HH:mm:ss} · village « {village.Name} » ouvert · version {Application.version}\n");
            }

            if (_game.IsCatchingUp)
            {
                // The catch-up line is written once, at the start of each catch-up period.
                if (!_catchingUp)
                {
                    Write($"--- rattrapage hors ligne en cours (jour {village.Clock.Day}) : pas de photo pendant ce temps\n");
                }

                _catchingUp = true;
                return;
            }

            _catchingUp = false;

            // One hour is 60 clock ticks, so a snapshot is written on the first update of each new
            // hour.
            long hour = village.Clock.Tick / PribeVio.Simulation.Core.GameClock.TicksPerHour;
            if (hour == _lastHour) { return; }
            _lastHour = hour;

            _text.Clear();
            TechnicalLog.AppendSnapshot(village, _text);
            Write(_text.ToString());
        }

        private void Write(string text)
        {
            try
            {
                Directory.CreateDirectory(Folder);
                var file = new FileInfo(_path);
                // Only one old file is kept: the previous journal-technique.1.txt is deleted
                // before the move.
                if (file.Exists && file.Length > MaxBytes)
                {
                    string old = Path.Combine(Folder, "journal-technique.1.txt");
                    if (File.Exists(old)) { File.Delete(old); }
                    File.Move(_path, old);
                }

                File.AppendAllText(_path, text, Encoding.UTF8);
            }
            catch (IOException error)
            {
                Debug.LogWarning("Journal technique : écriture impossible (" + error.Message + ").");
            }
        }
    }
}
