/*
 * Runs a full-screen prize wheel for a found gift, with the game speed set to zero while it is
 * open. Open picks the wheel and saves the current speed. While Waiting, Update follows the
 * pointer drag, and a fast enough release calls Launch. Launch asks the village to open the gift,
 * so the prize is fixed before the wheel moves, then plans an ease-out spin that ends inside that
 * prize's segment. OnGUI lays the wheel out each frame and writes the centre and radius that the
 * gesture code reads back. Close restores the speed, and announces and saves when a prize was
 * claimed.
 */
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using UnityEngine;
using UnityEngine.InputSystem;

namespace PribeVio.Game
{
    // La roue des cadeaux : les cadeaux trouvés s'ouvrent sur une grosse roue,
    // à glisser-lâcher du doigt ou de la souris. Le lot gagné est tiré au
    // lâcher, avant que la roue ne tourne ; la roue s'arrête ensuite dessus.
    public sealed class GiftWheelView : MonoBehaviour
    {
        /// <summary>
        /// Side in texels of the disc texture; the wedge highlight is built at 256 and is stretched
        /// to the same rectangle.
        /// </summary>
        private const int WheelTextureSize = 512;
        /// <summary>
        /// Release speed in degrees per second below which a drag only shows the "stronger" hint
        /// instead of launching.
        /// </summary>
        private const float MinLaunchSpeed = 240f;
        /// <summary>
        /// Bounds on spin length; Launch adds whole turns to reach the minimum, and the clamp also
        /// caps very fast throws.
        /// </summary>
        private const float MinSpinSeconds = 4.5f;
        private const float MaxSpinSeconds = 8.5f;
        /// <summary>
        /// Exponent of the ease-out curve 1-(1-t)^Ease; Launch also uses it because the curve's
        /// starting slope is Ease times distance over duration.
        /// </summary>
        private const float Ease = 3.2f;
        /// <summary>
        /// Number of rim lights; Celebrate also derives its confetti count from it (24*3+18 = 90).
        /// </summary>
        private const int Bulbs = 24;

        /// <summary>
        /// Segment colours, cycled by prize index on the disc and picked at random for confetti.
        /// </summary>
        private static readonly Color[] Palette =
        {
            new Color(0.98f, 0.52f, 0.48f),
            new Color(1f, 0.8f, 0.34f),
            new Color(0.5f, 0.82f, 0.64f),
            new Color(0.5f, 0.72f, 0.96f),
            new Color(0.77f, 0.6f, 0.93f),
            new Color(1f, 0.66f, 0.42f),
            new Color(0.97f, 0.58f, 0.76f),
            new Color(0.72f, 0.86f, 0.42f)
        };
        /// <summary>
        /// Dark outline colour shared by text outlines, the wheel rim lines, the hub border and the
        /// pointer border.
        /// </summary>
        private static readonly Color Ink = new Color(0.27f, 0.16f, 0.1f);
        /// <summary>
        /// Fully transparent white, returned for texels outside a drawn shape.
        /// </summary>
        private static readonly Color Clear = new Color(1f, 1f, 1f, 0f);

        private GameBootstrap _game;
        private IconFactory _icons;
        private State _state = State.Closed;
        /// <summary>
        /// Game speed saved by Open; -1 means nothing to restore, so Close never writes a speed it
        /// did not save.
        /// </summary>
        private float _speedBefore = -1f;

        private HiddenGift _gift;
        private GiftWheel _wheel;
        private GiftClaim _claim;
        /// <summary>
        /// Set only when the default wheel offers knowledge and the wheel returned for the village
        /// does not; DrawHint shows it under the hint.
        /// </summary>
        private string _noKnowledgeNote;

        private float _openedAt;
        /// <summary>
        /// Current wheel rotation in degrees, clockwise on screen, unbounded (it keeps growing
        /// across drags and spins); SegmentAtPointer wraps it.
        /// </summary>
        private float _angle;
        private bool _dragging;
        private float _dragAngle;
        /// <summary>
        /// Recent (time, angle) pairs from the drag; x holds the time and y the wheel angle, and
        /// they are used to measure release speed.
        /// </summary>
        private readonly List<Vector2> _samples = new List<Vector2>();

        private float _spinStart;
        private float _spinFrom;
        /// <summary>
        /// Signed: positive spins clockwise. Its sign also sets which way the pointer flicks when a
        /// segment passes.
        /// </summary>
        private float _spinDistance;
        private float _spinDuration;
        private float _pointerKick;
        /// <summary>
        /// Segment last seen under the pointer, so Tick clicks only when the segment changes.
        /// </summary>
        private int _lastSegment;

        /// <summary>
        /// Fades from 1 to 0 over two seconds after a weak release; while above zero the hint text
        /// asks for a bigger gesture.
        /// </summary>
        private float _nudgeHint;
        private float _wonAt;

        private readonly List<Confetto> _confetti = new List<Confetto>();
        /// <summary>
        /// Prize count the wheel textures were built for; -1 forces a build on the first Open.
        /// </summary>
        private int _texturesFor = -1;
        private Texture2D _wheelTexture;
        private Texture2D _wedgeTexture;

        private Texture2D _veil;
        private Texture2D _glow;
        private Texture2D _rays;
        private Texture2D _hub;
        private Texture2D _pointer;
        private Texture2D _bulb;

        private GUIStyle _cardStyle;
        private GUIStyle _title;
        private GUIStyle _subtitle;
        private GUIStyle _amount;
        private GUIStyle _unit;
        private GUIStyle _prize;
        private GUIStyle _detail;
        private GUIStyle _button;
        private GUIStyle _later;

