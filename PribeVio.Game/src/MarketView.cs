/*
 * Draws the inter-village market window with Unity's immediate-mode GUI, showing one of four tabs
 * on each pass: offers read from the server, the village's own exchanges and parcels, a form to
 * post an offer, and a form to send a parcel. OnGUI lays out a frame in the space above the build
 * bar and hands the remaining body rectangle to the chosen tab's Draw method. Those tabs share one
 * scroll position, one drag helper and one scratch list of resources. Player actions go through
 * village.Actions, and each outcome is written into _note before TradeSync is asked to refresh.
 * Initialize must run before the first OnGUI, which reads _game without a null check.
 */
using System;
using System.Collections.Generic;
using PribeVio.Simulation;
using PribeVio.Simulation.Data;
using UnityEngine;

namespace PribeVio.Game
{
    // The inter-village market: other villages' offers, my own exchanges, a proposal form,
    // and parcels to my other villages or to a friend.
    public sealed class MarketView : MonoBehaviour
    {
        /// <summary>
        /// Set by Open, cleared by the close button or by another popup opening; OnGUI draws
        /// nothing while it is false.
        /// </summary>
        public bool IsOpen { get; private set; }

        /// <summary>
        /// Frame width in the virtual coordinates set by UiBlocker.Matrix, not in screen pixels.
        /// </summary>
        private const float Width = 900f;
        /// <summary>
        /// Used as the height of list rows, as the cell pitch in DrawPicker, and as the gap between
        /// the tab row and the body.
        /// </summary>
        private const float RowHeight = 44f;

        private GameBootstrap _game;
        private IconFactory _icons;
        private TradeSync _sync;
        /// <summary>
        /// Tab index matching the tabs array in OnGUI: 0 others' offers, 1 my exchanges, 2 propose;
        /// any other value shows the parcel tab.
        /// </summary>
        private int _tab;
        /// <summary>
        /// One scroll offset shared by every tab, so it is reset to zero whenever the tab changes.
        /// </summary>
        private UnityEngine.Vector2 _scroll;

        /// <summary>
        /// Resource ids picked in the proposal form; they stay null until an icon is clicked.
        /// </summary>
        private string _give;
        private string _want;
        /// <summary>
        /// Clamped again on every pass to the current stock and load limit, so a stale value cannot
        /// exceed them.
        /// </summary>
        private int _giveAmount = 10;
        private int _wantAmount = 10;

        /// <summary>
        /// Resource id picked in the parcel form, handled like _give.
        /// </summary>
        private string _parcel;
        private int _parcelAmount = 10;
        private string _destination; // a village's slot to send it to, or "@player" for a friend
        /// <summary>
        /// Starts empty rather than null so TextField and Trim can be applied to it directly.
        /// </summary>
        private string _friend = string.Empty;

        // The destinations as laid out, for the frame's height.
        private float _villagesHeight = 400f;
        /// <summary>
        /// Scratch list that DrawPropose and DrawVillages clear and refill before each picker, so
        /// no list lives past a single picker call.
        /// </summary>
        private readonly List<ResourceDef> _choices = new List<ResourceDef>();
        // The proposal form as laid out, for the frame's height.
        private float _proposeHeight = 400f;
        /// <summary>
        /// True while the friend field holds non-blank text; it then overrides any village chosen
        /// as the destination.
        /// </summary>
        private bool _toFriend;
        /// <summary>
        /// Result message of the last action; it takes precedence over _sync.Problem and is cleared
        /// by Open and by a tab change.
        /// </summary>
        private string _note;

        /// <summary>
        /// Built lazily by CreateStyles because GUI.skin can only be read inside OnGUI.
        /// </summary>
        private GUIStyle _title, _text, _small, _button, _tabStyle, _tabChosen, _icon, _iconChosen, _field;

        /// <summary>
        /// Palette for Fill and the styles: Sand fills the frame, SandEdge draws its border, Ink
        /// colours the text and Line is a translucent row divider.
        /// </summary>
        private static readonly UnityEngine.Color Sand = new UnityEngine.Color(0.95f, 0.89f, 0.74f, 0.97f);
        private static readonly UnityEngine.Color SandEdge = new UnityEngine.Color(0.66f, 0.55f, 0.38f, 1f);
        private static readonly UnityEngine.Color Ink = new UnityEngine.Color(0.13f, 0.10f, 0.07f);
        private static readonly UnityEngine.Color Soft = new UnityEngine.Color(0.42f, 0.33f, 0.22f);
        private static readonly UnityEngine.Color Line = new UnityEngine.Color(0.42f, 0.33f, 0.22f, 0.18f);
        /// <summary>
        /// Applied to _scroll just before each BeginScrollView so that dragging the body scrolls
        /// whichever list is showing.
        /// </summary>
        private readonly DragScroll _drag = new DragScroll();

