using System.Collections.Generic;
using UnityEngine;
using PribeVio.Simulation;

namespace PribeVio.Game
{
    public sealed class MusicPlayer : MonoBehaviour
    {
        // Un fondu lent ne choque jamais.
        private const float FadeSeconds = 2.5f;
        /// <summary>
        /// Silence between tracks is drawn uniformly between 15 and 45 seconds of unscaled time, so
        /// pausing the game does not stretch it.
        /// </summary>
        private const float MinSilence = 15f;
        private const float MaxSilence = 45f;

        // En pause, on couche légèrement la musique.
        private const float PausedVolume = 0.4f;

        // L'ordre correspond à Mood ; les dossiers sont sous Resources/Musique.
        private static readonly string[] Folders = { "EcranTitre", "Jour", "Nuit", "Fete", "Hiver" };

        /// <summary>
        /// The order must match Folders: each value is used as an index into Folders and into
        /// _playlists.
        /// </summary>
        private enum Mood { TitleScreen, Day, Night, Festival, Winter }

        private GameBootstrap _game;
        private readonly List<AudioClip>[] _playlists = new List<AudioClip>[Folders.Length];

        // Deux voix jumelles : l'une joue, l'autre s'efface. En se
        // croisant, elles font un vrai fondu, sans jamais de silence.
        private AudioSource _current;
        /// <summary>
        /// After each SwitchTo the two sources swap roles, so neither field always refers to the
        /// same component.
        /// </summary>
        private AudioSource _fading;
        private Mood _mood;
        private bool _started;

        private AudioClip _lastClip;
        private float _nextTrackAt;
        /// <summary>
        /// True while the new current clip is loading; the idle-silence branch is skipped until it
        /// loads or fails.
        /// </summary>
        private bool _waitingForLoad;

        public void Initialize(GameBootstrap game)
        {
            _game = game;
            for (var i = 0; i < Folders.Length; i++)
            {
                _playlists[i] = new List<AudioClip>(Resources.LoadAll<AudioClip>("Musique/" + Folders[i]));
            }

            // La musique des fêtes s'entend aussi le jour.
            _playlists[(int)Mood.Day].AddRange(_playlists[(int)Mood.Festival]);

            _current = CreateSource();
            _fading = CreateSource();
        }

        private AudioSource CreateSource()
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.volume = 0f;
            return source;
        }

        private void Update()
        {
            var mood = CurrentMood();

            if (!_started)
            {
                _started = true;
                _mood = mood;
                SwitchTo(PickClip(mood));
            }
            else if (mood != _mood)
            {
                // Le jour et la nuit se confondent dans la même
                // playlist : changer d'heure ne coupe pas le morceau.
                var bothDayOrNight = IsDayOrNight(_mood) && IsDayOrNight(mood);
                // The mood is updated even when the track keeps playing, so a later festival or
                // winter change is compared against the real hour.
                _mood = mood;
                if (!bothDayOrNight)
                {
                    SwitchTo(PickClip(mood));
                }
            }
            else if (_waitingForLoad)
            {
                // WebGL charge les morceaux de façon asynchrone.
                if (_current.clip.loadState == AudioDataLoadState.Loaded)
                {
                    _waitingForLoad = false;
                    _current.Play();
                }
                else if (_current.clip.loadState == AudioDataLoadState.Failed)
                {
                    // A failed load leaves the current source silent and not playing; the next
                    // frame then starts a silence before another pick.
                    _waitingForLoad = false;
                }
            }
            else if (!_current.isPlaying)
            {
                // Le silence entre deux morceaux se tire à l'avance :
                // il ne doit pas recommencer sur chaque image.
                if (_nextTrackAt < 0f)
                {
                    // A negative _nextTrackAt means no silence has been drawn yet; SwitchTo resets
                    // it to -1.
                    _nextTrackAt = Time.unscaledTime + Random.Range(MinSilence, MaxSilence);
                }
                else if (Time.unscaledTime >= _nextTrackAt)
                {
                    SwitchTo(PickClip(mood));
                }
            }

            // Example: music volume 0.8 while paused gives a target of 0.32.
            var target = GameSettings.MusicVolume * (_game.IsPaused ? PausedVolume : 1f);
            // The step covers the full 0 to 1 range in FadeSeconds; a partial change takes
            // proportionally less time.
            var step = Time.unscaledDeltaTime / FadeSeconds;
            _current.volume = Mathf.MoveTowards(_current.volume, target, step);
            _fading.volume = Mathf.MoveTowards(_fading.volume, 0f, step);

            // The fading source is stopped only once silent, so it can be reused on the next
            // switch without a click.
            if (_fading.isPlaying && _fading.volume <= 0f)
            {
                _fading.Stop();
            }
        }

        private Mood CurrentMood()
        {
            // L'écran d'accueil ne représente aucun village : c'est
            // lui qui impose la musique, pas la saison simulée.
            if (_game.IsShowcase)
            {
                return Mood.TitleScreen;
            }

            var village = _game.Village;
            // Order sets priority: a festival beats winter, and winter beats the time of day.
            if (village.Festival.IsActive)
            {
                return Mood.Festival;
            }
            if (village.Season == Season.Winter)
            {
                return Mood.Winter;
            }
            if (!village.Settings.IsNight(village.Clock.HourOfDay))
            {
                return Mood.Day;
            }
            return Mood.Night;
        }

        private static bool IsDayOrNight(Mood mood)
        {
            return mood == Mood.Day || mood == Mood.Night;
        }

        private AudioClip PickClip(Mood mood)
        {
            var playlist = _playlists[(int)mood];

            // Un dossier vide retombe sur le jour : mieux vaut un
            // morceau d'ambiance que rien du tout.
            if (playlist.Count == 0)
            {
                playlist = _playlists[(int)Mood.Day];
            }
            if (playlist.Count == 0)
            {
                return null;
            }

            var index = Random.Range(0, playlist.Count);
            // With more than one clip, the last clip played is skipped by taking the next index,
            // wrapping to 0 at the end.
            if (playlist.Count > 1 && playlist[index] == _lastClip)
            {
                index = (index + 1) % playlist.Count;
            }
            return playlist[index];
        }

        private void SwitchTo(AudioClip clip)
        {
            // Reset even when no clip is found, so the idle branch draws a fresh silence instead
            // of retrying every frame.
            _nextTrackAt = -1f;
            if (clip == null)
            {
                return;
            }

            var fading = _current;
            _current = _fading;
            _fading = fading;
            _current.clip = clip;
            // Only the title screen loops; other moods end the track and go through the silence.
            _current.loop = _mood == Mood.TitleScreen;
            _current.volume = 0f;
            _lastClip = clip;

            if (clip.loadState == AudioDataLoadState.Loaded)
            {
                _waitingForLoad = false;
                _current.Play();
            }
            else
            {
                _waitingForLoad = true;
                clip.LoadAudioData();
            }
        }
    }
}