        private Texture2D _card;
        /// <summary>
        /// Centre and radius in GUI space, computed by OnGUI and read by the gesture code in
        /// Update, so hit tests use the last drawn layout.
        /// </summary>
        private Vector2 _center;
        private float _radius;

        #region Ouverture

        public bool IsOpen => _state != State.Closed;

        /// <summary>
        /// Must be called before Open, which reads the village and game speed through _game; icons
        /// may be null, and every icon lookup then gives no texture.
        /// </summary>
        public void Initialize(GameBootstrap game, IconFactory icons)
        {
            _game = game;
            _icons = icons;
        }

        // Ouvre la roue pour un cadeau trouvé : la roue du plan des cadeaux, ou
        // la roue par défaut quand elle n'existe pas ; le savoir n'y figure que
        // si le village n'en a pas reçu depuis assez longtemps.
        public void Open(HiddenGift gift)
        {
            // A second Open while a wheel is showing is ignored, so the saved speed is never
            // overwritten with the paused value.
            if (IsOpen || gift == null) return;

            _gift = gift;
            var plan = GiftRules.Plan;
            var defaults = plan.Wheel ?? GiftWheel.Default;
            _wheel = _game.Village.GiftWheelFor(defaults, plan.KnowledgeCooldownDays);
            _noKnowledgeNote = defaults.HasKnowledge && !_wheel.HasKnowledge
                ? $"Pas de savoir cette fois : un cadeau t'en a déjà donné il y a moins de {plan.KnowledgeCooldownDays} jours."
                : null;
            _claim = null;
            _state = State.Waiting;
            _openedAt = Time.unscaledTime;
            // La roue commence un demi-lot plus loin pour que la flèche soit
            // déjà au milieu d'un lot, sans qu'un tic ne sorte au premier rendu.
            _angle = -180f / _wheel.Prizes.Count;
            // Seeding the last segment here keeps the first Tick from clicking.
            _lastSegment = SegmentAtPointer(_angle);
            _confetti.Clear();

            _speedBefore = _game.Speed;
            // The previous speed is stored before zeroing so Close can put it back.
            _game.Speed = 0f;
            Popups.Open(this);
            // The disc textures depend only on the number of prizes, so they are rebuilt only when
            // that count differs from the last build.
            if (_texturesFor != _wheel.Prizes.Count)
            {
                BuildWheelTextures(_wheel.Prizes.Count);
            }
        }

        #endregion

        #region Manche

        /// <summary>
        /// Reached from "Later" (no claim), from "Thanks!" after a win, or from Launch when the
        /// village returns no claim. The announcement and save happen only when a prize was
        /// actually claimed.
        /// </summary>
        private void Close()
        {
            _state = State.Closed;
            _dragging = false;
            // The -1 sentinel skips restoring when no speed was saved.
            if (_speedBefore >= 0f) _game.Speed = _speedBefore;
            _speedBefore = -1f;

            if (_claim != null)
            {
                _game.Announce("Cadeau ouvert : " + PrizeSentence(_claim) + " " + Where(_claim));
                _game.SaveNow();
            }

            _gift = null;
            _claim = null;
        }

        /// <summary>
        /// Uses unscaled time throughout because the game speed is zero while the wheel is open.
        /// </summary>
        private void Update()
        {
            if (!IsOpen) return;

            var now = Time.unscaledTime;
            if (_state == State.Waiting)
            {
                UpdateGesture(now);
            }
            else if (_state == State.Spinning)
            {
                UpdateSpin(now);
            }

            // The pointer flick returns to rest in about a sixth of a second (rate 6 per second
            // from 1).
            _pointerKick = Mathf.MoveTowards(_pointerKick, 0f, Time.unscaledDeltaTime * 6f);
            _nudgeHint = Mathf.MoveTowards(_nudgeHint, 0f, Time.unscaledDeltaTime * 0.5f);
            UpdateConfetti(Time.unscaledDeltaTime);
        }

        // Glisser-lâcher sur la roue, à la souris ou au doigt (Pointer fédère
        // les deux) : le geste déplace l'angle de la roue, un petit glisser sur
        // place non.
        private void UpdateGesture(float now)
        {
            var pointer = Pointer.current;
            // Input is ignored for the first 0.3 s after Open.
            if (pointer == null || now - _openedAt < 0.3f) return;

            var position = UiBlocker.ScreenToGui(pointer.position.ReadValue());
            var pressed = pointer.press.isPressed;

            if (!_dragging)
            {
                var distance = Vector2.Distance(position, _center);
                // A drag starts only on a fresh press over the disc or just outside its rim (8%
                // margin), and not within 8 px of the centre, where the angle from Atan2 swings
                // wildly.
                if (pointer.press.wasPressedThisFrame && distance <= _radius * 1.08f && distance > 8f)
                {
                    _dragging = true;
                    _dragAngle = PointerAngle(position);
                    _samples.Clear();
                    // The starting sample guarantees _samples is never empty when the release code
                    // reads _samples[0].
                    _samples.Add(new Vector2(now, _angle));
                }
                return;
            }

            if (pressed)
            {
                // Near the centre the pointer angle is unstable, so the wheel holds still there
                // but the sample is still recorded.
                if (Vector2.Distance(position, _center) > 6f)
                {
                    var angle = PointerAngle(position);
                    // DeltaAngle takes the shortest signed step, so crossing the ±180° seam of
                    // Atan2 does not make the wheel jump a full turn.
                    _angle += Mathf.DeltaAngle(_dragAngle, angle);
                    _dragAngle = angle;
                }

                _samples.Add(new Vector2(now, _angle));
                // Keeps only about the last 0.15 s, but never fewer than two samples, so the
                // release speed reflects the end of the gesture.
                while (_samples.Count > 2 && now - _samples[0].x > 0.15f)
                {
                    _samples.RemoveAt(0);
                }
                Tick();
                return;
            }

            // Au lâcher, la vitesse du doigt sur les derniers instants dit si le
            // geste était assez vif ; son sens donne celui de la roue.
            _dragging = false;
            // No sample is added on the release frame; the speed runs from the oldest kept sample
            // to the current angle. Example: 60° in 0.1 s gives 600°/s and launches; under 0.01 s
            // elapsed counts as zero.
            var sample = _samples[0];
            var elapsed = now - sample.x;
            var speed = elapsed > 0.01f ? (_angle - sample.y) / elapsed : 0f;
            if (Mathf.Abs(speed) >= MinLaunchSpeed)
            {
                Launch(speed, now);
            }
            else
            {
                _nudgeHint = 1f;
            }
        }