        /// <summary>
        /// Stores the collaborators and subscribes to Popups.Opened; the subscription is undone in
        /// OnDestroy.
        /// </summary>
        public void Initialize(GameBootstrap game, IconFactory icons, TradeSync sync)
        {
            _game = game;
            _icons = icons;
            _sync = sync;
            Popups.Opened += OnPopupOpened;
        }

        /// <summary>
        /// Popups.Opened is reached through the type rather than an instance, so without this the
        /// handler would keep pointing at a destroyed component.
        /// </summary>
        private void OnDestroy() => Popups.Opened -= OnPopupOpened;

        /// <summary>
        /// Any other window opening closes this one; when this view announces itself through
        /// Popups.Open, IsOpen is left as it was.
        /// </summary>
        private void OnPopupOpened(object window)
        {
            if (!ReferenceEquals(window, this)) IsOpen = false;
        }

        /// <summary>
        /// Popups.Open is only called when the window is closed, so reopening an open window does
        /// not announce it again. The note is cleared and a refresh is requested so the tabs show
        /// fresh server data.
        /// </summary>
        public void Open()
        {
            if (!IsOpen) Popups.Open(this);
            IsOpen = true;
            _note = null;
            _sync?.RefreshSoon();
        }

        /// <summary>
        /// Unity may call this several times per frame for layout and repaint events, so every step
        /// here runs on each of those calls.
        /// </summary>
        private void OnGUI()
        {
            if (!IsOpen || _game.IsMenuOpen || _game.Village == null) return;
            // A lower GUI.depth draws on top of OnGUI scripts with a higher depth.
            UnityEngine.GUI.depth = -20;
            UnityEngine.GUI.matrix = UiBlocker.Matrix;
            CreateStyles();

            var village = _game.Village;
            int level = village.TradeLevel;
            float top = 82f;
            float bottom = UiBlocker.Height - BuildController.ReservedHeight - 8f;
            // Caps the frame at 560 and centres it vertically in the free band; for example, with
            // a bottom of 872 the band is 790, the height is 560 and the frame starts at 82 + 115
            // = 197.
            float height = UnityEngine.Mathf.Min(560f, bottom - top);
            var frame = new UnityEngine.Rect((UiBlocker.Width - Width) * 0.5f, top + (bottom - top - height) * 0.5f, Width, height);
            UiBlocker.Register(frame);
            // Draws a rectangle 2 units larger on each side first, then fills the frame over it,
            // leaving a 2-unit SandEdge border.
            Fill(new UnityEngine.Rect(frame.x - 2f, frame.y - 2f, frame.width + 4f, frame.height + 4f), SandEdge);
            Fill(frame, Sand);

            float x = frame.x + 16f;
            float y = frame.y + 10f;
            // Content width inside 16-unit margins: 900 − 32 = 868.
            float inner = Width - 32f;
            GUI.Label(new UnityEngine.Rect(x, y, 500f, 30f), "Marché inter-villages", _title);
            if (Popups.CloseButton(new UnityEngine.Rect(frame.xMax - 46f, y - 2f, 34f, 34f))) IsOpen = false;
            y += 38f;

            // A level of zero or less means no merchant, so capacity figures are only shown for a
            // positive level.
            string situation = level <= 0
                ? "<color=#c0392b><b>Le comptoir n'a pas de marchand</b></color> : embauche quelqu'un pour commercer."
                : $"<b>Niveau de commerce {level}</b> : {village.MaxOpenOffers(level)} offres au plus, {village.TradeLoad(level):0} par voyage, "
                  + $"retour de la montgolfière {village.TradeReturnDays(level)} jours après l'accord (×{village.Settings.TradeWinterDelayFactor:0.#} l'hiver).";
            GUI.Label(new UnityEngine.Rect(x, y, inner, 22f), situation, _small);
            y += 22f;
            // A local action message wins over the sync problem; the 24-unit step below is taken
            // whether or not a note is shown, so the layout does not jump.
            string note = _note ?? _sync?.Problem;
            if (!string.IsNullOrEmpty(note))
                GUI.Label(new UnityEngine.Rect(x, y, inner, 20f), "<color=#9a3412>" + note + "</color>", _small);
            y += 24f;

            string[] tabs = { "Offres des autres", "Mes échanges", "Proposer", "Colis" };
            // Splits the width into four buttons with 8-unit gaps: (868 − 24) / 4 = 211 each.
            float tabWidth = (inner - 8f * (tabs.Length - 1)) / tabs.Length;
            for (int i = 0; i < tabs.Length; i++)
            {
                if (GUI.Button(new UnityEngine.Rect(x + i * (tabWidth + 8f), y, tabWidth, 34f), tabs[i],
                    i == _tab ? _tabChosen : _tabStyle))
                {
                    _tab = i;
                    // Resets the shared scroll and clears the note so the new tab opens at its top
                    // without the old message.
                    _scroll = UnityEngine.Vector2.zero;
                    _note = null;
                }
            }
            y += RowHeight;

            // The body takes whatever height is left down to 12 units above the frame's bottom
            // edge.
            var body = new UnityEngine.Rect(x, y, inner, frame.yMax - y - 12f);
            if (_tab == 0) DrawOthers(village, body);
            else if (_tab == 1) DrawMine(village, body);
            else if (_tab == 2) DrawPropose(village, body);
            else DrawVillages(village, body);
        }

