// Stand-in for the game's server: the in-memory state behind Program.cs (players, devices, villages,
// locks, trade offers, parcels, offerings, gift claims, logs). Nothing is written to disk.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Microsoft.AspNetCore.Http;

namespace PribeVio.GameServer
{
    /// <summary>
    /// Holds players, devices, saved villages, locks, offers, parcels and logs in dictionaries and
    /// lists owned by one Store. Auth takes the Bearer token, looks up its Device and runs the
    /// callback inside lock(this), so callbacks passed to it reach the collections one at a time.
    /// Villages are keyed by player id and slot through Key. SavedVillage reads the name, tick,
    /// population and save time from the bytes' header, and keeps its defaults when that header
    /// cannot be read. A village lock belongs to the device token that holds it, and HeldByOther
    /// drops a lock that has not been renewed within ten minutes. FreeName trims and checks a name,
    /// then appends 2, 3 and so on while another player has it, ignoring case.
    /// </summary>
    sealed class Player { public string Id, Name, Code, Avatar = ""; public byte[] Photo, Portrait; public string PhotoETag; }
    sealed class Device { public string Token, Name; public Player Player; }
    sealed class Lock { public string Token, Device; public DateTime Since, Seen; }

    sealed class SavedVillage
    {
        public byte[] Bytes; public string ETag, Name = "", SavedAt = ""; public long Tick; public int Population;

        public SavedVillage(byte[] bytes)
        {
            Bytes = bytes;
            ETag = Store.ETag(bytes);
            // The save header (VillageSerializer.Save): "MIMOS", format, name, tick, population, saved-at ticks.
            try
            {
                using var reader = new BinaryReader(new MemoryStream(bytes), Encoding.UTF8);
                if (Encoding.ASCII.GetString(reader.ReadBytes(5)) != "MIMOS") return;
                reader.ReadInt32();
                string name = reader.ReadString();
                long tick = reader.ReadInt64();
                int population = reader.ReadInt32();
                long saved = reader.ReadInt64();
                (Name, Tick, Population) = (name, tick, population);
                if (saved > 0 && saved <= DateTime.MaxValue.Ticks) SavedAt = new DateTime(saved, DateTimeKind.Utc).ToString("o");
            }
            catch (Exception) { /* not a readable header: the summary stays empty */ }
        }
    }

    sealed class Offer
    {
        public long Id; public string Player, Slot, Maker, ClientId, Give, Want, Status = "open", Taker = "", TakerPlayer, TakerSlot;
        public float GiveAmount, WantAmount;
    }

    sealed class Parcel
    {
        public long Id; public string FromPlayer, FromSlot, FromName, ToPlayer, ToSlot, ToName, Resource, ClientId, Status = "sent";
        public float Amount; public bool Gift;
    }

    sealed class Store
    {
        public const int MaxVillages = 10;
        static readonly TimeSpan LockLife = TimeSpan.FromMinutes(10);
        const string Letters = "ABCDEFGHJKLMNPQRSTUVWXYZ";

        public readonly Dictionary<string, Player> Players = new Dictionary<string, Player>();
        public readonly Dictionary<string, Device> Devices = new Dictionary<string, Device>();
        public readonly Dictionary<string, SavedVillage> Villages = new Dictionary<string, SavedVillage>();
        public readonly Dictionary<string, Lock> Locks = new Dictionary<string, Lock>();
        public readonly List<Offer> Offers = new List<Offer>();
        public readonly List<Parcel> Parcels = new List<Parcel>();
        public readonly Dictionary<string, string> Records = new Dictionary<string, string>();
        public readonly List<string> Logs = new List<string>();
        public readonly List<DateTime> LinkFailures = new List<DateTime>();
        long _nextId;

        public long NextId() => ++_nextId;

        /// <summary>Same form as SaveSync.ComputeETag: quoted URL-safe base64 of SHA-256, no padding.</summary>
        public static string ETag(byte[] bytes)
            => "\"" + Convert.ToBase64String(SHA256.HashData(bytes)).TrimEnd('=').Replace('+', '-').Replace('/', '_') + "\"";

        public static IResult Problem(int status, string detail, Lock held = null)
            => Results.Json(new { title = detail, detail, lockedBy = held?.Device ?? "", lockedSince = held?.Since.ToString("o") ?? "" },
                statusCode: status);