        private float PointerAngle(Vector2 gui)
        {
            // Les écrans ont leurs axes vers le bas : on passe d'angles
            // exprimés par rapport au centre de la roue, à l'endroit.
            return Mathf.Atan2(gui.x - _center.x, -(gui.y - _center.y)) * Mathf.Rad2Deg;
        }

        // Lance la roue : le lot est désigné maintenant, la roue part vite dans
        // le sens du geste puis ralentit pour que la flèche s'arrête dans le
        // lot gagné.
        private void Launch(float speed, float now)
        {
            // The prize is decided here by the village, before any animation; a null claim closes
            // the wheel without a spin.
            _claim = _game.Village.OpenGift(_gift, _wheel);
            if (_claim == null)
            {
                Close();
                return;
            }

            var count = _wheel.Prizes.Count;
            var segment = 360f / count;
            var jitter = Random.Range(-0.32f, 0.32f) * segment;
            // Centre of the winning segment in wheel angle, moved by up to ±32% of a segment so
            // the stop looks less exact while staying inside it. Example with 6 prizes and index
            // 2: -150° ± 19.2°.
            var target = -(_claim.PrizeIndex + 0.5f) * segment + jitter;

            var direction = Mathf.Sign(speed);
            // Degrees still to travel in the throw direction to reach the target. Multiplying by
            // the ±1 direction before wrapping makes the end angle congruent to the target in
            // either sense.
            var ahead = Mathf.Repeat((target - _angle) * direction, 360f);
            var peak = Mathf.Abs(speed);
            // Adds enough whole turns that a spin starting at the release speed lasts at least
            // MinSpinSeconds, and never fewer than 2. Example: peak 600°/s, ahead 100°:
            // (4.5*600/3.2 - 100)/360 ≈ 2.07, rounded up to 3 turns.
            var turns = Mathf.Max(2, Mathf.CeilToInt((MinSpinSeconds * peak / Ease - ahead) / 360f));
            var total = ahead + 360f * turns;
            // Choosing duration = Ease*total/peak makes the curve's starting speed equal the
            // release speed. Example: 3.2*1180/600 ≈ 6.29 s, inside the clamp; when clamped, the
            // start speed differs instead.
            _spinDuration = Mathf.Clamp(Ease * total / peak, MinSpinSeconds, MaxSpinSeconds);
            _spinDistance = total * direction;
            _spinFrom = _angle;
            _spinStart = now;
            _state = State.Spinning;
        }

        private void UpdateSpin(float now)
        {
            var t = Mathf.Clamp01((now - _spinStart) / _spinDuration);
            // Ease-out position: fast at first, with zero speed at t = 1, where the angle lands
            // exactly on _spinFrom + _spinDistance.
            _angle = _spinFrom + _spinDistance * (1f - Mathf.Pow(1f - t, Ease));
            Tick();

            // The win is only shown once the curve has fully ended, so the celebration matches the
            // segment under the pointer.
            if (t >= 1f)
            {
                _state = State.Won;
                _wonAt = now;
                Celebrate();
                SfxPlayer.Play("RoueGagnee");
            }
        }

        // Un petit son de clic quand la roue passe d'un lot au suivant.
        private void Tick()
        {
            // Called every drag frame and every spin frame, so each segment boundary that crosses
            // the pointer gives one click and one flick.
            var segment = SegmentAtPointer(_angle);
            if (segment != _lastSegment)
            {
                _lastSegment = segment;
                _pointerKick = 1f;
                SfxPlayer.Play("RoueTic");
            }
        }

        // Numéro du lot sous la flèche pour un angle de roue donné.
        private int SegmentAtPointer(float angle)
        {
            var count = _wheel.Prizes.Count;
            // The pointer sits at the top, so the segment under it is the one at texture angle
            // -angle. Repeat maps that into [0, 360), and the final % count guards a float result
            // of exactly count.
            return Mathf.FloorToInt(Mathf.Repeat(-angle, 360f) / (360f / count)) % count;
        }

        private void Celebrate()
        {
            // 90 pieces burst from around the wheel centre; negative y velocity is upward because
            // GUI y grows downward.
            for (var i = 0; i < Bulbs * 3 + 18; i++)
            {
                var side = Random.value < 0.5f ? -1f : 1f;
                _confetti.Add(new Confetto
                {
                    Position = _center + new Vector2(Random.Range(-40f, 40f), Random.Range(-30f, 30f)),
                    Velocity = new Vector2(side * Random.Range(60f, 380f), Random.Range(-520f, -180f)),
                    Angle = Random.Range(0f, 360f),
                    Spin = Random.Range(-540f, 540f),
                    Size = Random.Range(6f, 12f),
                    Color = Palette[Random.Range(0, Palette.Length)]
                });
            }
        }