        // The other villages' offers, as read from the server.
        private void DrawOthers(Village village, UnityEngine.Rect area)
        {
            // No sync, no market read yet, or an empty offer list all lead to the same message;
            // IsBusy only changes its wording.
            var offers = _sync?.Market?.offers;
            if (offers == null || offers.Length == 0)
            {
                GUI.Label(new UnityEngine.Rect(area.x, area.y, area.width, 60f),
                    _sync != null && _sync.IsBusy ? "Lecture du marché…"
                        : "Aucune offre pour l'instant (le marché se relit toutes les 30 secondes).", _text);
                return;
            }

            // Content is 44 units per offer; the 20 units taken from the width leave room for the
            // vertical scrollbar forced on by the last argument.
            float height = offers.Length * RowHeight;
            _scroll = _drag.Apply(area, _scroll);
            // Inside the scroll view coordinates restart at 0,0, so each row is placed at i ×
            // RowHeight rather than relative to area.
            _scroll = GUI.BeginScrollView(area, _scroll, new UnityEngine.Rect(0f, 0f, area.width - 20f, height), false, true);
            for (int i = 0; i < offers.Length; i++)
            {
                var offer = offers[i];
                float rowY = i * RowHeight;
                Fill(new UnityEngine.Rect(0f, rowY + RowHeight - 1f, area.width - 20f, 1f), Line);

                GUI.Label(new UnityEngine.Rect(0f, rowY, 170f, RowHeight),
                    (offer.makerIsBot ? "" : "<b>joueur</b> ") + offer.maker, _text);
                DrawAmount(190f, rowY, "donne", offer.give, offer.giveAmount);
                DrawAmount(420f, rowY, "contre", offer.want, offer.wantAmount);

                // Accepting means paying what they want and receiving what they give.
                ResourceDef want = Resource(village, offer.want);
                ResourceDef give = Resource(village, offer.give);
                // An id this village cannot resolve is mapped to a failing result so that the
                // button is disabled and a reason is shown.
                TradeResult check = want == null || give == null
                    ? TradeResult.SameResource
                    : village.CanTrade(want, offer.wantAmount, give, offer.giveAmount);
                // A false GUI.enabled greys the button and ignores clicks; it is set back to true
                // right after so the reason label and later rows are drawn normally.
                GUI.enabled = check == TradeResult.Ok;
                if (GUI.Button(new UnityEngine.Rect(area.width - 150f, rowY + 5f, 126f, 34f), "Accepter", _button))
                {
                    // The shipment filled through ref is not used here; the exchange is shown
                    // later from village.Trades.
                    TradeShipment shipment = default;
                    // The casts truncate the offer's amounts toward zero, so 12.7 is accepted as
                    // 12.
                    var accepted = village.Actions.AcceptTradeOffer(offer.id, offer.maker, give, (int)offer.giveAmount,
                        want, (int)offer.wantAmount, ref shipment);
                    _note = accepted == TradeResult.Ok
                        ? "Accepté : il faut l'accord du serveur, puis la montgolfière partira."
                        : Reason(accepted);
                    // Requests a refresh so the accepted offer leaves the market list without
                    // waiting for the next periodic read.
                    _sync?.RefreshSoon();
                }
                GUI.enabled = true;
                if (check != TradeResult.Ok)
                    GUI.Label(new UnityEngine.Rect(area.width - 300f, rowY + 24f, 280f, 20f), Reason(check), _small);
            }
            GUI.EndScrollView();
        }

