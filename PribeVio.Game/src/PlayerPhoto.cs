/*
 * Keeps the player's avatar choice and optional oval photo, draws them with IMGUI, and keeps them
 * in step with the server. The avatar is a PlayerPrefs string: "mimo:N", "photo" or a portrait
 * face, where the last two may carry a "-cN" hat-colour suffix. A capture runs FrameFor, then
 * DrawCamera for the preview, then Take, Render into a 240×300 oval-masked buffer, Encode and
 * Keep, which writes the PNG and caches its texture. Edits raise pending flags. Sync then pushes
 * or pulls the avatar and photo and uploads a composed 256×256 portrait when its signature
 * changes.
 */
using System.Collections;
using System.IO;
using UnityEngine;
namespace PribeVio.Game
{
    /// <summary>
    /// La photo optionnelle du joueur, un OVAL 240×300 semblable au cadre de carte du jeu original.
    /// Les pixels hors de l’ovale sont transparents.
    /// </summary>
    public static class PlayerPhoto
    {
        /// <summary>
        /// Le cadre oval, en pixels : mêmes dimensions que la photo stockée.
        /// </summary>
        public const int Width = 240;
        public const int Height = 300;
        /// <summary>
        /// 240 / 300 = 0.8. It sizes the oval's width from a height and scales portrait frames.
        /// </summary>
        public const float Aspect = Width / (float)Height;

        /// <summary>
        /// Holds the ETag of the photo last exchanged with the server. It is sent back on download
        /// so the server can answer 304.
        /// </summary>
        private const string ETagKey = "player.photoEtag";
        private const string AvatarKey = "player.avatar";
        /// <summary>
        /// L’avatar choisi attend d’être envoyé au serveur.
        /// </summary>
        private const string AvatarPendingKey = "player.avatarPending";
        /// <summary>
        /// Edge of the square portrait canvas. It also goes into PortraitSignature, so changing it
        /// forces a resend.
        /// </summary>
        public const int PortraitSize = 256;
        /// <summary>
        /// Holds the PortraitSignature of the last portrait the server accepted.
        /// </summary>
        private const string PortraitSentKey = "player.portraitSent";
        /// <summary>
        /// Counter bumped by every Write, so a new photo changes the portrait signature even when
        /// the avatar string stays the same.
        /// </summary>
        private const string PhotoStampKey = "player.photoStamp";
        /// <summary>
        /// Avatar composé de la photo personnelle.
        /// </summary>
        public const string PhotoAvatar = "photo";
        /// <summary>
        /// Set to 1 when the local photo, or its absence, must be pushed. Forget clears it, and so
        /// does a successful sync.
        /// </summary>
        private const string PendingKey = "player.photoPending";
        private static Texture2D _texture;
        /// <summary>
        /// Separates "not read from disk yet" from "read, and there is no photo", so a missing or
        /// unreadable file is not read again on every access.
        /// </summary>
        private static bool _loaded;
        /// <summary>
        /// Chapeau dessiné sur les avatars.
        /// </summary>
        private static Texture2D _hat;
        /// <summary>
        /// Degrees used by DrawHat on screen and by BlitHat in the portrait.
        /// </summary>
        private const float HatTilt = 8f;

        /// <summary>
        /// SendPortrait waits on it and ComposePortrait takes Mimo faces from it. When it is null,
        /// the Mimo branch of ComposePortrait returns null.
        /// </summary>
        public static IconFactory Icons { get; set; }

        /// <summary>
        /// L’avatar choisi, ou à défaut le Mimo de la couleur du joueur.
        /// </summary>
        public static string Avatar
        {
            get
            {
                string raw = RawAvatar;
                // Nothing is stored for the fallback. With no stored avatar, HatColorIndex comes
                // from the name hash, giving for example "mimo:3".
                return raw.Length > 0 ? raw : "mimo:" + HatColorIndex().ToString();
            }
        }

        private static string RawAvatar
        {
            // The stored value as it is, possibly empty, unlike Avatar.
            get { return PlayerPrefs.GetString(AvatarKey, string.Empty); }
        }

        /// <summary>
        /// Le visage de l’avatar, sans le marqueur « -cN » de couleur du chapeau.
        /// </summary>
        public static string FaceOf(string avatar)
        {
            // "photo-c2" gives marker 5, "2" parses, and the result is "photo". "mimo:4" has no
            // marker and comes back unchanged. marker > 0 leaves a string that begins with "-c"
            // whole, and so does one with a non-numeric tail.
            int marker = avatar.LastIndexOf("-c", System.StringComparison.Ordinal);
            return marker > 0 && int.TryParse(avatar.Substring(marker + 2), out _)
                ? avatar.Substring(0, marker)
                : avatar;
        }