        private void UpdateConfetti(float dt)
        {
            var floor = UiBlocker.Height + 40f;
            // Walks backward so RemoveAt does not skip the next piece.
            for (var i = _confetti.Count - 1; i >= 0; i--)
            {
                var c = _confetti[i];
                // Horizontal drag of 1.4 per second and gravity of 560 px/s²; the fall speed is
                // then capped at 140 px/s so pieces drift down.
                c.Velocity = new Vector2(c.Velocity.x * (1f - dt * 1.4f), c.Velocity.y + 560f * dt);
                c.Velocity.y = Mathf.Min(c.Velocity.y, 140f);
                // The sine term, driven by each piece's own spin angle, adds a side-to-side sway.
                c.Position += c.Velocity * dt + new Vector2(Mathf.Sin(c.Angle * 0.05f) * 20f * dt, 0f);
                c.Angle += c.Spin * dt;
                if (c.Position.y > floor)
                {
                    _confetti.RemoveAt(i);
                    continue;
                }
                // Confetto is a struct, so the list holds copies; the updated copy has to be
                // written back.
                _confetti[i] = c;
            }
        }

        #endregion

        #region Tracé

        private void OnGUI()
        {
            if (!IsOpen) return;

            // Drawn in front of other GUI layers, in the UiBlocker screen space held by
            // baseMatrix. Every rotation below is built on top of that matrix and reset to it
            // afterwards.
            GUI.depth = -160;
            var baseMatrix = UiBlocker.Matrix;
            GUI.matrix = baseMatrix;
            // Styles and textures are built lazily here because GUI.skin is only usable inside
            // OnGUI.
            CreateStyles();

            var time = Time.unscaledTime;
            var width = UiBlocker.Width;
            var height = UiBlocker.Height;

            var blocker = UiBlocker.FullScreen;
            // The full-screen rectangle is registered with UiBlocker and covered by the veil
            // gradient.
            UiBlocker.Register(blocker);
            GUI.DrawTexture(blocker, _veil);

            var compact = height < 600f;
            var topMargin = Mathf.Max(10f, height * 0.025f);
            _title.fontSize = compact ? 40 : 54;
            // After a win the title bounces up to 8 px, fading out over about 1.7 s (1/0.6).
            var bob = _state == State.Won ? Mathf.Abs(Mathf.Sin((time - _wonAt) * 5f)) * Mathf.Max(0f, 1f - (time - _wonAt) * 0.6f) * 8f : 0f;
            Outlined(new Rect(0f, topMargin - bob, width, compact ? 48f : 64f),
                _state == State.Won ? "Gagné !" : "Bravo !", _title, 3f);

            var subtitleTop = topMargin + (compact ? 46f : 62f);
            var subtitle = _state == State.Won
                ? "Ton cadeau est ouvert."
                : "Tu as découvert un cadeau ! Fais tourner la roue pour choisir ton gain.";
            Outlined(new Rect(20f, subtitleTop, width - 40f, 30f), subtitle, _subtitle, 1.5f);

            // La roue occupe la hauteur restante, en gardant sous elle la place
            // des textes.
            var top = subtitleTop + 34f;
            var reserved = compact ? 132f : 150f;
            // 2.17 radii fit in the free height: 1.17 above the centre leaves room for the
            // pointer, and 1 below. Example: height 800 gives (800-116-150)/2.17 ≈ 246, clamped to
            // 240.
            _radius = Mathf.Clamp((height - top - reserved) / 2.17f, 90f, 240f);
            _center = new Vector2(width * 0.5f, top + _radius * 1.17f);
            var wheelSize = _radius * 2f;

            // Fond de la scène : un grand rayonnement doré et des rayons
            // tournants, vifs une fois la roue arrêtée.
            var glow = _radius * 3.1f;
            GUI.color = new Color(1f, 0.85f, 0.4f, 0.55f);
            GUI.DrawTexture(new Rect(_center.x - glow * 0.5f, _center.y - glow * 0.5f, glow, glow), _glow);

            var rays = _radius * 2.9f;
            GUI.color = new Color(1f, 0.9f, 0.55f, _state == State.Won ? 0.4f : 0.22f);
            // The rays turn at 40°/s during a spin and 9°/s otherwise, independently of the wheel
            // angle.
            Rotate(baseMatrix, time * (_state == State.Spinning ? 40f : 9f), _center);
            GUI.DrawTexture(new Rect(_center.x - rays * 0.5f, _center.y - rays * 0.5f, rays, rays), _rays);
            GUI.matrix = baseMatrix;

            // La roue : son ombre, le disque avec ses lots, les ampoules sur
            // son pourtour, le moyeu, et la flèche en haut.
            GUI.color = new Color(0f, 0f, 0f, 0.35f);
            // The shadow reuses the glow texture, tinted black, slightly larger and 10 px lower
            // than the disc.
            GUI.DrawTexture(new Rect(_center.x - _radius * 1.02f, _center.y - _radius * 0.98f + 10f,
                _radius * 2.04f, _radius * 2.04f), _glow);
            GUI.color = Color.white;

            var discRect = new Rect(_center.x - _radius, _center.y - _radius, wheelSize, wheelSize);
            Rotate(baseMatrix, _angle, _center);
            GUI.DrawTexture(discRect, _wheelTexture);
            if (_state == State.Won)
            {
                var segment = 360f / _wheel.Prizes.Count;
                // The wedge texture is centred on the top of its own frame, so rotating by the
                // extra (index + 0.5) segments lays it over the won segment. The rotation is reset
                // to the wheel angle because DrawPrizes takes the current matrix as its base.
                Rotate(baseMatrix, _angle + (_claim.PrizeIndex + 0.5f) * segment, _center);
                GUI.color = new Color(1f, 1f, 0.85f, 0.3f + 0.3f * Mathf.Sin(time * 7f));
                GUI.DrawTexture(discRect, _wedgeTexture);
                GUI.color = Color.white;
                Rotate(baseMatrix, _angle, _center);
            }
            DrawPrizes();
            GUI.matrix = baseMatrix;

            DrawBulbs(time);

            var hubSize = _radius * 0.3f;
            GUI.DrawTexture(new Rect(_center.x - hubSize * 0.5f, _center.y - hubSize * 0.5f, hubSize, hubSize), _hub);
            var savoir = _icons != null ? _icons.Get("savoir") : null;
            if (savoir != null)
            {
                var symbol = hubSize * 0.62f;
                GUI.DrawTexture(new Rect(_center.x - symbol * 0.5f, _center.y - symbol * 0.5f, symbol, symbol), savoir);
            }

            var pointerWidth = _radius * 0.2f;
            var pointerHeight = pointerWidth * 1.35f;
            var pointerPivot = new Vector2(_center.x, _center.y - _radius - pointerHeight * 0.28f);
            // The pointer flicks back against the spin direction by up to 22°; with no spin yet,
            // _spinDistance is 0 and the sign defaults to +1.
            Rotate(baseMatrix, -_pointerKick * 22f * Mathf.Sign(_spinDistance == 0f ? 1f : _spinDistance), pointerPivot);
            GUI.DrawTexture(new Rect(pointerPivot.x - pointerWidth * 0.5f, pointerPivot.y - pointerHeight * 0.3f,
                pointerWidth, pointerHeight), _pointer);
            GUI.matrix = baseMatrix;

            var textTop = _center.y + _radius + 14f;
            if (_state == State.Won)
            {
                DrawWin(textTop, width, time);
            }
            else
            {
                DrawHint(textTop, width, time);
            }

            DrawConfetti(baseMatrix);

            GUI.color = Color.white;
            GUI.matrix = baseMatrix;
            // Drawn after the real buttons so they get clicks first; this invisible button takes
            // any click left inside the blocker rectangle.
            GUI.Button(blocker, GUIContent.none, GUIStyle.none);
        }