        // My own exchanges and parcels, each with where it stands.
        private void DrawMine(Village village, UnityEngine.Rect area)
        {
            // Reads the village's own trade list rather than server data, so this tab works
            // without a network read.
            var trades = village.Trades;
            if (trades.Count == 0)
            {
                GUI.Label(new UnityEngine.Rect(area.x, area.y, area.width, 60f),
                    "Aucun échange en cours. Propose une offre, ou accepte celle d'un autre village.", _text);
                return;
            }

            _scroll = _drag.Apply(area, _scroll);
            _scroll = GUI.BeginScrollView(area, _scroll,
                new UnityEngine.Rect(0f, 0f, area.width - 20f, trades.Count * RowHeight), false, true);
            for (int i = 0; i < trades.Count; i++)
            {
                var trade = trades[i];
                float rowY = i * RowHeight;
                Fill(new UnityEngine.Rect(0f, rowY + RowHeight - 1f, area.width - 20f, 1f), Line);
                // Outgoing parcels show only what is given, incoming parcels only what is
                // received, and exchanges show both sides.
                if (trade.Kind == TradeKind.ParcelOut)
                    DrawAmount(0f, rowY, "j'envoie", trade.Give.Id, trade.GiveAmount);
                else if (trade.Kind == TradeKind.ParcelIn)
                    DrawAmount(0f, rowY, "je reçois", trade.Want.Id, trade.WantAmount);
                else
                {
                    DrawAmount(0f, rowY, "je donne", trade.Give.Id, trade.GiveAmount);
                    DrawAmount(230f, rowY, "contre", trade.Want.Id, trade.WantAmount);
                }

                // The state column starts at 460 and stops 180 units before the right edge,
                // leaving room for the Retirer button.
                GUI.Label(new UnityEngine.Rect(460f, rowY, area.width - 640f, RowHeight), StateText(village, trade), _small);
                // Only my own offers still waiting in the Offered state can be withdrawn. Once
                // accepted or in flight they have no button.
                if (trade.Kind == TradeKind.Trade && trade.IsMyOffer
                    && trade.State == TradeState.Offered
                    && GUI.Button(new UnityEngine.Rect(area.width - 150f, rowY + 5f, 126f, 34f), "Retirer", _button))
                    _sync?.Withdraw(trade);
            }
            GUI.EndScrollView();
        }

        /// <summary>
        /// Builds the status line from the trade's kind and state; unhandled states give an empty
        /// string.
        /// </summary>
        private static string StateText(Village village, TradeShipment trade)
        {
            // Converts the remaining ticks into days at 1440 ticks per day, floored at zero; 2000
            // ticks left gives 1.39 and shows "2 jours".
            float days = UnityEngine.Mathf.Max(0f, (trade.ReturnTick - village.Clock.Tick) / 1440f);
            // The plural is used only above exactly one day, so 1.0 shows "1 jour" and 0.5 rounds
            // up to "1 jour" as well.
            string left = $"{UnityEngine.Mathf.CeilToInt(days)} jour{(days > 1f ? "s" : "")}";
            // An incoming parcel with no days left is shown hovering over the village, waiting for
            // a free trading post.
            if (trade.Kind == TradeKind.ParcelIn)
            {
                if (trade.State == TradeState.Landing)
                    return $"Le colis de {trade.Partner} est là : on le décharge ({trade.Picked:0}/{trade.WantAmount:0}).";
                return days > 0f
                    ? "Colis de " + trade.Partner + " : il arrive dans " + left + "."
                    : "Colis de " + trade.Partner + " : au-dessus du village, il attend un comptoir libre.";
            }
            if (trade.Kind == TradeKind.ParcelOut)
            {
                switch (trade.State)
                {
                    case TradeState.Offered:
                        // A destination starting with "@" marks a gift to a friend, the same
                        // prefix DrawVillages builds from the friend field.
                        return (trade.Destination.StartsWith("@") ? "Cadeau" : "Colis") + " pour " + trade.Partner + " : en attente du serveur.";
                    case TradeState.AwaitingPad:
                        return "Colis pour " + trade.Partner + " : la montgolfière attend son tour.";
                    case TradeState.Loading:
                        return $"Colis pour {trade.Partner} : le marchand charge la montgolfière ({trade.Carried:0}/{trade.GiveAmount:0}).";
                    case TradeState.Away:
                        return "En route vers " + trade.Partner + " : retour à vide dans " + left + ".";
                    case TradeState.Landing:
                        return "De retour : elle se pose.";
                    default:
                        return string.Empty;
                }
            }
            switch (trade.State)
            {
                case TradeState.Offered:
                    // A ServerId of zero means the offer has not yet been published to the server.
                    return trade.ServerId != 0
                        ? "Publiée : en attente d'un village intéressé."
                        : "Pas encore publiée (en attente du réseau).";
                case TradeState.Accepting:
                    return "Acceptée chez " + trade.Partner + " : en attente de l'accord du serveur.";
                case TradeState.AwaitingPad:
                    return "Accord avec " + trade.Partner + " : la montgolfière attend son tour (une seule par comptoir).";
                case TradeState.Loading:
                    return $"Accord avec {trade.Partner} : le marchand charge la montgolfière ({trade.Carried:0}/{trade.GiveAmount:0}).";
                case TradeState.Away:
                    return $"En vol vers {trade.Partner} : retour dans {left}.";
                case TradeState.Landing:
                    return $"De retour : on décharge ({trade.Picked:0}/{trade.WantAmount:0}).";
                default:
                    return string.Empty;
            }
        }

        // A new offer: something from my storages against something I want, with its value as the server rates it.
        private void DrawPropose(Village village, UnityEngine.Rect area)
        {
            int level = village.TradeLevel;
            // Uses at least level 1 so the form still works without a merchant; the load is
            // floored and kept at 1 or more, for example 25.6 gives 25.
            int maxBulk = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.FloorToInt(village.TradeLoad(UnityEngine.Mathf.Max(1, level))));
            _scroll = _drag.Apply(area, _scroll);
            _scroll = GUI.BeginScrollView(area, _scroll, new UnityEngine.Rect(0f, 0f, area.width - 20f, _proposeHeight), false, true);
            // Rebases area to the scroll view's own coordinates, so x and y below start at 0.
            area = new UnityEngine.Rect(0f, 0f, area.width - 20f, area.height);
            float x = area.x;
            float y = area.y;

