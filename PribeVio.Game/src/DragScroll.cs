using UnityEngine;

namespace PribeVio.Game
{
    /// <summary>
    /// Le défilement au glisser : un appui suivi d'un glisser dans une zone la fait défiler,
    /// comme sur un écran tactile.
    /// </summary>
    internal sealed class DragScroll
    {
        // En dessous, un léger bougé pendant un clic n'est pas un geste : on ne bouge pas.
        private const float Threshold = 10f;

        // La dernière colonne de la zone appartient à l'ascenseur IMGUI qu'elle abrite parfois :
        // un appui posé dessus reste à l'ascenseur.
        private const float ScrollbarGutter = 24f;

        private bool _pressed;
        private bool _dragging;
        private Vector2 _pressAt;

        public bool IsDragging
        {
            get { return _dragging; }
        }

        /// <summary>
        /// À appeler avec la zone et la position de défilement courante. Un glisser au-delà du
        /// seuil fait défiler le contenu et annule le clic en cours ; un simple toucher reste un clic.
        /// </summary>
        public Vector2 Apply(Rect area, Vector2 scroll)
        {
            Event e = Event.current;

            switch (e.type)
            {
                case EventType.MouseDown:
                    _dragging = false;
                    _pressAt = e.mousePosition;
                    _pressed = area.Contains(e.mousePosition)
                        && e.mousePosition.x < area.xMax - ScrollbarGutter;
                    break;

                case EventType.MouseDrag:
                    if (_pressed)
                    {
                        if (!_dragging && (e.mousePosition - _pressAt).sqrMagnitude
                            > Threshold * Threshold)
                        {
                            _dragging = true;
                            // Clearing hotControl cancels a button already pressed, so releasing
                            // after a drag doesn't click it.
                            GUIUtility.hotControl = 0; // plus de bouton appuyé : plus aucun clic
                            GUIUtility.keyboardControl = 0; // le cadre de saisie ne doit pas s'allumer
                        }

                        if (_dragging)
                        {
                            // Only y is scrolled, and no clamp is applied here; limits are left to
                            // the scroll view that uses the value.
                            scroll.y -= e.delta.y; // le contenu suit le doigt, comme un écran tactile
                            e.Use();
                        }
                    }
                    break;

                case EventType.MouseUp:
                    // The release that ends a drag is consumed so that no control takes it as a
                    // click.
                    if (_dragging) e.Use(); // le geste n'est pas un clic
                    _pressed = false;
                    _dragging = false;
                    break;
            }

            return scroll;
        }
    }
}
