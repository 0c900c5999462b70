using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using PribeVio.Simulation;
using UnityEngine;
using UnityEngine.Networking;

namespace PribeVio.Game
{
    /// <summary>
    /// The sound effects (bruitages), fired by name. Every event has a list of
    /// sounds, one of which is picked each time it plays, plus ambient loops
    /// for the birds, the crickets, the wind and the fire.
    ///
    /// The settings come from the file kept from the last launch, or else from the
    /// one shipped with the game; the server may send newer settings and sounds,
    /// which are kept on the device.
    /// </summary>
    public sealed class SfxPlayer : MonoBehaviour
    {
        public const string Click = "Clic";
        public const string Open = "Ouverture";
        public const string Close = "Fermeture";
        public const string Refusal = "Refus";
        public const string WheelTick = "RoueTic";
        public const string WheelWon = "RoueGagnee";
        public const string Place = "Pose";
        public const string Hammer = "Chantier";
        public const string Axe = "Hache";
        public const string Pickaxe = "Pioche";
        public const string Hunt = "Chasse";
        public const string Gather = "Cueillette";

        private const string Workshop = "Atelier";
        private const string Birds = "Ambiances/Oiseaux";
        private const string Crickets = "Ambiances/Grillons";
        private const string Wind = "Ambiances/Vent";
        private const string Fire = "Ambiances/Feu";

        private const string ConfigPath = "Bruitages/bruitages";
        private const string SoundsFolder = "Bruitages/Sons/";
        private const string ServerPath = "/api/bruitages";
        private const int TimeoutSeconds = 10;

        /// <summary>The one player, for systems that play a sound somewhere.</summary>
        private static SfxPlayer _instance;

        /// <summary>Mettre un son en route.</summary>
        public static void Play(string name)
        {
            if (_instance != null) _instance.PlayClip(name, 1f, 0f);
        }

        /// <summary>
        /// Mettre un son en route quelque part dans le village : plus fort s'il est
        /// tout près de l'écran, presque pas s'il est loin de ce qu'on regarde.
        /// </summary>
        public static void PlayAt(string name, Vector3 position)
        {
            if (_instance == null) return;
            var camera = Camera.main;
            if (camera == null) return;
            float pan;
            float loud = _instance.Attenuation(camera, position, HalfDistance, out pan);
            // Sounds nearly inaudible are skipped rather than taking up a voice.
            if (loud > 0.02f) _instance.PlayClip(name, loud * _instance.WorldVolume(), pan);
        }

        private readonly Dictionary<string, Entry> _entries = new Dictionary<string, Entry>();
        private readonly Dictionary<string, string> _workshopKeys = new Dictionary<string, string>();
        private readonly AudioSource[] _voices = new AudioSource[Voices];
        private int _revision = -1;
        private static string CacheFolder => Path.Combine(Application.persistentDataPath, "bruitages");
        private static string CachedConfigPath => Path.Combine(CacheFolder, "bruitages.json");

        private GameBootstrap _game;
        private SeasonLook _season;
        /// <summary>Le contrôle pressé à l'image précédente : un clic par pression.</summary>
        private int _lastHotControl;

        public void Initialize(GameBootstrap game, SeasonLook season)
        {
            _game = game;
            _season = season;
            // Set before anything plays, so the static Play methods reach this player; OnDestroy
            // clears it only if it still points here.
            _instance = this;

            // A few voices for the one-off sounds: a new one is skipped while all are busy.
            for (int i = 0; i < Voices; i++) _voices[i] = CreateSource(false);

            // The ambient loops: the birds of the days, the crickets of the nights,
            // the wind of the winter, the fire of the campfires.
            _birds = CreateSource(true);
            _crickets = CreateSource(true);
            _wind = CreateSource(true);
            _fire = CreateSource(true);

            // The settings of the last launch, or the ones shipped with the game if
            // there are none yet; then the ones of the server, which get new sounds.
            if (!ApplyConfig(ReadCachedConfig()))
                ApplyConfig(Resources.Load<TextAsset>(ConfigPath)?.text);
            Popups.Opened += OnPopupOpened;
            game.EventRaised += OnEvent;
            // The server is asked after the local settings are applied, so sounds work at once
            // while the request runs.
            StartCoroutine(RefreshFromServer());
        }