            GUI.Label(new UnityEngine.Rect(x, y, area.width, 22f), "<b>Je donne</b> (ce que j'ai dans mes stockages) :", _text);
            y += 26f;
            // Only resources with at least one whole unit in storage can be offered.
            _choices.Clear();
            var all = village.Definitions.Resources;
            for (int i = 0; i < all.Count; i++)
                if (village.AvailableInStorages(all[i]) >= 1f)
                    _choices.Add(all[i]);
            y = DrawPicker(x, y, area.width, _choices, ref _give);
            // Stock is the available amount floored; it is read for _give even if that resource
            // has since dropped out of the choices.
            int stock = _give == null ? 0 : UnityEngine.Mathf.FloorToInt(village.AvailableInStorages(village.Definitions.Resource(_give)));
            // The upper bound is the smaller of load and stock but never below 1; with a load of
            // 25 and a stock of 7 the amount stays within 1 to 7, and with no stock it stays at 1.
            _giveAmount = UnityEngine.Mathf.Clamp(_giveAmount, 1, UnityEngine.Mathf.Max(1, UnityEngine.Mathf.Min(maxBulk, stock)));
            y = DrawCounter(x, y, ref _giveAmount, UnityEngine.Mathf.Max(1, UnityEngine.Mathf.Min(maxBulk, stock)), _give, stock);

            GUI.Label(new UnityEngine.Rect(x, y, area.width, 22f), "<b>Contre</b> :", _text);
            y += 26f;
            _choices.Clear();
            // Any resource except the one being given can be asked for, whether or not it is in
            // storage.
            for (int i = 0; i < all.Count; i++)
                if (all[i].Id != _give) _choices.Add(all[i]);
            y = DrawPicker(x, y, area.width, _choices, ref _want);
            _wantAmount = UnityEngine.Mathf.Clamp(_wantAmount, 1, maxBulk);
            // A stock of −1 tells DrawCounter to leave out the stock line.
            y = DrawCounter(x, y, ref _wantAmount, maxBulk, _want, -1);

            // Tells the poster whether a bot village would take the deal, or only a player.
            if (_give != null && _want != null && _sync != null)
            {
                float giving = _sync.ValueOf(_give) * _giveAmount;
                float asking = _sync.ValueOf(_want) * _wantAmount;
                // The deal counts as fair when the value given reaches 80% of the value asked;
                // giving 20 against asking 24 passes, since 0.8 × 24 = 19.2.
                bool fair = giving >= asking * 0.8f;
                GUI.Label(new UnityEngine.Rect(x, y, area.width - 200f, 40f),
                    $"Valeur : je donne {giving:0.#}, je demande {asking:0.#}. "
                    + (fair ? "<color=#2e7d32>Un village bot l'acceptera.</color>"
                        : "<color=#c77a00>Trop cher pour un bot : seul un joueur pourrait l'accepter.</color>"),
                    _small);
            }

            var giveResource = _give != null ? village.Definitions.Resource(_give) : null;
            var wantResource = _want != null ? village.Definitions.Resource(_want) : null;
            // Until both resources are picked the check fails so the button stays disabled; the
            // reason label below needs both picked, so an empty form shows no complaint.
            var check = giveResource == null || wantResource == null
                ? TradeResult.SameResource : village.CanTrade(giveResource, _giveAmount, wantResource, _wantAmount);
            GUI.enabled = check == TradeResult.Ok;
            if (GUI.Button(new UnityEngine.Rect(area.xMax - 180f, y, 170f, 38f), "Proposer", _button))
            {
                TradeShipment shipment = default;
                var posted = village.Actions.CreateTradeOffer(giveResource, _giveAmount, wantResource, _wantAmount, ref shipment);
                _note = posted == TradeResult.Ok ? "Offre mise de côté au comptoir : elle part sur le marché." : Reason(posted);
                // On success the view switches to the exchanges tab, where the new offer appears.
                if (posted == TradeResult.Ok) _tab = 1;
                _sync?.RefreshSoon();
            }
            GUI.enabled = true;
            if (check != TradeResult.Ok && giveResource != null && wantResource != null)
                GUI.Label(new UnityEngine.Rect(area.xMax - 380f, y + 40f, 370f, 20f), Reason(check), _small);
            // Records the laid-out height plus room for the button and reason line, for the next
            // pass's scroll view.
            _proposeHeight = y + 70f;
            GUI.EndScrollView();
        }

