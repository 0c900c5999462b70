/*
 * Stores player preferences in PlayerPrefs under fixed keys, each with a default that applies when
 * nothing has been stored yet. Volume and detail setters clamp their values before storing them.
 * Detail level, compact top bar, build bar and all-labels are read from PlayerPrefs once, then
 * kept in static fields. Their setters update both the field and PlayerPrefs, so later reads see
 * the new value at once. IsPhone estimates the physical screen size; Save writes the pending
 * preferences to storage.
 */
using UnityEngine;

namespace PribeVio.Game
{
    public static class GameSettings
    {
        /// <summary>
        /// These strings are the stored PlayerPrefs names; changing one makes the setting fall back
        /// to its default.
        /// </summary>
        private const string MusicKey = "volume.music";
        private const string EffectsKey = "volume.effects";
        private const string LeftHandedKey = "player.leftHanded";
        private const string ConstantDaylightKey = "player.constantDaylight";
        private const string DetailKey = "player.details";
        private const string SnowfallKey = "player.neige";
        private const string AdviceKey = "player.conseils";
        private const string FrontierKey = "player.frontiere";
        private const string CompactTopBarKey = "ui.barreCompacte";
        private const string BuildBarKey = "ui.barreConstruction";
        private const string AllLabelsKey = "ui.etiquettesToutes";

        // Constant pendant toute l'exécution, donc la résolution ne change pas :
        // le mettre en cache évite de la relire à chaque image.
        private static int _detailLevel = -1;
        /// <summary>
        /// -1 means not yet read; after the first read these hold 0 or 1, or 0 to 2 for the build
        /// bar.
        /// </summary>
        private static int _compactTopBar = -1;
        private static int _buildBar = -1;
        private static int _allLabels = -1;

        public static float MusicVolume
        {
            // Returns 0.7 if nothing is stored; the getter does not clamp, only the setter does.
            get => PlayerPrefs.GetFloat(MusicKey, 0.7f);
            // Setting 1.5 stores 1, and setting -0.2 stores 0.
            set => PlayerPrefs.SetFloat(MusicKey, Mathf.Clamp01(value));
        }

        public static float EffectsVolume
        {
            get => PlayerPrefs.GetFloat(EffectsKey, 0.8f);
            set => PlayerPrefs.SetFloat(EffectsKey, Mathf.Clamp01(value));
        }

        public static bool LeftHanded
        {
            // Only a stored 1 reads as true, so any other number reads as false.
            get => PlayerPrefs.GetInt(LeftHandedKey, 0) == 1;
            set => PlayerPrefs.SetInt(LeftHandedKey, value ? 1 : 0);
        }

        public static bool ConstantDaylight
        {
            get => PlayerPrefs.GetInt(ConstantDaylightKey, 0) == 1;
            set => PlayerPrefs.SetInt(ConstantDaylightKey, value ? 1 : 0);
        }

        /// <summary>0 le plus léger, 2 le plus détaillé.</summary>
        public static int DetailLevel
        {
            get
            {
                // Read once with a default of 1; a stored 5 comes back as 2.
                if (_detailLevel < 0) _detailLevel = Mathf.Clamp(PlayerPrefs.GetInt(DetailKey, 1), 0, 2);
                return _detailLevel;
            }
            set
            {
                _detailLevel = Mathf.Clamp(value, 0, 2);
                PlayerPrefs.SetInt(DetailKey, _detailLevel);
            }
        }

        public static bool ShowSnowfall
        {
            // Snowfall, advice and frontier default to on, unlike the other boolean settings here.
            get => PlayerPrefs.GetInt(SnowfallKey, 1) == 1;
            set => PlayerPrefs.SetInt(SnowfallKey, value ? 1 : 0);
        }

        public static bool AdviceEnabled
        {
            get => PlayerPrefs.GetInt(AdviceKey, 1) == 1;
            set => PlayerPrefs.SetInt(AdviceKey, value ? 1 : 0);
        }

        public static bool BuilderFrontierOnMap
        {
            get => PlayerPrefs.GetInt(FrontierKey, 1) == 1;
            set => PlayerPrefs.SetInt(FrontierKey, value ? 1 : 0);
        }

        /// <summary>
        /// Téléphone, téléphone « phablette », tablette ou écran de bureau.
        /// <c>dpi</c> renvoie 0 si Unity ne connaît pas la densité : on reste prudent
        /// pour les tablettes, quitte à laisser un téléphone exceptionnel en grand.
        /// </summary>
        public static bool IsPhone
        {
            get
            {
                // Desktop, or a device whose density Unity reports as 0 or less, never counts as a
                // phone.
                if (!Application.isMobilePlatform || Screen.dpi <= 0) return false;
                // The shorter side in inches: for example, 1080 px at 400 dpi gives 2.7, which is
                // a phone, while 1536 px at 264 dpi gives about 5.8, which is not.
                var inches = Mathf.Min(Screen.width, Screen.height) / Screen.dpi;
                return inches < 3.6f;
            }
        }

        /// <summary>
        /// La barre du haut garde ses effectifs et ses châteaux derrière des boutons.
        /// S'active tout seul sur téléphone, pour y voir le village plutôt que son toit.
        /// </summary>
        public static bool CompactTopBar
        {
            get
            {
                if (_compactTopBar < 0)
                    _compactTopBar = PlayerPrefs.GetInt(CompactTopBarKey, IsPhone ? 1 : 0) == 1 ? 1 : 0;
                return _compactTopBar == 1;
            }
            set
            {
                _compactTopBar = value ? 1 : 0;
                PlayerPrefs.SetInt(CompactTopBarKey, _compactTopBar);
            }
        }

        public static BuildBarStyle BuildBar
        {
            get
            {
                if (_buildBar < 0)
                    _buildBar = Mathf.Clamp(PlayerPrefs.GetInt(BuildBarKey, IsPhone ? 1 : 0), 0, 2);
                return (BuildBarStyle)_buildBar;
            }
            set
            {
                // An enum value outside 0 to 2 is clamped before it is cached and stored.
                _buildBar = Mathf.Clamp((int)value, 0, 2);
                PlayerPrefs.SetInt(BuildBarKey, _buildBar);
            }
        }

        public static bool AllBuildingLabels
        {
            get
            {
                if (_allLabels < 0) _allLabels = PlayerPrefs.GetInt(AllLabelsKey, 0) == 1 ? 1 : 0;
                return _allLabels == 1;
            }
            set
            {
                _allLabels = value ? 1 : 0;
                PlayerPrefs.SetInt(AllLabelsKey, _allLabels);
            }
        }

        /// <summary>
        /// The setters only write PlayerPrefs in memory; Save writes those pending values to
        /// storage.
        /// </summary>
        public static void Save() => PlayerPrefs.Save();
    }
}