        /// <summary>
        /// Indice du chapeau porté par l’avatar, ou −1 s’il n’en a pas.
        /// </summary>
        public static int HatOf(string avatar)
        {
            // A Mimo carries its hat in its index, so "mimo:3" gives 3. Otherwise the suffix must
            // lie in [0, HatColorCount), and "photo" without a suffix gives −1.
            int mimo = MimoIndexOf(avatar);
            if (mimo >= 0) return mimo;
            int marker = avatar.LastIndexOf("-c", System.StringComparison.Ordinal);
            return marker > 0
                && int.TryParse(avatar.Substring(marker + 2), out int hat)
                && hat >= 0 && hat < MimoView.HatColorCount
                ? hat : -1;
        }

        /// <summary>
        /// La valeur que prend l’avatar si l’on y montre ce chapeau.
        /// </summary>
        public static string WithHat(string face, int hat)
        {
            // A Mimo's colour is its index, so WithHat("mimo:1", 4) gives "mimo:4". Any other face
            // gets "-c4" appended, so pass a face already stripped by FaceOf or suffixes stack.
            if (MimoIndexOf(face) < 0)
                return face + "-c" + hat.ToString();
            return "mimo:" + hat.ToString();
        }
        /// <summary>
        /// Colore le chapeau sans changer le visage choisi, photo ou cadre.
        /// </summary>
        public static void SetHatColor(int hat)
        {
            // Reads Avatar rather than RawAvatar, so with nothing stored the default Mimo is
            // resolved first and stored as "mimo:hat".
            SetAvatar(WithHat(FaceOf(Avatar), hat));
        }
        /// <summary>
        /// Le choix compte pour tous les jeux : le serveur le reçoit à la prochaine synchronisation.
        /// </summary>
        public static void SetAvatar(string avatar)
        {
            PlayerPrefs.SetString(AvatarKey, avatar);
            // SyncFaceAndPhoto pushes instead of pulling while this flag is set.
            PlayerPrefs.SetInt(AvatarPendingKey, 1);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Indice du Mimo d’un avatar « mimo:N », ou −1.
        /// </summary>
        public static int MimoIndexOf(string avatar)
        {
            // "mimo:" is five characters, so Substring(5) is the index. A non-numeric or
            // out-of-range index gives −1, and DrawFace then treats the string as a portrait face.
            return avatar.StartsWith("mimo:", System.StringComparison.Ordinal)
                && int.TryParse(avatar.Substring(5), out int hat)
                && hat >= 0 && hat < MimoView.HatColorCount ? hat : -1;
        }

        /// <summary>
        /// Dessine le visage de l’avatar dans le carré : la photo en ovale, un Mimo ou un portrait.
        /// </summary>
        public static void DrawFace(Rect square, IconFactory icons,
                                    string avatar = null, bool tilt = true)
        {
            // Only the face comes from the argument. DrawHat takes its colour from HatColorIndex,
            // which reads the stored avatar.
            avatar = FaceOf(avatar ?? Avatar);
            if (avatar == PhotoAvatar && Texture != null)
            {
                // Le cadre est un ovale vertical ; la photo s’y adapte sans déborder.
                float w = square.height * 0.78f * Aspect;
                float h = square.height * 0.78f;
                Rect photo = new Rect(square.center.x - w * 0.5f,
                                      square.center.y - h * 0.5f + square.height * 0.04f,
                                      w, h);
                GUI.DrawTexture(photo, Texture);
                DrawHat(photo, tilt);
                return;
            }

            int mimo = MimoIndexOf(avatar);
            // "photo" with no loaded texture falls back to the Mimo face of the player's hat
            // colour. No hat is drawn on a Mimo.
            if (mimo >= 0 || avatar == PhotoAvatar)
            {
                Texture2D face = icons != null
                    ? icons.Get(IconFactory.MimoFaceFor(mimo >= 0 ? mimo : HatColorIndex()))
                    : null;
                if (face != null)
                    GUI.DrawTexture(new Rect(square.x + square.width * 0.08f,
                                             square.y + square.height * 0.04f,
                                             square.width * 0.84f, square.height * 0.84f),
                                    face, ScaleMode.ScaleToFit);
                return;
            }

            // A portrait face with no texture draws nothing. Otherwise the card is 0.8 of the
            // square in each direction, offset 10% and 18%, and the hat rect is inset 12% across
            // and 8% down.
            Texture2D portrait = AvatarFaces.Get(avatar);
            if (portrait == null) return;
            Rect card = new Rect(square.x + square.width * 0.1f,
                                 square.y + square.height * 0.18f,
                                 square.width * Aspect, square.height * Aspect);
            GUI.DrawTexture(card, portrait, ScaleMode.ScaleToFit);
            DrawHat(new Rect(card.x + card.width * 0.12f, card.y + card.height * 0.08f,
                             card.width * 0.76f, card.height), tilt);
        }
        private static string Folder
        {
            // Forget deletes this whole folder, not just the PNG.
            get { return Path.Combine(Application.persistentDataPath, "joueur"); }
        }
        private static string FilePath
        {
            get { return Path.Combine(Folder, "photo.png"); }
        }

        public static Texture2D Texture
        {
            get
            {
                // The file is read once. An IOException or an undecodable file leaves _texture
                // null with _loaded true, so it stays null until Write or SetTexture.
                if (_loaded) return _texture;
                _loaded = true;
                try
                {
                    if (File.Exists(FilePath))
                        _texture = Decode(File.ReadAllBytes(FilePath));
                }
                catch (IOException e)
                {
                    Debug.LogWarning("Photo du joueur illisible : " + e.Message);
                }
                return _texture;
            }
        }

        public static void Keep(byte[] png)
        {
            // Write bumps the stamp, saves the file and swaps the cached texture.
            Write(png);
            // HatColorIndex runs before SetAvatar overwrites the stored value, so the colour
            // carries over: "mimo:3" becomes "photo-c3".
            SetAvatar(WithHat(PhotoAvatar, HatColorIndex()));
            // Un nouvel envoi annule une suppression encore en route.
            PlayerPrefs.SetInt(PendingKey, 1);
            // The old ETag no longer matches the file. The upload reply supplies a new one.
            PlayerPrefs.DeleteKey(ETagKey);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// La supprime ici tout de suite ; le serveur l’apprendra à la prochaine synchronisation.
        /// </summary>
        public static void Remove()
        {
            // Forget clears PendingKey, so it has to run before the flag is set again below.
            Forget();
            // Leaves the photo face but keeps the colour: "photo-c2" becomes "mimo:2". An empty
            // stored avatar is left alone.
            if (FaceOf(RawAvatar) == PhotoAvatar)
                SetAvatar("mimo:" + HatColorIndex().ToString());
            // With the file gone, this flag makes the next sync send a delete.
            PlayerPrefs.SetInt(PendingKey, 1);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Works only locally and raises no pending flag. SyncFaceAndPhoto calls it when the server
        /// reports no photo.
        /// </summary>
        public static void Forget()
        {
            try
            {
                if (Directory.Exists(Folder))
                    Directory.Delete(Folder, true);
            }
            catch (IOException e)
            {
                Debug.LogWarning("Photo du joueur : " + e.Message);
            }

            // Destroys the cached texture and marks it loaded, so Texture returns null without
            // reading the disk.
            SetTexture(null);
            PlayerPrefs.DeleteKey(ETagKey);
            PlayerPrefs.DeleteKey(PendingKey);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// À la déconnexion d’un compte : oublie la photo, l’avatar et le portrait envoyé.
        /// </summary>
        public static void ForgetAll()
        {
            Forget();
            PlayerPrefs.DeleteKey(AvatarKey);
            PlayerPrefs.DeleteKey(AvatarPendingKey);
            PlayerPrefs.DeleteKey(PortraitSentKey);
            // Clearing the stamp restarts its count for the next account.
            PlayerPrefs.DeleteKey(PhotoStampKey);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Run it as a coroutine; each nested enumerator finishes before the next begins. The
        /// portrait goes last so its signature sees any avatar just pulled from the server.
        /// </summary>
        public static IEnumerator Sync()
        {
            // D’abord l’avatar et la photo, puis le portrait composé à partir d’eux.
            yield return SyncFaceAndPhoto();
            yield return SendPortrait();
        }

        private static IEnumerator SyncFaceAndPhoto()
        {
            if (!PlayerProfile.HasAccount) yield break;
            string token = PlayerProfile.Token;

            ServerClient.Response response = null;
            // Push branch. It sends the resolved Avatar and clears the flag only if the avatar did
            // not change during the request, so a newer choice stays pending.
            if (PlayerPrefs.GetInt(AvatarPendingKey, 0) == 1)
            {
                string sent = Avatar;
                yield return ServerClient.SetAvatar(token, sent, r => response = r);
                if (response.Ok && Avatar == sent)
                {
                    PlayerPrefs.DeleteKey(AvatarPendingKey);
                    PlayerPrefs.Save();
                }
            }
            else
            {
                // Pull branch. A non-empty server avatar that differs replaces the local one
                // without raising the pending flag, so it is not sent back.
                yield return ServerClient.GetPlayer(token, r => response = r);
                var me = response.Ok
                    ? JsonUtility.FromJson<ServerClient.PlayerReply>(response.Text) : null;
                if (me != null && !string.IsNullOrEmpty(me.avatar)
                    && me.avatar != PlayerPrefs.GetString(AvatarKey, string.Empty))
                {
                    PlayerPrefs.SetString(AvatarKey, me.avatar);
                    PlayerPrefs.Save();
                }
            }

            // Reset so that the photo step never reads the avatar step's response.
            response = null;
            // A pending photo is uploaded if the file exists and deleted on the server otherwise.
            // The method then returns, so no download happens in the same pass.
            if (PlayerPrefs.GetInt(PendingKey, 0) == 1)
            {
                byte[] local = File.Exists(FilePath) ? File.ReadAllBytes(FilePath) : null;
                if (local != null)
                    yield return ServerClient.UploadPhoto(token, local, r => response = r);
                else
                    yield return ServerClient.DeletePhoto(token, r => response = r);

                // A 404 on delete means the server already has no photo, and it counts as success.
                if (response.Ok || (local == null && response.Status == 404))
                {
                    PlayerPrefs.DeleteKey(PendingKey);
                    if (!string.IsNullOrEmpty(response.ETag))
                        PlayerPrefs.SetString(ETagKey, response.ETag);
                    PlayerPrefs.Save();
                }
                // S’il a échoué, l’indicateur reste : au prochain essai, c’est la
                // même chose qu’il faut refaire, l’envoi comme la suppression.
                yield break;
            }

            // The ETag is sent only when a texture is also loaded. Without one the full body is
            // requested instead of risking a 304 with nothing to show.
            string etag = PlayerPrefs.GetString(ETagKey, string.Empty);
            yield return ServerClient.DownloadPhoto(token,
                etag.Length > 0 && Texture != null ? etag : null, r => response = r);
            // Le serveur ne connaît pas de photo de moi : elle a été supprimée ailleurs.
            if (response.Status == 404)
            {
                if (Texture != null) Forget();
                yield break;
            }
            // On 304, a failure or an empty body, the local photo stays as it is.
            if (!response.Ok || response.Status == 304
                || response.Bytes == null || response.Bytes.Length == 0)
                yield break;

            // Write bumps the stamp, so the portrait is recomposed right after. The stored avatar
            // string does not change.
            Write(response.Bytes);
            if (!string.IsNullOrEmpty(response.ETag))
                PlayerPrefs.SetString(ETagKey, response.ETag);
            PlayerPrefs.Save();
        }

        /// <summary>
        /// Enregistre le PNG et met la texture en place : l’ovale s’affiche
        /// tout de suite, la prochaine fois par le disque.
        /// </summary>
        private static void Write(byte[] png)
        {
            // Bumped even if the disk write fails. Callers save PlayerPrefs afterwards.
            PlayerPrefs.SetInt(PhotoStampKey, PlayerPrefs.GetInt(PhotoStampKey, 0) + 1);
            try
            {
                Directory.CreateDirectory(Folder);
                File.WriteAllBytes(FilePath, png);
            }
            catch (IOException e)
            {
                Debug.LogWarning("Photo du joueur non enregistrée : " + e.Message);
            }
            // The texture is set from the bytes whatever happened on disk, so the display updates.
            // Bytes that cannot be decoded give a null texture.
            SetTexture(Decode(png));
        }

        private static void SetTexture(Texture2D texture)
        {
            // Destroys the old texture only when it differs, so setting the same texture again
            // keeps it alive.
            if (_texture != null && _texture != texture)
                Object.Destroy(_texture);
            _texture = texture;
            _loaded = true;
        }
        private static Texture2D Decode(byte[] bytes)
        {
            // The 2×2 size is a placeholder: LoadImage resizes the texture to the image. On
            // failure the texture is destroyed and null comes back.
            Texture2D result = new Texture2D(2, 2, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.DontSave,
                wrapMode = TextureWrapMode.Clamp
            };
            if (result.LoadImage(bytes)) return result;
            Object.Destroy(result);
            return null;
        }

        /// <summary>
        /// Angle is the camera's rotation in degrees, Mirror a horizontal flip, Uv the cropped part
        /// of the camera image (with a negative height when flipped vertically), and Quad the drawn
        /// size before rotation.
        /// </summary>
        public struct Framing { public float Angle; public bool Mirror; public Rect Uv; public Vector2 Quad; }

        /// <summary>
        /// Les pixels de la caméra et leur cadrage, pris au moment de la prise.
        /// </summary>
        public sealed class Snapshot
        {
            /// <summary>
            /// Copied from GetPixels32, so rows run bottom to top, each Width long.
            /// </summary>
            public Color32[] Pixels; public int Width; public int Height;
            public Framing Framing;
        }

        /// <summary>
        /// Crops the camera image to fill the box. For a quarter turn the quad is the box with its
        /// sides swapped, since it is drawn rotated. Camera 1280×720 (1.778), box 300×400 at 90°
        /// gives viewport 400×300 (1.333), w = 0.75 and uv (0.125, 0, 0.75, 1).
        /// </summary>
        public static Framing FrameFor(WebCamTexture camera, Vector2 box, bool front)
        {
            float angle = camera.videoRotationAngle;
            Vector2 viewport = ((Mathf.RoundToInt(angle / 90f) % 2 != 0)
                ? new Vector2(box.y, box.x) : box);
            // Max(1, …) avoids dividing by zero before the camera reports a size.
            float srcAspect = (float)camera.width / Mathf.Max(1, camera.height);
            float dstAspect = viewport.x / viewport.y;
            float w = 1f, h = 1f;
            if (srcAspect > dstAspect) w = dstAspect / srcAspect; else h = srcAspect / dstAspect;
            Rect uv = new Rect((1f - w) * 0.5f, (1f - h) * 0.5f, w, h);
            // Starting at yMax with a negative height flips the crop vertically.
            if (camera.videoVerticallyMirrored) uv = new Rect(uv.x, uv.yMax, uv.width, -uv.height);
            return new Framing { Angle = angle, Mirror = front, Uv = uv, Quad = viewport };
        }

        public static void DrawCamera(WebCamTexture camera, Rect box, Framing framing)
        {
            Matrix4x4 saved = GUI.matrix;
            // A point is rotated by Angle, then mirrored, then moved to the box centre. The quad
            // is drawn centred on the origin, and the matrix is restored afterwards.
            GUI.matrix = saved
                * Matrix4x4.TRS(new Vector3(box.center.x, box.center.y, 0f), Quaternion.identity,
                    new Vector3(framing.Mirror ? -1f : 1f, 1f, 1f))
                * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, framing.Angle));
            GUI.DrawTextureWithTexCoords(
                new Rect(-framing.Quad.x * 0.5f, -framing.Quad.y * 0.5f,
                         framing.Quad.x, framing.Quad.y),
                camera, framing.Uv);
            GUI.matrix = saved;
        }

        /// <summary>
        /// Copies the pixels at the moment of capture and keeps the framing, so Render can rebuild
        /// what the preview showed.
        /// </summary>
        public static Snapshot Take(WebCamTexture camera, Framing framing)
        {
            return new Snapshot
            {
                Pixels = camera.GetPixels32(),
                Width = camera.width, Height = camera.height,
                Framing = framing
            };
        }

        /// <summary>
        /// Works backwards from each output pixel: screen point, undo tilt and zoom, mirror, undo
        /// the camera rotation, map into the Uv crop and take the nearest source pixel. pixels
        /// needs Width × Height entries, and zoom must be non-zero.
        /// </summary>
        public static void Render(Snapshot shot, float zoom, float tilt, Color32[] pixels)
        {
            Framing f = shot.Framing;
            Color32[] src = shot.Pixels;
            int srcW = shot.Width, srcH = shot.Height;
            float thetaSrc = -f.Angle * Mathf.Deg2Rad, cs = Mathf.Cos(thetaSrc), sn = Mathf.Sin(thetaSrc);
            float thetaOut = -tilt * Mathf.Deg2Rad, ci = Mathf.Cos(thetaOut) / zoom, si = Mathf.Sin(thetaOut) / zoom;
            Vector2 quad = f.Quad;
            // The oval covers screen orientation, while f.Quad is sized before rotation, hence the
            // swap on odd quarter turns.
            if (Mathf.RoundToInt(f.Angle / 90f) % 2 != 0) quad = new Vector2(quad.y, quad.x);

            for (int y = 0; y < Height; y++)
            {
                for (int x = 0; x < Width; x++)
                {
                    float cov = OvalAlpha(x, y);
                    // Pixels outside the oval are cleared to transparent without sampling.
                    if (cov <= 0f) { pixels[y * Width + x] = new Color32(0, 0, 0, 0); continue; }

                    // ex and ey are centred coordinates spanning quad, with ey growing upwards.
                    float ex = ((x + 0.5f) / Width - 0.5f) * quad.x;
                    float ey = (0.5f - (y + 0.5f) / Height) * quad.y;
                    // Turns by −tilt and divides by zoom, so zoom 2 samples half the extent and
                    // enlarges the picture.
                    float cx = ex * ci - ey * si, cy = ex * si + ey * ci;
                    if (f.Mirror) cx = -cx;
                    float vx = cx * cs - cy * sn, vy = cx * sn + cy * cs;

                    // Maps the point to [0, 1] over the unrotated quad, then into the crop with v
                    // flipped. Clamping repeats edge pixels for points beyond the camera image.
                    float u = vx / f.Quad.x + 0.5f, v = vy / f.Quad.y + 0.5f;
                    float tu = f.Uv.x + f.Uv.width * u;
                    float tv = f.Uv.y + f.Uv.height * (1f - v);
                    int px = Mathf.Clamp((int)(tu * srcW), 0, srcW - 1);
                    int py = Mathf.Clamp((int)(tv * srcH), 0, srcH - 1);
                    Color32 c = src[py * srcW + px];
                    // The oval's coverage becomes the alpha, which gives a soft rim.
                    c.a = (byte)(cov * 255f);
                    pixels[y * Width + x] = c;
                }
            }
        }
        /// <summary>
        /// pixels must hold Width × Height entries. The temporary texture is destroyed after
        /// encoding.
        /// </summary>
        public static byte[] Encode(Color32[] pixels)
        {
            Texture2D t = new Texture2D(Width, Height, TextureFormat.RGBA32, false);
            t.SetPixels32(pixels);
            t.Apply(false);
            byte[] png = t.EncodeToPNG();
            Object.Destroy(t);
            return png;
        }

        private static string PortraitSignature
        {
            get
            {
                // Le chapeau entre dans la signature : le portrait se refait quand le joueur se recolore.
                return PortraitSize + "|" + Avatar + "|" + PlayerPrefs.GetInt(PhotoStampKey, 0);
            }
        }

        private static IEnumerator SendPortrait()
        {
            // Already sent with this signature: nothing to do.
            if (!PlayerProfile.HasAccount ||
                PlayerPrefs.GetString(PortraitSentKey, string.Empty) == PortraitSignature)
                yield break;

            // Waits up to 30 unscaled seconds for the icons. With Icons null there is no wait.
            float until = Time.unscaledTime + 30f;
            while (Icons != null && !Icons.IsReady
                && Time.unscaledTime < until) yield return null;
            // Captured before composing, so a change during the upload leaves a mismatch and the
            // portrait is resent next time.
            string signature = PortraitSignature;

            byte[] png = ComposePortrait();
            // No Mimo face is available. No signature is stored, so the next sync tries again.
            if (png == null) yield break;
            ServerClient.Response response = null;
            yield return ServerClient.UploadPortrait(PlayerProfile.Token, png,
                r => response = r);
            if (response.Ok)
            {
                PlayerPrefs.SetString(PortraitSentKey, signature);
                PlayerPrefs.Save();
            }
        }

        public static byte[] ComposePortrait()
        {
            // Rects here use GUI-style coordinates with y from the top, as in DrawFace. Blit
            // converts them to canvas rows, and the canvas starts fully transparent.
            Color[] canvas = new Color[PortraitSize * PortraitSize];
            Rect card = new Rect(28.16f, 48.64f, 199.68f, 199.68f);   // Le disque de la salle d’attente.

            // The disc is tinted and drawn first, under every face.
            Blit(canvas, UiTextures.Disc, card, new Color(1f, .96f, .86f, .96f), 0f, Vector2.zero);

            string face = FaceOf(Avatar);
            Color hatColor = MimoView.HatColorAt(HatColorIndex());
            // Same geometry as DrawFace, with card in place of square.
            if (face == PhotoAvatar && Texture != null)
            {
                float w = card.height * 0.78f * Aspect, h = card.height * 0.78f;
                Rect photo = new Rect(card.center.x - w * 0.5f,
                    card.center.y - h * 0.5f + card.height * 0.04f, w, h);
                Blit(canvas, Texture, photo, Color.white, 0f, Vector2.zero);
                // Le chapeau se pose sur l’ovale, le même retrait qu’en vraie taille.
                BlitHat(canvas, photo, hatColor);
            }
            else if (MimoIndexOf(face) >= 0 || face == PhotoAvatar)
            {
                int mimoIndex = MimoIndexOf(face);
                Texture2D mimo = Icons != null
                    ? Icons.Get(IconFactory.MimoFaceFor(mimoIndex >= 0
                        ? mimoIndex : HatColorIndex())) : null;
                // Returning null makes SendPortrait skip the upload.
                if (mimo == null) return null;
                Blit(canvas, mimo, new Rect(
                        card.x + card.width * 0.08f, card.y + card.height * 0.04f,
                        card.width * 0.84f, card.height * 0.84f),
                    Color.white, 0f, Vector2.zero);
            }
            else
            {
                // A portrait face with no texture leaves only the disc.
                Texture2D portrait = AvatarFaces.Get(face);
                if (portrait != null)
                {
                    Rect frame = new Rect(card.x + card.width * 0.1f, card.y + card.height * 0.18f,
                                          card.width * Aspect, card.height * Aspect);
                    Blit(canvas, portrait, frame, Color.white, 0f, Vector2.zero);
                    BlitHat(canvas, new Rect(frame.x + frame.width * 0.12f,
                        frame.y + frame.height * 0.08f, frame.width * 0.76f, frame.height),
                        hatColor);
                }
            }

            Texture2D t = new Texture2D(PortraitSize, PortraitSize, TextureFormat.RGBA32, false);
            t.SetPixels(canvas);
            t.Apply(false);
            byte[] png = t.EncodeToPNG();
            Object.Destroy(t);
            return png;
        }

        /// <summary>
        /// Pivots at the bottom centre of the hat rect, as DrawHat does.
        /// </summary>
        private static void BlitHat(Color[] canvas, Rect oval, Color color)
        {
            Rect hat = HatRect(oval);
            Blit(canvas, HatTexture, hat, color, HatTilt,
                new Vector2(hat.center.x, hat.yMax));
        }

        /// <summary>
        /// Scans all 256×256 pixels on each call. Each pixel centre is optionally turned about the
        /// pivot, mapped into rect's local u and v, sampled bilinearly and composited over the
        /// canvas.
        /// </summary>
        private static void Blit(Color[] canvas, Texture2D texture, Rect rect,
                                 Color tint, float degrees, Vector2 pivot)
        {
            float theta = -degrees * Mathf.Deg2Rad, c = Mathf.Cos(theta), s = Mathf.Sin(theta);
            for (int y = 0; y < PortraitSize; y++)
            {
                for (int x = 0; x < PortraitSize; x++)
                {
                    // Canvas row 0 is the bottom row for SetPixels, so y is flipped to measure
                    // from the top.
                    Vector2 p0 = new Vector2(x + .5f, PortraitSize - y - .5f);
                    if (degrees != 0f)
                    {
                        Vector2 q = p0 - pivot;
                        p0 = pivot + new Vector2(q.x * c - q.y * s, q.x * s + q.y * c);
                    }
                    float lu = (p0.x - rect.x) / rect.width;
                    float lv = 1f - (p0.y - rect.y) / rect.height;
                    // Skips points outside the rect, so each draw affects only its own area.
                    if (lu < 0f || lu > 1f || lv < 0f || lv > 1f) continue;
                    Color src = texture.GetPixelBilinear(lu, lv) * tint;
                    if (src.a <= 0f) continue;

                    Color dst = canvas[y * PortraitSize + x];
                    // Standard "over" blend on straight alpha. a is positive because src.a is, so
                    // dividing by it is safe.
                    float a = src.a + dst.a * (1f - src.a);
                    canvas[y * PortraitSize + x] = new Color(
                        (src.r * src.a + dst.r * dst.a * (1f - src.a)) / a,
                        (src.g * src.a + dst.g * dst.a * (1f - src.a)) / a,
                        (src.b * src.a + dst.b * dst.a * (1f - src.a)) / a, a);
                }
            }
        }

        private static float OvalAlpha(int x, int y)
        {
            // u and v run from −1 to 1 across the frame, so d = 1 on the ellipse.
            float u = ((x + .5f) / Width - .5f) * 2f, v = ((y + .5f) / Height - .5f) * 2f;
            float d = Mathf.Sqrt(u * u + v * v);
            // Coverage rises from 0 at the rim to 1 about 0.0126 inside it: d = 0.99 gives 0.01 ×
            // 79.2 = 0.79.
            return Mathf.Clamp01((1f - d) * Width * 0.33f);
        }

        // =============== Chapeau des avatars photo ===============

        /// <summary>
        /// Couleur du chapeau : celle choisie, sinon une couleur stable tirée du nom du joueur.
        /// </summary>
        public static int HatColorIndex()
        {
            // A stored suffix or Mimo index takes precedence.
            int chosen = HatOf(RawAvatar);
            if (chosen >= 0) return chosen;
            string n = PlayerProfile.Name;
            uint h = 2166136261u;
            // Hashes each character with 32-bit unsigned wrap-around, so a given name always gives
            // the same index.
            for (int i = 0; i < n.Length; i++) h = (h ^ n[i]) * 16777619u;
            return (int)(h % (uint)MimoView.HatColorCount);
        }

        /// <summary>
        /// Dessine une photo dans l’ovale, avec son chapeau.
        /// </summary>
        public static void DrawPortrait(Rect oval, Texture2D photo)
        {
            // Stretches the photo to the oval, ignoring its aspect.
            GUI.DrawTexture(oval, photo, ScaleMode.StretchToFill);
            DrawHat(oval);
        }
        public static float HatHeight(float ovalWidth)
        {
            // 62% of the oval's width: 100 gives 62.
            return ovalWidth * 0.62f;
        }
        private static Rect HatRect(Rect oval)
        {
            // Oval 100 × 125 at y 0 gives a hat 102 × 91.8 at y −54.3. Its bottom edge sits 37.5
            // down, so it overlaps the top of the oval.
            float width = oval.width * 1.02f;
            float height = width * 0.9f;
            return new Rect(oval.center.x - width * 0.5f,
                            oval.y + oval.height * 0.3f - height, width, height);
        }

        /// <summary>
        /// Dessine le chapeau sur l’ovale, penché autour du milieu de son bord inférieur.
        /// </summary>
        public static void DrawHat(Rect oval, bool tilt = true)
        {
            Rect hat = HatRect(oval);
            Matrix4x4 saved = GUI.matrix;
            Vector3 pivot = new Vector3(hat.center.x, hat.yMax, 0f);
            // Translate, rotate, translate back turns the hat about its bottom centre.
            GUI.matrix = saved
                * Matrix4x4.Translate(pivot)
                * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, tilt ? HatTilt : 0f))
                * Matrix4x4.Translate(-pivot);
            Color savedColor = GUI.color;
            // The hat texture is grey, so GUI.color gives it the hat colour. Both colour and
            // matrix are restored.
            GUI.color = MimoView.HatColorAt(HatColorIndex());
            GUI.DrawTexture(hat, HatTexture);
            GUI.color = savedColor;
            GUI.matrix = saved;
        }
        private static Texture2D HatTexture
        {
            get
            {
                // Built once and then reused for every drawing and blit.
                if (_hat != null) return _hat;
                _hat = new Texture2D(128, 128, TextureFormat.RGBA32, false)
                {
                    hideFlags = HideFlags.DontSave,
                    wrapMode = TextureWrapMode.Clamp,
                    filterMode = FilterMode.Bilinear
                };
                Color[] pixels = new Color[128 * 128];
                for (int y = 0; y < 128; y++)
                    for (int x = 0; x < 128; x++)
                    {
                        // Dôme, bandeau et visière, la découpe en alpha.
                        float u = (x + .5f) / 128f, v = (y + .5f) / 128f;
                        pixels[y * 128 + x] = HatPixel(u, v);
                    }
                _hat.SetPixels(pixels);
                _hat.Apply(false);
                return _hat;
            }
        }
        private static Color HatPixel(float u, float v)
        {
            // The dome is an ellipse centred at (0.5, 0.14) with radii 0.48 and 0.10. The shield's
            // half-width narrows from 0.28 to 0 as v goes from 0.14 to 0.97, while its centre
            // drifts to 0.62.
            float a = (u - .5f) / .48f, b = (v - .14f) / .10f;
            float dome = 1f - Mathf.Sqrt(a * a + b * b);
            float t = Mathf.Clamp01((v - .14f) / (.97f - .14f));
            float center = .5f + .12f * t * t;
            float band = .28f * (1f - t);
            float shield = v >= .14f && v <= .97f
                ? band - Mathf.Abs(u - center) : -1f;
            // The larger of the scaled dome and the shield margin decides coverage, which reaches
            // 1 within 1/160.
            float dist = Mathf.Max(dome * .1f, shield);
            if (dist <= 0f) return new Color(1f, 1f, 1f, 0f);
            float cov = Mathf.Clamp01(dist * 160f);
            // Pixels within 0.012 of the outline are darkened to form an edge.
            bool edge = dist < .012f;
            float tone = shield > 0f && u < center
                ? Mathf.Lerp(.78f, 1f, (u - (center - band)) / Mathf.Max(1e-3f, band)) : 1f;
            if (dome > 0f && shield <= 0f) tone = .86f;
            Color rgb = edge ? new Color(.35f, .3f, .3f) : new Color(tone, tone, tone);
            rgb.a = cov;
            return rgb;
        }
    }
}