        // Parcels: to one of my other villages on the server, or as a gift to a friend by player name.
        private void DrawVillages(Village village, UnityEngine.Rect area)
        {
            // Stays null until TradeSync has read this account's villages, which needs an account
            // and the network.
            var parcels = _sync?.Parcels;
            if (parcels == null)
            {
                GUI.Label(new UnityEngine.Rect(area.x, area.y, area.width, 60f),
                    _sync != null && _sync.IsBusy ? "Lecture de tes villages…"
                        : "Tes villages se lisent sur le serveur (il faut un compte et le réseau).", _text);
                return;
            }

            int level = village.TradeLevel;
            int maxBulk = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.FloorToInt(village.TradeLoad(UnityEngine.Mathf.Max(1, level))));
            _scroll = _drag.Apply(area, _scroll);
            _scroll = GUI.BeginScrollView(area, _scroll, new UnityEngine.Rect(0f, 0f, area.width - 20f, _villagesHeight), false, true);
            area = new UnityEngine.Rect(0f, 0f, area.width - 20f, area.height);
            float x = area.x;
            float y = area.y;
            // A missing village list is treated as empty.
            var villages = parcels.villages ?? new TradeSync.ParcelVillage[0];

            GUI.Label(new UnityEngine.Rect(x, y, area.width, 22f), "<b>Envoyer à un de mes villages</b> :", _text);
            y += 28f;
            float buttonX = x;
            string destinationName = null;
            if (villages.Length == 0)
            {
                GUI.Label(new UnityEngine.Rect(x, y, area.width, 40f),
                    "Tu n'as pas d'autre village sur le serveur : commence une autre partie avec ton compte, tes villages pourront s'envoyer des colis.", _small);
                y += 4f;
            }
            for (int i = 0; i < villages.Length; i++)
            {
                // Each button fits its name plus 24 units, clamped to 120–300, and wraps to a new
                // row 42 units lower when it would pass the right edge.
                float buttonWidth = UnityEngine.Mathf.Clamp(_button.CalcSize(new GUIContent(villages[i].name)).x + 24f, 120f, 300f);
                if (buttonX + buttonWidth > area.xMax)
                {
                    buttonX = x;
                    y += 42f;
                }
                // A village is highlighted only while the friend field is not in use.
                bool chosen = !_toFriend && villages[i].slot == _destination;
                if (GUI.Button(new UnityEngine.Rect(buttonX, y, buttonWidth, 36f), villages[i].name, chosen ? _tabChosen : _tabStyle))
                {
                    _destination = villages[i].slot;
                    _toFriend = false;
                }
                // If the chosen slot is no longer in the list, destinationName stays null and the
                // destination is cleared below.
                if (!_toFriend && villages[i].slot == _destination) destinationName = villages[i].name;
                buttonX += buttonWidth + 8f;
            }
            y += 46f;

            GUI.Label(new UnityEngine.Rect(x, y, 330f, 32f), "<b>Ou offrir à un ami</b> (son nom de joueur) :", _text);
            // The friend's name is limited to 24 characters.
            string typed = GUI.TextField(new UnityEngine.Rect(x + 340f, y, 260f, 32f), _friend, 24, _field);
            // Only an edit changes _toFriend, so after clicking a village the typed name stays
            // visible but unused until the field is edited again.
            if (typed != _friend)
            {
                _friend = typed;
                _toFriend = _friend.Trim().Length > 0;
            }
            // Rebuilt on every pass from the trimmed name, with the "@" prefix that marks a friend
            // destination.
            if (_toFriend)
            {
                _destination = "@" + _friend.Trim();
                destinationName = _friend.Trim();
            }
            else if (destinationName == null) _destination = null;
            y += 42f;

            GUI.Label(new UnityEngine.Rect(x, y, area.width, 22f), "<b>J'envoie</b> (ce que j'ai dans mes stockages) :", _text);
            y += 26f;
            _choices.Clear();
            var all = village.Definitions.Resources;
            for (int i = 0; i < all.Count; i++)
                if (village.AvailableInStorages(all[i]) >= 1f)
                    _choices.Add(all[i]);
            y = DrawPicker(x, y, area.width, _choices, ref _parcel);
            int stock = _parcel == null ? 0 : UnityEngine.Mathf.FloorToInt(village.AvailableInStorages(village.Definitions.Resource(_parcel)));
            // Same clamp as the proposal form: between 1 and the smaller of load and stock.
            _parcelAmount = UnityEngine.Mathf.Clamp(_parcelAmount, 1, UnityEngine.Mathf.Max(1, UnityEngine.Mathf.Min(maxBulk, stock)));
            y = DrawCounter(x, y, ref _parcelAmount, UnityEngine.Mathf.Max(1, UnityEngine.Mathf.Min(maxBulk, stock)), _parcel, stock);

            GUI.Label(new UnityEngine.Rect(x, y, area.width - 200f, 58f),
                $"La montgolfière part chargée et revient à vide en {village.TradeReturnDays(UnityEngine.Mathf.Max(1, level))} "
                + $"jours. Le village qui reçoit voit arriver le colis {village.Settings.ParcelTravelDays:0.#} jours après l'avoir ouvert ; "
                + "il lui faut un comptoir (sa plateforme suffit). Un cadeau va au premier village de ton ami qui en a un.",
                _small);