        private void DrawHint(float y, float width, float time)
        {
            var text = _state == State.Spinning
                ? "La roue tourne…"
                : _nudgeHint > 0f
                    ? "Plus fort ! Fais glisser la roue d'un grand geste, puis lâche-la."
                    : "Pose le doigt sur la roue, fais-la glisser d'un geste vif, puis lâche-la.";
            // _subtitle is shared with the title area, so its colour is saved and restored around
            // the pulsing hint.
            var previousColor = _subtitle.normal.textColor;
            if (_state == State.Waiting)
            {
                _subtitle.normal.textColor = Color.Lerp(MenuStyles.Cream, MenuStyles.Sun, 0.5f + 0.5f * Mathf.Sin(time * 3f));
            }
            Outlined(new Rect(20f, y, width - 40f, 30f), text, _subtitle, 1.5f);
            _subtitle.normal.textColor = previousColor;

            if (_noKnowledgeNote != null)
            {
                GUI.Label(new Rect(20f, y + 30f, width - 40f, 24f), _noKnowledgeNote, _later);
            }

            // "Later" exists only before a launch, so a claimed prize cannot be dropped mid-spin;
            // it moves down when the knowledge note takes the line under the hint.
            if (_state == State.Waiting
                && GUI.Button(new Rect(width * 0.5f - 70f, y + (_noKnowledgeNote != null ? 60f : 40f), 140f, 34f), "Plus tard", _later))
            {
                Close();
            }
        }

        private void DrawWin(float y, float width, float time)
        {
            // The card fades in and slides up 20 px over a third of a second.
            var appear = Mathf.Clamp01((time - _wonAt) * 3f);
            var cardWidth = Mathf.Min(560f, width - 40f);
            var card = new Rect((width - cardWidth) * 0.5f, y - 4f + (1f - appear) * 20f, cardWidth, 82f);
            GUI.color = new Color(1f, 1f, 1f, appear);
            GUI.Box(card, GUIContent.none, _cardStyle);

            var symbol = 50f;
            var tex = _icons != null
                ? _icons.Get(_claim.Kind == GiftPrizeKind.Knowledge ? "savoir" : _claim.ResourceId)
                : null;
            var x = card.x + 16f;
            if (tex != null)
            {
                GUI.DrawTexture(new Rect(card.x + 12f, card.y + 16f, symbol, symbol), tex);
                x += symbol + 6f;
            }

            GUI.Label(new Rect(x, card.y + 6f, card.xMax - x - 12f, 34f), "Tu gagnes " + PrizeSentence(_claim), _prize);
            GUI.Label(new Rect(x, card.y + 38f, card.xMax - x - 12f, 40f), Where(_claim), _detail);
            GUI.color = Color.white;

            // The thanks button appears only 0.6 s after the win.
            if (time - _wonAt > 0.6f && GUI.Button(new Rect(width * 0.5f - 90f, card.yMax + 8f, 180f, 44f), "Merci !", _button))
            {
                Close();
            }
        }