        public static IResult Locked(Lock held) => Problem(423, "Ce village est ouvert sur " + held.Device + ".", held);

        /// <summary>Runs f under the store lock for the device whose Bearer token is sent; 401 for an unknown token.</summary>
        public IResult Auth(HttpContext context, Func<Device, IResult> f)
        {
            string header = context.Request.Headers.Authorization.ToString();
            string token = header.StartsWith("Bearer ", StringComparison.Ordinal) ? header.Substring(7).Trim() : "";
            lock (this)
            {
                return Devices.TryGetValue(token, out Device device) ? f(device) : Problem(401, "Jeton inconnu : reconnecte ce joueur.");
            }
        }

        public static string Key(Device device, string slot) => device.Player.Id + "/" + slot;

        /// <summary>The lock another device holds on a village, or null; a lock not renewed for LockLife is dropped.</summary>
        public Lock HeldByOther(string key, Device device)
        {
            if (!Locks.TryGetValue(key, out Lock held)) return null;
            if (DateTime.UtcNow - held.Seen > LockLife) { Locks.Remove(key); return null; }
            return held.Token == device.Token ? null : held;
        }

        public string VillageName(string key)
            => Villages.TryGetValue(key, out SavedVillage v) && v.Name.Length > 0 ? v.Name : key.Substring(key.IndexOf('/') + 1);

        /// <summary>The name cleaned as PlayerProfile.Normalize does, with a number added while another player has it;
        /// null when it is not a valid name.</summary>
        public string FreeName(string asked, Player self)
        {
            string name = string.Join(" ", (asked ?? "").Split(new[] { ' ', '\u00A0' }, StringSplitOptions.RemoveEmptyEntries));
            if (name.Length < 2 || name.Length > 20 || !name.All(c => char.IsLetterOrDigit(c) || " -_.'".IndexOf(c) >= 0)) return null;
            string candidate = name;
            for (int n = 2; Players.Values.Any(p => p != self && string.Equals(p.Name, candidate, StringComparison.OrdinalIgnoreCase)); n++)
            {
                string tail = n.ToString();
                candidate = name.Substring(0, Math.Min(name.Length, 20 - tail.Length)).TrimEnd() + tail;
            }
            return candidate;
        }

        public string NewCode()
        {
            string code;
            do code = "" + Letters[Random.Shared.Next(Letters.Length)] + Letters[Random.Shared.Next(Letters.Length)] + Random.Shared.Next(10000).ToString("D4");
            while (Players.Values.Any(p => p.Code == code));
            return code;
        }

        public Device NewDevice(Player player, string deviceName)
        {
            var device = new Device { Token = Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant(), Name = string.IsNullOrWhiteSpace(deviceName) ? "un autre appareil" : deviceName, Player = player };
            Devices[device.Token] = device;
            return device;
        }

        public static object Reply(Device device)
            => new { playerId = device.Player.Id, token = device.Token, name = device.Player.Name, code = device.Player.Code, avatar = device.Player.Avatar };

        public static object Json(Offer o, Device device, string slot)
        {
            bool takenByMe = o.TakerPlayer == device.Player.Id && o.TakerSlot == slot;
            return new
            {
                id = o.Id, maker = o.Maker, makerIsBot = false, mine = o.Player == device.Player.Id && o.Slot == slot, give = o.Give,
                giveAmount = o.GiveAmount, want = o.Want, wantAmount = o.WantAmount, status = o.Status, taker = o.Taker,
                takerIsBot = false, takenByMe, clientId = o.ClientId ?? ""
            };
        }

        public static object Json(Parcel p)
            => new
            {
                id = p.Id, from = p.FromSlot, fromName = p.FromName, to = p.ToSlot ?? "", toName = p.ToName, resource = p.Resource,
                amount = p.Amount, status = p.Status, clientId = p.ClientId ?? "", gift = p.Gift, team = false
            };
    }

    sealed record CreateBody(string deviceName, string name);
    sealed record LinkBody(string code, string deviceName);
    sealed record NameBody(string name);
    sealed record AvatarBody(string avatar);
    sealed record OfferBody(string clientId, string give, float giveAmount, string want, float wantAmount);
    sealed record ParcelBody(string clientId, string to, string toPlayer, string resource, float amount);
}