            var parcelResource = _parcel != null ? village.Definitions.Resource(_parcel) : null;
            // The parcel check covers only resource and amount; whether a destination is set is
            // tested separately in GUI.enabled.
            var check = parcelResource == null
                ? TradeResult.SameResource : village.CanSendParcel(parcelResource, _parcelAmount);
            GUI.enabled = check == TradeResult.Ok && _destination != null;
            if (GUI.Button(new UnityEngine.Rect(area.xMax - 180f, y, 170f, 38f), "Envoyer", _button))
            {
                TradeShipment shipment = default;
                // The destination passed is either a village slot or "@" followed by the friend's
                // name.
                var sent = village.Actions.SendParcel(_destination, destinationName, parcelResource, _parcelAmount, ref shipment);
                _note = sent == TradeResult.Ok
                    ? (_toFriend
                        ? "Cadeau pour " + destinationName + " mis de côté : la montgolfière va partir."
                        : "Colis pour " + destinationName + " mis de côté : la montgolfière va partir.")
                    : Reason(sent);
                if (sent == TradeResult.Ok) _tab = 1;
                _sync?.RefreshSoon();
            }
            GUI.enabled = true;
            if (check != TradeResult.Ok && parcelResource != null)
                GUI.Label(new UnityEngine.Rect(area.xMax - 380f, y + 40f, 370f, 20f), Reason(check), _small);
            y += 66f;