        private void DrawPrizes()
        {
            // Assumes GUI.matrix already holds the wheel rotation; each prize is drawn in that
            // frame turned to the middle of its segment.
            var wheelMatrix = GUI.matrix;
            var count = _wheel.Prizes.Count;
            var segment = 360f / count;
            var symbol = Mathf.Clamp(_radius * 0.26f, 26f, 60f);
            _amount.fontSize = Mathf.RoundToInt(Mathf.Clamp(_radius * 0.13f, 14f, 30f));
            _unit.fontSize = Mathf.RoundToInt(Mathf.Clamp(_radius * 0.075f, 10f, 17f));

            for (var i = 0; i < count; i++)
            {
                var prize = _wheel.Prizes[i];
                GUI.matrix = wheelMatrix * Pivot((i + 0.5f) * segment, _center);

                // A resource prize shows the icon of the resource the village maps it to, falling
                // back to the prize's own id; knowledge uses the "savoir" icon.
                var resourceId = prize.Kind != GiftPrizeKind.Knowledge ? (_game.Village.GiftResource(prize)?.Id ?? prize.ResourceId) : "savoir";
                var symbolTexture = _icons != null ? _icons.Get(resourceId) : null;
                if (symbolTexture != null)
                {
                    GUI.DrawTexture(new Rect(_center.x - symbol * 0.5f, _center.y - _radius * 0.56f - symbol * 0.5f,
                        symbol, symbol), symbolTexture);
                }

                var text = GameTexts.GiftPrize(_game.Village, prize);
                // The label splits at its first space: the part before it is drawn large as the
                // amount and the rest small as the unit. Text with no space (or starting with one)
                // is drawn whole as the amount with an empty unit.
                var space = text.IndexOf(' ');
                var number = space > 0 ? text.Substring(0, space) : text;
                var unit = space > 0 ? text.Substring(space + 1) : string.Empty;
                Outlined(new Rect(_center.x - 60f, _center.y - _radius * 0.9f, 120f, _amount.fontSize + 6f), number, _amount, 1.6f);
                GUI.Label(new Rect(_center.x - 60f, _center.y - _radius * 0.9f + _amount.fontSize + 1f, 120f, _unit.fontSize + 6f),
                    unit, _unit);
            }

            GUI.matrix = wheelMatrix;
        }

        // Les ampoules du pourtour clignotent : elles chassent, plus vite
        // pendant le tour, et toutes clignotent ensemble une fois le lot gagné.
        private void DrawBulbs(float time)
        {
            var size = Mathf.Max(7f, _radius * 0.055f);
            // Outside a win, every third bulb is lit and the pattern steps 14 times a second while
            // spinning, 3 otherwise. After a win, all bulbs blink together four times a second.
            var chase = Mathf.FloorToInt(time * (_state == State.Spinning ? 14f : 3f));
            for (var i = 0; i < Bulbs; i++)
            {
                var angle = i * Mathf.PI * 2f / Bulbs;
                // Bulb 0 is at the top and they run clockwise, just inside the rim at 0.955 of the
                // radius.
                var position = _center + new Vector2(Mathf.Sin(angle), -Mathf.Cos(angle)) * (_radius * 0.955f);
                var lit = _state == State.Won
                    ? Mathf.Repeat(time * 4f, 1f) < 0.5f
                    : (i + chase) % 3 == 0;
                GUI.color = lit ? new Color(1f, 0.98f, 0.8f) : new Color(0.78f, 0.55f, 0.25f);
                GUI.DrawTexture(new Rect(position.x - size * 0.5f, position.y - size * 0.5f, size, size), _bulb);
            }
            GUI.color = Color.white;
        }

        private void DrawConfetti(Matrix4x4 baseMatrix)
        {
            for (var i = 0; i < _confetti.Count; i++)
            {
                var confetto = _confetti[i];
                GUI.matrix = baseMatrix * Pivot(confetto.Angle, confetto.Position);
                GUI.color = confetto.Color;
                // Height squashes between 30% and 100% as the angle changes, so a piece looks like
                // it flips while it spins.
                var turn = Mathf.Abs(Mathf.Sin(confetto.Angle * 0.03f)) * 0.7f + 0.3f;
                GUI.DrawTexture(new Rect(confetto.Position.x - confetto.Size * 0.5f, confetto.Position.y - confetto.Size * 0.3f * turn,
                    confetto.Size, confetto.Size * 0.6f * turn), Texture2D.whiteTexture);
            }
            GUI.matrix = baseMatrix;
        }

        // Tourne le dessin autour d'un point, en plus de la transformation de
        // l'écran.
        private static void Rotate(Matrix4x4 baseMatrix, float degrees, Vector2 pivot)
        {
            GUI.matrix = baseMatrix * Pivot(degrees, pivot);
        }