        private void OnDestroy()
        {
            Popups.Opened -= OnPopupOpened;
            if (_game != null) _game.EventRaised -= OnEvent;
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// The settings kept from the last launch, or null the first time (nothing
        /// was saved yet) or if the file cannot be read.
        /// </summary>
        private static string ReadCachedConfig()
        {
            try
            {
                return File.Exists(CachedConfigPath) ? File.ReadAllText(CachedConfigPath) : null;
            }
            catch (IOException)
            {
                return null;
            }
        }

        /// <summary>
        /// Apply a settings file (bruitages.json), replacing the sounds known so far.
        /// False if the file cannot be read or holds no events.
        /// </summary>
        private bool ApplyConfig(string json)
        {
            if (string.IsNullOrEmpty(json)) return false;
            Dictionary<string, object> root;
            try
            {
                root = MiniJson.Parse(json) as Dictionary<string, object>;
            }
            catch (FormatException e)
            {
                Debug.LogWarning("Bruitages : réglage illisible (" + e.Message + ").");
                return false;
            }
            // A file without an "evenements" object is refused whole, and the sounds known so far
            // are kept.
            if (root == null || !(root.TryGetValue("evenements", out var eventsRaw) && eventsRaw is Dictionary<string, object> events))
                return false;
            Dictionary<string, object> downloads =
                root.TryGetValue("telechargements", out var downloadsRaw) ? downloadsRaw as Dictionary<string, object> : null;
            // A missing or non-numeric revision counts as 0; JSON numbers arrive as double.
            _revision = root.TryGetValue("revision", out var revision) && revision is double r ? (int)r : 0;

            _entries.Clear();
            _workshopKeys.Clear();
            foreach (var pair in events)
            {
                var entry = new Entry();
                if (pair.Value is Dictionary<string, object> item)
                {
                    // "aucun" keeps the event known but with no clips, so PlayClip stays silent
                    // for it rather than falling back to anything.
                    bool silenced = item.TryGetValue("aucun", out var none) && none is bool b && b;
                    entry.SameAsWorkshop = item.TryGetValue("commeAtelier", out var same) && same is bool s && s;
                    if (item.TryGetValue("volume", out var volume) && volume is double v)
                        entry.Volume = Mathf.Clamp01((float)v);
                    if (!silenced && item.TryGetValue("sons", out var soundList) && soundList is List<object> names)
                        foreach (var id in names)
                            if (id is string sound) AddClip(pair.Key, entry, sound, downloads);
                }
                // Every event key gets an entry even if its value is not an object, with the
                // default volume of 1 and no clips.
                _entries[pair.Key] = entry;
            }
            SetLoop(_birds, Birds);
            SetLoop(_crickets, Crickets);
            SetLoop(_wind, Wind);
            SetLoop(_fire, Fire);
            return true;
        }

        /// <summary>
        /// One sound: taken from the ones shipped with the game if the file is
        /// there, otherwise downloaded earlier from the server.
        /// </summary>
        private void AddClip(string eventKey, Entry entry, string id, Dictionary<string, object> downloads)
        {
            int dot = id.LastIndexOf('.');
            // The extension is cut only when the last dot comes after the last slash, so
            // "Chasse/arc.ogg" loads "Chasse/arc" while a dot in a folder name is kept, as
            // Resources names carry no extension.
            var bundled = Resources.Load<AudioClip>(SoundsFolder + (dot > id.LastIndexOf('/') ? id.Substring(0, dot) : id));
            if (bundled != null)
            {
                entry.Clips.Add(bundled);
                return;
            }

            // A downloaded sound is used only if the file for this exact hash is on the device; a
            // sound listed in the settings but never fetched is just reported.
            if (downloads != null && downloads.TryGetValue(id, out var hash) && hash is string wanted && File.Exists(DownloadPath(id, wanted)))
                StartCoroutine(LoadDownloaded(entry, eventKey, DownloadPath(id, wanted)));
            else
                Debug.LogWarning($"Bruitages : son introuvable pour « {eventKey} » : {id}");
        }

        /// <summary>Le fichier gardé pour un son téléchargé ; le signe d'empreinte fait partie de son nom.</summary>
        private static string DownloadPath(string id, string hash)
        {
            int slash = id.IndexOf('/');
            return Path.Combine(CacheFolder, "sons", id.Substring(0, slash), hash + "-" + id.Substring(slash + 1));
        }

        private static AudioType TypeOf(string path)
        {
            switch (Path.GetExtension(path).ToLowerInvariant())
            {
                case ".ogg": return AudioType.OGGVORBIS;
                case ".wav": return AudioType.WAV;
                default: return AudioType.MPEG;
            }
        }

        private IEnumerator LoadDownloaded(Entry entry, string eventKey, string path)
        {
            using var request = UnityWebRequestMultimedia.GetAudioClip("file://" + path, TypeOf(path));
            yield return request.SendWebRequest();
            if (request.result != UnityWebRequest.Result.Success)
            {
                Debug.LogWarning($"Bruitages : son téléchargé illisible pour « {eventKey} » : {path}");
                yield break;
            }

            var clip = DownloadHandlerAudioClip.GetContent(request);
            // The settings may have been reread meanwhile: this clip has to belong
            // to the list it was fetched for.
            if (clip == null || !_entries.TryGetValue(eventKey, out var current) || current != entry) yield break;
            entry.Clips.Add(clip);
            // A loop whose first clip arrives late gets it assigned here; SetLoop leaves a loop
            // already playing one of its own clips alone.
            if (eventKey == Birds) SetLoop(_birds, Birds);
            else if (eventKey == Crickets) SetLoop(_crickets, Crickets);
            else if (eventKey == Wind) SetLoop(_wind, Wind);
            else if (eventKey == Fire) SetLoop(_fire, Fire);
        }

        /// <summary>
        /// At launch: the current settings, and the sounds asked for that have not
        /// been downloaded before. Silence if the server (or the network) is not there.
        /// </summary>
        private IEnumerator RefreshFromServer()
        {
            string json;
            using (var request = UnityWebRequest.Get(ServerClient.BaseUrl + ServerPath))
            {
                request.timeout = TimeoutSeconds;
                yield return request.SendWebRequest();
                if (request.result != UnityWebRequest.Result.Success) yield break;
                json = request.downloadHandler.text;
            }

            Dictionary<string, object> root;
            try
            {
                root = MiniJson.Parse(json) as Dictionary<string, object>;
            }
            catch (FormatException)
            {
                yield break;
            }
            if (root == null) yield break;

            if (root.TryGetValue("telechargements", out var wantedRaw) && wantedRaw is Dictionary<string, object> wanted)
                foreach (var pair in wanted)
                    if (pair.Value is string hash && pair.Key.IndexOf('/') > 0 && !pair.Key.Contains("..")
                        && hash.IndexOfAny(Path.GetInvalidFileNameChars()) < 0)
                    {
                        string path = DownloadPath(pair.Key, hash);
                        if (File.Exists(path)) continue;
                        Directory.CreateDirectory(Path.GetDirectoryName(path));
                        int slash = pair.Key.IndexOf('/');
                        string address = ServerClient.BaseUrl + "/api/bruitages/sons/"
                                         + UnityWebRequest.EscapeURL(pair.Key.Substring(0, slash)) + "/"
                                         + UnityWebRequest.EscapeURL(pair.Key.Substring(slash + 1));
                        using (var fileRequest = new UnityWebRequest(address, UnityWebRequest.kHttpVerbGET)
                        {
                            downloadHandler = new DownloadHandlerFile(path + ".part") { removeFileOnAbort = true },
                            timeout = 60,
                        })
                        {
                            yield return fileRequest.SendWebRequest();
                            if (fileRequest.result != UnityWebRequest.Result.Success)
                            {
                                Debug.LogWarning($"Bruitages : téléchargement raté ({fileRequest.error}) : {pair.Key}");
                                yield break;
                            }
                        }
                        // The finished file replaces any older one only once complete, so an
                        // interrupted download never leaves a half-written sound under the final
                        // name; a failed download ends the whole refresh, so the settings are not
                        // saved nor applied that time.
                        File.Delete(path);
                        File.Move(path + ".part", path);
                    }

            int revision = root.TryGetValue("revision", out var r) && r is double n ? (int)n : 0;
            // The revision only counts when the file is already on the device: a first launch
            // always writes and applies the server settings, even if the revision matches the
            // shipped one.
            if (revision == _revision && File.Exists(CachedConfigPath)) yield break;

            // Keep the main file on the device for the next launch, and apply it at once.
            try
            {
                Directory.CreateDirectory(CacheFolder);
                File.WriteAllText(CachedConfigPath, json);
            }
            catch (IOException e)
            {
                Debug.LogWarning("Bruitages : réglage pas gardé sur l'appareil (" + e.Message + ").");
            }
            ApplyConfig(json);
        }

        /// <summary>The set of sounds of one workshop, falling back on the common workshop one.</summary>
        public static string WorkshopSound(string buildingId)
        {
            if (_instance == null) return Workshop;
            if (!_instance._workshopKeys.TryGetValue(buildingId, out var key))
            {
                key = "Atelier/" + buildingId;
                // Resolved once per building and cached; the cache is emptied whenever settings
                // are applied, so a new settings file is taken into account.
                if (!_instance._entries.TryGetValue(key, out var entry) || entry.SameAsWorkshop) key = Workshop;
                _instance._workshopKeys.Add(buildingId, key);
            }
            return key;
        }

        /// <summary>Pausing the game turns the sounds down.</summary>
        private float WorldVolume()
        {
            return _game.IsPaused ? PausedVolume : 1f;
        }

        /// <summary>
        /// How loud something should sound, from its distance to the camera; quieter
        /// when it is off screen. The side comes from where it lies to the camera's right or left.
        /// </summary>
        private float Attenuation(Camera camera, Vector3 position, float half, out float pan)
        {
            Vector3 offset = position - camera.transform.position;
            float distance = offset.magnitude;
            float far = distance / half;
            // Volume halves at the half distance and falls off with its square: at 16 units
            // loudness is 0.5, at 32 it is 0.2.
            float loud = 1f / (1f + far * far);
            Vector3 onScreen = camera.WorldToViewportPoint(position);
            // A margin of 0.15 on each side keeps sounds just past the screen edge at full level;
            // z above 0 excludes points behind the camera.
            bool seen = onScreen.z > 0f && onScreen.x > -0.15f && onScreen.x < 1.15f
                        && onScreen.y > -0.15f && onScreen.y < 1.15f;
            if (!seen) loud *= 0.3f;
            // Pan is how far the direction points along the camera's right, scaled and clamped to
            // ±0.7 so nothing plays from one speaker only; a point on the camera gets 0.
            pan = distance > 0.01f ? Mathf.Clamp(Vector3.Dot(offset / distance, camera.transform.right) * 0.7f, -0.7f, 0.7f)
                                   : 0f;
            return loud;
        }

        /// <summary>
        /// One sound, at a volume and to the side; skipped if the same event played
        /// just before or no voice is free.
        /// </summary>
        private void PlayClip(string name, float volume, float pan)
        {
            if (!_entries.TryGetValue(name, out var entry) || entry.Clips.Count == 0) return;

            float loud = volume * entry.Volume * GameSettings.EffectsVolume;
            if (loud <= 0f) return;

            float now = Time.unscaledTime;
            // Two plays of the same event within 0.07 s are merged into one, so a burst of events
            // does not stack the same sound.
            if (entry.LastPlayed >= 0f && now - entry.LastPlayed < MinInterval) return;

            AudioSource chosen = null;
            for (int i = 0; i < Voices; i++)
                if (!_voices[i].isPlaying) { chosen = _voices[i]; break; }
            // With all twelve voices busy the sound is dropped rather than cutting another one
            // short.
            if (chosen == null) return;

            int index = UnityEngine.Random.Range(0, entry.Clips.Count);
            // Moving to the next index avoids the same clip twice in a row when there is a choice.
            if (entry.Clips.Count > 1 && index == entry.LastIndex) index = (index + 1) % entry.Clips.Count;
            entry.LastIndex = index;
            entry.LastPlayed = now;

            chosen.clip = entry.Clips[index];
            // The product of volumes can exceed 1 only if the settings or caller allow it; the
            // source takes at most 1.
            chosen.volume = Mathf.Clamp01(loud);
            chosen.panStereo = pan;
            // A little of pitch, so a sound played often does not sound identical twice.
            chosen.pitch = UnityEngine.Random.Range(0.94f, 1.06f);
            chosen.Play();
        }

        private const int Voices = 12;
        private const float MinInterval = 0.07f;
        private const float HalfDistance = 16f;
        private const float FireHalfDistance = 9f;
        private const float AmbienceFadeSeconds = 3f;
        private const float PausedVolume = 0.5f;

        private AudioSource _birds;
        private AudioSource _crickets;
        private AudioSource _wind;
        private AudioSource _fire;

        private AudioSource CreateSource(bool loop)
        {
            var source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.spatialBlend = 0f;
            source.loop = loop;
            source.volume = 0f;
            return source;
        }

        private void SetLoop(AudioSource source, string name)
        {
            bool known = _entries.TryGetValue(name, out var entry) && entry.Clips.Count > 0;
            // A sound coming in later must not restart the one already going.
            if (known && source.clip != null && entry.Clips.Contains(source.clip)) return;
            source.Stop();
            source.clip = known ? entry.Clips[UnityEngine.Random.Range(0, entry.Clips.Count)] : null;
        }

        /// <summary>
        /// Moves the volume of a loop toward a level; starts it at a random point when
        /// it becomes heard and stops it once silent.
        /// </summary>
        private static void Fade(AudioSource source, float target)
        {
            if (source.clip == null) return;
            // The volume moves by at most one full step over three seconds, both when fading in
            // and out.
            source.volume = Mathf.MoveTowards(source.volume, target, Time.unscaledDeltaTime / AmbienceFadeSeconds);
            if (source.volume > 0.001f && !source.isPlaying)
            {
                // Starting at a random point in the first 90% keeps repeated loops from always
                // beginning the same way.
                source.time = UnityEngine.Random.Range(0f, source.clip.length * 0.9f);
                source.Play();
            }
            else if (source.volume <= 0.001f && source.isPlaying)
            {
                source.Stop();
            }
        }

        private float LoopVolume(string name) => _entries.TryGetValue(name, out var entry) ? entry.Volume : 0f;

        /// <summary>A click when a control is pressed, then the ambient loops.</summary>
        private void Update()
        {
            int hotControl = GUIUtility.hotControl;
            // Clicks only on the change from no pressed control to one, so holding a button sounds
            // once.
            if (hotControl != 0 && _lastHotControl == 0) Play(Click);
            _lastHotControl = hotControl;
            UpdateAmbiences();
        }

        private void UpdateAmbiences()
        {
            var village = _game.Village;
            float level = GameSettings.EffectsVolume * WorldVolume();

            bool winter = village.IsWinter;
            bool night = village.Settings.IsNight(village.Clock.HourOfDay);
            float snow = _season != null ? _season.Snowfall : 0f;

            // Birds are quieter in winter and silent at night; crickets only sing on nights out of
            // winter.
            float birds = night ? 0f : (winter ? 0.25f : 1f);
            float crickets = (night && !winter) ? 0.8f : 0f;
            // Wind is always present in winter, rising from 0.45 to 1 as the snowfall grows,
            // assuming the snowfall stays within 0 to 1.
            float wind = winter ? 0.45f + 0.55f * snow : 0f;

            Fade(_birds, birds * level * LoopVolume(Birds));
            Fade(_crickets, crickets * level * LoopVolume(Crickets));
            Fade(_wind, wind * level * LoopVolume(Wind));

            float fire = FireLevel(village, out float fireSide);
            // The fire is doubled because the attenuation from a campfire is usually well below 1;
            // Fade's source volume still caps at 1.
            Fade(_fire, fire * level * LoopVolume(Fire) * 2f);
            _fire.panStereo = fireSide;
        }

        /// <summary>
        /// How loud the campfires are heard right now: the loudest one, and from
        /// where. Silent when none is lit.
        /// </summary>
        private float FireLevel(Village village, out float pan)
        {
            pan = 0f;
            var camera = Camera.main;
            if (camera == null) return 0f;

            float loudest = 0f;
            foreach (var building in village.Buildings)
            {
                // Only lit campfires count; the nearest or most visible one sets both the level
                // and the side.
                if (!building.IsLit || building.Def.Id != "campfire") continue;
                float loud = Attenuation(camera, WorldSpace.FootprintCenter(building, 0.3f), FireHalfDistance, out float side);
                if (loud > loudest) { loudest = loud; pan = side; }
            }
            return loudest;
        }

        /// <summary>Le son d'un menu qui s'ouvre.</summary>
        private void OnPopupOpened(object window)
        {
            Play(Open);
        }

        /// <summary>What happened, heard somewhere in the village.</summary>
        private void OnEvent(SimulationEvent e)
        {
            // Nothing is heard while showcasing or catching up on the history.
            if (_game.IsShowcase || _game.IsCatchingUp) return;
            switch (e.Type)
            {
                case SimulationEventType.BuildingPlaced: Play(Place); break;
                case SimulationEventType.BuildingCompleted: PlayAtBuilding("Termine", e.SubjectId, alwaysHeard: true); break;
                case SimulationEventType.BuildingUpgraded: PlayAtBuilding("Amelioration", e.SubjectId, alwaysHeard: true); break;
                case SimulationEventType.BuildingDemolished: Play("Demolition"); break;
                case SimulationEventType.PathBuilt: PlayAtBuilding("Chemin", e.SubjectId, false); break;
                case SimulationEventType.ResearchCompleted: Play("RechercheFinie"); break;
                case SimulationEventType.AgeAdvanced: Play("NouvelAge"); break;
                case SimulationEventType.MimoBorn: Play("Naissance"); break;
                case SimulationEventType.FestivalStarted: Play("Fete"); break;
                case SimulationEventType.HeartSent: Play("Coeur"); break;
                case SimulationEventType.BecameFriends: Play("Amitie"); break;
                case SimulationEventType.BecameCouple: Play("Couple"); break;
                case SimulationEventType.TutorialCompleted: Play("ArbreDeVie"); break;
                case SimulationEventType.SeasonStarted: Play("Saison"); break;
                case SimulationEventType.WinterSoon: Play("HiverProche"); break;
                case SimulationEventType.FoodShortage: Play("Disette"); break;
                case SimulationEventType.CropsFrozen: Play("Gel"); break;
            }
        }

        /// <summary>A construction sound heard from where its building stands.</summary>
        private void PlayAtBuilding(string name, int buildingId, bool alwaysHeard)
        {
            if (!_game.Village.TryGetBuilding(buildingId, out var building))
            {
                // A building no longer found is still heard, centred and at a fixed level.
                PlayClip(name, 0.6f, 0f);
                return;
            }
            var camera = Camera.main;
            if (camera == null) return;
            float loud = Attenuation(camera, WorldSpace.FootprintCenter(building, 0.5f), HalfDistance, out float pan);
            // A construction finished or a building upgraded is worth hearing from anywhere.
            if (alwaysHeard) loud = Mathf.Max(loud, 0.35f);
            // Below 0.02 the sound is not worth a voice.
            if (loud > 0.02f) PlayClip(name, loud, pan);
        }

        /// <summary>A family of sounds, as the settings file describes it.</summary>
        private sealed class Entry
        {
            public bool SameAsWorkshop;
            public readonly List<AudioClip> Clips = new List<AudioClip>();
            public float Volume = 1f;
            public int LastIndex = -1;
            public float LastPlayed = -1f;
        }
    }
}