            // Parcels waiting on the server that this village has not taken in yet.
            int waiting = 0;
            if (parcels.incoming != null)
                for (int i = 0; i < parcels.incoming.Length; i++)
                    if (!village.HasParcel(parcels.incoming[i].id)) waiting++;
            if (waiting > 0)
            {
                GUI.Label(new UnityEngine.Rect(x, y, area.width, 22f), waiting == 1
                    ? "<b>1 colis</b> (de tes villages ou d'un ami) attend : il arrive dès que ce village a un comptoir."
                    : $"<b>{waiting} colis</b> (de tes villages ou d'amis) attendent : ils arrivent dès que ce village a un comptoir.",
                    _small);
                y += 26f;
            }
            // Records the laid-out height for the next pass's scroll view.
            _villagesHeight = y + 10f;
            GUI.EndScrollView();
        }

        // ---- drawing helpers -------------------------------------------------

        private float DrawPicker(float x, float y, float width, List<ResourceDef> choices, ref string chosen)
        {
            int perRow = UnityEngine.Mathf.Max(1, UnityEngine.Mathf.FloorToInt(width / RowHeight));
            for (int i = 0; i < choices.Count; i++)
            {
                var rect = new UnityEngine.Rect(x + i % perRow * RowHeight, y + i / perRow * RowHeight, 38f, 38f);
                var icon = _icons.Get(choices[i].Id);
                // With an icon the name becomes the button's tooltip; without one the name is the
                // button's text.
                var content = icon != null ? new GUIContent(icon, GameTexts.Name(choices[i].Id)) : new GUIContent(GameTexts.Name(choices[i].Id));
                if (GUI.Button(rect, content, choices[i].Id == chosen ? _iconChosen : _icon)) chosen = choices[i].Id;
            }
            int rows = UnityEngine.Mathf.Max(1, (choices.Count + perRow - 1) / perRow);
            return y + rows * RowHeight + 2f;
        }

        /// <summary>
        /// Draws −10 and −1 at x and x + 56, the amount at x + 116, and +1 and +10 at x + 220 and x
        /// + 276. Each click clamps to 1..max, so 5 plus 10 with a max of 7 gives 7. A negative
        /// stock hides the stock line. The return value is the y for the next row.
        /// </summary>
        private float DrawCounter(float x, float y, ref int amount, int max, string resource, int stock)
        {
            int[] steps = { -10, -1, +1, +10 };
            for (int i = 0; i < steps.Length; i++)
            {
                var button = new UnityEngine.Rect(x + (i < 2 ? i * 56f : 220f + (i - 2) * 56f), y, 50f, 32f);
                if (GUI.Button(button, steps[i] > 0 ? "+" + steps[i] : steps[i].ToString(), _button))
                    amount = UnityEngine.Mathf.Clamp(amount + steps[i], 1, max);
            }
            string unit = resource == null ? "?" : GameTexts.Unit(resource, amount);
            GUI.Label(new UnityEngine.Rect(x + 116f, y, 100f, 32f), $"<b>{amount}</b> {unit}", _text);
            if (stock >= 0)
                GUI.Label(new UnityEngine.Rect(x + 340f, y, 300f, 32f), $"(j'en ai {stock}, {max} au plus par voyage)", _small);
            return y + 40f;
        }

        /// <summary>
        /// Draws a verb, the resource icon and the amount with no decimals; the unit word is chosen
        /// from the amount rounded up.
        /// </summary>
        private void DrawAmount(float x, float y, string verb, string resource, float amount)
        {
            GUI.Label(new UnityEngine.Rect(x, y, 70f, RowHeight), verb, _small);
            var icon = _icons.Get(resource);
            if (icon != null) GUI.DrawTexture(new UnityEngine.Rect(x + 68f, y + 8f, 28f, 28f), icon, ScaleMode.ScaleToFit);
            GUI.Label(new UnityEngine.Rect(x + 100f, y, 130f, RowHeight), $"{amount:0} {GameTexts.Unit(resource, UnityEngine.Mathf.CeilToInt(amount))}", _text);
        }

        /// <summary>
        /// Returns null for a null or unknown id, which both callers turn into a failed check.
        /// </summary>
        private static ResourceDef Resource(Village village, string id)
            => id != null && village.Definitions.TryGetResource(id, out var definition) ? definition : null;

        /// <summary>
        /// Maps each result to a French message; Ok and any value not listed get the generic
        /// "Impossible pour l'instant".
        /// </summary>
        private static string Reason(TradeResult result)
        {
            switch (result)
            {
                case TradeResult.NoTradingPost: return "Il faut un comptoir avec son marchand.";
                case TradeResult.TooManyOffers: return "Trop d'échanges en attente pour ce niveau de comptoir.";
                case TradeResult.NotEnough: return "Pas assez dans les stockages.";
                case TradeResult.TooMuch: return "Trop lourd pour une montgolfière de ce niveau.";
                case TradeResult.InvalidAmount: return "Une quantité entière, au moins 1.";
                case TradeResult.SameResource: return "Choisis deux ressources différentes.";
                case TradeResult.WrongState: return "Déjà accepté.";
                case TradeResult.UnknownVillage: return "Choisis un de tes villages, ou écris le nom d'un ami.";
                default: return "Impossible pour l'instant.";
            }
        }

        /// <summary>
        /// Tints the shared white texture through GUI.color and restores the previous colour so
        /// later controls are not tinted.
        /// </summary>
        private static void Fill(UnityEngine.Rect rect, UnityEngine.Color color)
        {
            var previous = GUI.color;
            GUI.color = color;
            GUI.DrawTexture(rect, UnityEngine.Texture2D.whiteTexture);
            GUI.color = previous;
        }

        /// <summary>
        /// Runs its body once: _title doubles as the flag that the styles exist. Chosen tabs and
        /// chosen icons get solid backgrounds so the current choice stands out.
        /// </summary>
        private void CreateStyles()
        {
            if (_title != null) return;
            _title = new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = UnityEngine.FontStyle.Bold };
            _text = new GUIStyle(GUI.skin.label) { fontSize = 15, alignment = UnityEngine.TextAnchor.MiddleLeft, richText = true, wordWrap = true };
            _small = new GUIStyle(GUI.skin.label) { fontSize = 13, wordWrap = true, richText = true, alignment = UnityEngine.TextAnchor.MiddleLeft };
            _title.normal.textColor = Ink;
            _text.normal.textColor = Ink;
            _small.normal.textColor = Ink;
            _button = new GUIStyle(GUI.skin.button) { fontSize = 16, fontStyle = UnityEngine.FontStyle.Bold };
            _field = new GUIStyle(GUI.skin.textField) { fontSize = 16, alignment = UnityEngine.TextAnchor.MiddleLeft };
            _tabStyle = new GUIStyle(GUI.skin.button) { fontSize = 15 };
            _tabChosen = new GUIStyle(_tabStyle) { fontStyle = UnityEngine.FontStyle.Bold };
            var tabBack = Solid(new UnityEngine.Color(0.55f, 0.38f, 0.20f));
            _tabChosen.normal.background = tabBack;
            _tabChosen.hover.background = tabBack;
            _tabChosen.active.background = tabBack;
            _tabChosen.normal.textColor = UnityEngine.Color.white;
            _tabChosen.hover.textColor = UnityEngine.Color.white;
            _icon = new GUIStyle(GUI.skin.button) { padding = new UnityEngine.RectOffset(4, 4, 4, 4) };
            _iconChosen = new GUIStyle(_icon);
            var iconBack = Solid(new UnityEngine.Color(1f, 0.82f, 0.35f));
            _iconChosen.normal.background = iconBack;
            _iconChosen.hover.background = iconBack;
        }

        /// <summary>
        /// Makes a 1×1 texture of one colour; Apply uploads the pixel, and DontSave keeps the
        /// texture from being saved with the scene.
        /// </summary>
        private static UnityEngine.Texture2D Solid(UnityEngine.Color color)
        {
            var texture = new UnityEngine.Texture2D(1, 1) { hideFlags = UnityEngine.HideFlags.DontSave };
            texture.SetPixel(0, 0, color);
            texture.Apply();
            return texture;
        }
    }
}