        private static Matrix4x4 Pivot(float degrees, Vector2 pivot)
        {
            // Read right to left on a point: move the pivot to the origin, rotate about z, then
            // move back.
            return Matrix4x4.Translate(new Vector3(pivot.x, pivot.y, 0f))
                   * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, degrees))
                   * Matrix4x4.Translate(new Vector3(-pivot.x, -pivot.y, 0f));
        }

        private static void Outlined(Rect rect, string text, GUIStyle style, float thickness)
        {
            var fill = style.normal.textColor;
            // Outline copies use the current GUI alpha, so outlined text fades together with the
            // card.
            style.normal.textColor = new Color(Ink.r, Ink.g, Ink.b, GUI.color.a * 0.9f);
            // Eight copies at 45° steps around the text, at the given offset, form the outline
            // before the fill is drawn on top.
            for (var i = 0; i < 8; i++)
            {
                var angle = i * Mathf.PI / 4f;
                GUI.Label(new Rect(rect.x + Mathf.Cos(angle) * thickness, rect.y + Mathf.Sin(angle) * thickness,
                    rect.width, rect.height), text, style);
            }
            style.normal.textColor = fill;
            GUI.Label(rect, text, style);
        }

        private static string PrizeSentence(GiftClaim claim)
        {
            // The amount is rounded to a whole number for display.
            var amount = Mathf.RoundToInt(claim.Amount);
            return claim.Kind != GiftPrizeKind.Knowledge
                ? GameTexts.Amount(claim.ResourceId, amount) + " !"
                : amount + " points de savoir !";
        }

        private static string Where(GiftClaim claim)
        {
            if (claim.Kind != GiftPrizeKind.Knowledge) return claim.InCrate
                ? "Les entrepôts n'avaient pas la place : ils t'attendent dans une caisse devant l'Arbre de vie."
                : "Ils sont déjà rangés dans les entrepôts du village.";
            return "Ils s'ajoutent au savoir du village, pour l'arbre du savoir.";
        }

        #endregion

        #region Textures

        // Le disque : une couronne de lots aux couleurs de la palette, séparés
        // de filets clairs, et un bord doré cerné d'encre. Une texture de
        // secteur sert à faire briller le lot gagné.
        private void BuildWheelTextures(int count)
        {
            _texturesFor = count;
            var segment = 360f / count;

            _wheelTexture = Draw(WheelTextureSize, (x, y) =>
            {
                var radius = Mathf.Sqrt(x * x + y * y);
                // One texel in these coordinates, since 2 units span 512 texels; used for
                // anti-aliased edges and separator width.
                const float edge = 1f / 256f;
                if (radius > 1f) return Clear;
                var alpha = Mathf.Clamp01((1f - radius) / edge);

                if (radius > 0.9f)
                {
                    var across = Mathf.InverseLerp(0.9f, 1f, radius);
                    var ring = Color.Lerp(new Color(1f, 0.88f, 0.45f), new Color(0.78f, 0.52f, 0.16f), Mathf.Abs(across - 0.4f) * 1.6f);
                    // Thin ink lines at the inner and outer edges of the gold rim.
                    if (radius < 0.905f || radius > 0.99f) ring = Ink;
                    ring.a = alpha;
                    return ring;
                }

                // Atan2(x, y) is 0 at the top of the texture and grows toward +x. With texture row
                // 0 drawn at the bottom, that is clockwise on screen, matching SegmentAtPointer
                // and the target in Launch.
                var angle = Mathf.Repeat(Mathf.Atan2(x, y) * Mathf.Rad2Deg, 360f);
                var segmentIndex = Mathf.FloorToInt(angle / segment) % count;
                var angleInSegment = angle - segmentIndex * segment;
                // Arc length to the nearest segment edge, so the light separator lines keep the
                // same width from centre to rim.
                var toBoundary = Mathf.Min(angleInSegment, segment - angleInSegment) * Mathf.Deg2Rad * radius;
                var color = Palette[segmentIndex % Palette.Length];
                // Quand le dernier lot retomberait sur la couleur du premier,
                // il prend une autre couleur.
                if (count % Palette.Length == 1 && segmentIndex == count - 1) color = Palette[3];
                color = Color.Lerp(Color.Lerp(Color.white, color, 0.78f), color * 0.92f, radius);
                color.a = 1f;
                // Adds a soft pale band around 0.62 of the radius that is stronger toward the top
                // of the disc.
                color = Color.Lerp(color, Color.white,
                    Mathf.Clamp01(0.12f - Mathf.Abs(radius - 0.62f) * 0.4f) * Mathf.Clamp01(y + 0.3f));
                if (toBoundary < edge * 2.2f) color = Color.Lerp(new Color(1f, 0.96f, 0.86f), color, Mathf.Clamp01(toBoundary / (edge * 2.2f) - 0.4f));
                return color;
            });

            var half = segment * 0.5f;
            _wedgeTexture = Draw(256, (x, y) =>
            {
                var radius = Mathf.Sqrt(x * x + y * y);
                var across = Mathf.Atan2(x, y) * Mathf.Rad2Deg;
                // A wedge one segment wide centred on the top direction, with alpha fading in from
                // its edges and from the inner edge of the rim.
                if (radius > 0.9f || Mathf.Abs(across) > half) return Clear;
                return new Color(1f, 1f, 1f,
                    Mathf.Clamp01((half - Mathf.Abs(across)) * 0.3f) * Mathf.Clamp01((0.9f - radius) * 20f));
            });
        }

        private void CreateStyles()
        {
            // _title marks that everything here is built; styles and textures are made once and
            // kept for later opens.
            if (_title != null) return;

            _veil = UiTextures.VerticalGradient(
                new Color(0.16f, 0.08f, 0.26f, 0.86f), new Color(0.08f, 0.05f, 0.12f, 0.9f));

            _glow = Draw(128, (x, y) =>
            {
                var radius = Mathf.Sqrt(x * x + y * y);
                return new Color(1f, 1f, 1f, Mathf.Pow(Mathf.Clamp01(1f - radius), 2f));
            });

            _rays = Draw(256, (x, y) =>
            {
                var radius = Mathf.Sqrt(x * x + y * y);
                var angle = Mathf.Atan2(x, y);
                // sin(12θ) has twelve positive lobes around the circle, giving twelve rays;
                // multiplying by 3 before clamping sharpens their edges.
                var rays = Mathf.Clamp01(Mathf.Sin(angle * 12f) * 3f);
                return new Color(1f, 1f, 1f, rays * Mathf.Clamp01(1f - radius) * Mathf.Clamp01(radius * 3f));
            });

            _hub = Draw(128, (x, y) =>
            {
                var radius = Mathf.Sqrt(x * x + y * y);
                if (radius > 1f) return Clear;
                var color = radius > 0.86f ? Ink : Color.Lerp(new Color(1f, 0.93f, 0.6f), new Color(0.85f, 0.56f, 0.15f), Mathf.Clamp01(radius - y * 0.4f));
                // The hub edge fades over 1/64 of its radius.
                color.a = Mathf.Clamp01((1f - radius) * 64f);
                return color;
            });

            _bulb = Draw(32, (x, y) => new Color(1f, 1f, 1f, Mathf.Clamp01((1f - Mathf.Sqrt(x * x + y * y)) * 8f) * (Mathf.Sqrt(x * x + y * y) < 0.75f ? 1f : 0.8f)));

            // Une flèche rouge cernée d'encre, avec un reflet clair sur un côté.
            _pointer = Draw(96, (x, y) =>
            {
                // v runs from 0 on the bottom row to 1 on the top. The shape narrows toward v = 0,
                // so on screen the tip points down at the wheel.
                var radius = (y + 1f) * 0.5f;
                var width = Mathf.Lerp(0.02f, 0.62f, Mathf.Clamp01((radius - 0.05f) / 0.6f));
                var head = (radius - 0.68f) / 0.3f;
                var coneEdge = x * x / 0.4f + head * head <= 1f && radius > 0.45f;
                if (!((radius >= 0.05f && (Mathf.Abs(x) <= width && radius <= 0.7f) || coneEdge))) return Clear;
                if ((Mathf.Abs(x) > width - 0.1f && radius <= 0.7f) || (coneEdge && x * x / 0.4f + head * head > 0.72f) || radius < 0.1f) return Ink;
                var color = Color.Lerp(new Color(0.95f, 0.25f, 0.25f), new Color(0.7f, 0.08f, 0.12f), x + 0.6f);
                if (x < -0.1f && x > -0.3f && radius > 0.5f && radius < 0.85f) color = Color.Lerp(color, Color.white, 0.45f);
                return color;
            });

            _card = UiTextures.RoundedRect(new Color(1f, 0.96f, 0.86f, 0.97f), new Color(0.85f, 0.6f, 0.2f, 1f));
            _cardStyle = new GUIStyle { border = new RectOffset(20, 20, 20, 20) };
            _cardStyle.normal.background = _card;

            _title = new GUIStyle(GUI.skin.label)
            {
                font = MenuStyles.TitleFont,
                fontSize = 54,
                alignment = TextAnchor.MiddleCenter
            };
            _title.normal.textColor = MenuStyles.Sun;

            _subtitle = new GUIStyle(GUI.skin.label)
            {
                font = MenuStyles.BoldFont,
                fontSize = 21,
                alignment = TextAnchor.MiddleCenter,
                wordWrap = true
            };
            _subtitle.normal.textColor = MenuStyles.Cream;

            _amount = new GUIStyle(GUI.skin.label)
            {
                font = MenuStyles.TitleFont,
                fontSize = 26,
                alignment = TextAnchor.MiddleCenter,
                clipping = TextClipping.Overflow
            };
            _amount.normal.textColor = Color.white;

            _unit = new GUIStyle(GUI.skin.label)
            {
                font = MenuStyles.BoldFont,
                fontSize = 15,
                alignment = TextAnchor.UpperCenter,
                clipping = TextClipping.Overflow
            };
            _unit.normal.textColor = Ink;

            _prize = new GUIStyle(GUI.skin.label)
            {
                font = MenuStyles.TitleFont,
                fontSize = 24,
                alignment = TextAnchor.MiddleLeft
            };
            _prize.normal.textColor = Ink;

            _detail = new GUIStyle(GUI.skin.label)
            {
                font = MenuStyles.TextFont,
                fontSize = 16,
                alignment = TextAnchor.UpperLeft,
                wordWrap = true
            };
            _detail.normal.textColor = new Color(0.45f, 0.3f, 0.18f);

            _button = MenuStyles.SelectedButton();
            _button.alignment = TextAnchor.MiddleCenter;

            _later = new GUIStyle(GUI.skin.label)
            {
                font = MenuStyles.TextFont,
                fontSize = 17,
                alignment = TextAnchor.MiddleCenter
            };
            _later.normal.textColor = MenuStyles.Soft;
            _later.hover.textColor = MenuStyles.Sun;
        }

        // Texture calculée pixel par pixel, coordonnées de -1 à 1 par côté.
        private static Texture2D Draw(int size, System.Func<float, float, Color> pixel)
        {
            // Mipmaps and trilinear filtering keep the procedural shapes smooth when drawn much
            // smaller than their texture size.
            var texture = new Texture2D(size, size, TextureFormat.RGBA32, mipChain: true)
            {
                hideFlags = HideFlags.DontSave,
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Trilinear,
                anisoLevel = 2
            };
            var map = new Color[size * size];
            for (var y = 0; y < size; y++)
            {
                for (var x = 0; x < size; x++)
                {
                    // Samples at texel centres in [-1, 1]; row 0 is the bottom of the texture, so
                    // y = +1 is drawn at the top.
                    map[y * size + x] = pixel((x + 0.5f) / size * 2f - 1f, (y + 0.5f) / size * 2f - 1f);
                }
            }
            texture.SetPixels(map);
            // Apply(true) uploads the pixels and rebuilds the mip levels from them.
            texture.Apply(true);
            return texture;
        }

        #endregion

        #region Types

        /// <summary>
        /// One confetti piece, moved by UpdateConfetti in GUI pixels per second and drawn by
        /// DrawConfetti.
        /// </summary>
        private struct Confetto
        {
            public Vector2 Position;
            public Vector2 Velocity;
            public float Angle;
            public float Spin;
            public float Size;
            public Color Color;
        }

        /// <summary>
        /// Closed → Waiting on Open; Waiting → Spinning on a fast release; Spinning → Won when the
        /// curve ends; Close returns to Closed from any state.
        /// </summary>
        private enum State { Closed, Waiting, Spinning, Won }

        #endregion
    }
}
