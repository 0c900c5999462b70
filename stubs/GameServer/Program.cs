// Stand-in for the game's server: an in-memory minimal API answering the routes the game calls
// (ServerClient, CloudSync, TradeSync), for local play and tests. Not the real server.
// dotnet run --project stubs/GameServer -- --urls http://127.0.0.1:5080 [--content DIR]
using System;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using PribeVio.GameServer;

var builder = WebApplication.CreateBuilder(args);
if (string.IsNullOrEmpty(builder.Configuration["urls"])) builder.WebHost.UseUrls("http://127.0.0.1:5080");
builder.Logging.AddFilter("Microsoft.AspNetCore", LogLevel.Warning);
var app = builder.Build();
var s = new Store();

static async Task<byte[]> Read(HttpContext c)
{
    using var buffer = new MemoryStream();
    await c.Request.Body.CopyToAsync(buffer);
    return buffer.ToArray();
}

// Bytes with their ETag, or 304 when If-None-Match names that ETag.
static IResult Bytes(HttpContext c, byte[] bytes, string etag, string type)
{
    c.Response.Headers.ETag = etag;
    return c.Request.Headers.IfNoneMatch.ToString() == etag ? Results.StatusCode(304) : Results.Bytes(bytes, type);
}

// ---- players ----

app.MapPost("/api/players", (CreateBody b) =>
{
    lock (s)
    {
        var player = new Player { Id = Guid.NewGuid().ToString("N"), Name = s.FreeName(b.name, null), Code = s.NewCode() };
        if (player.Name == null) return Store.Problem(400, "Ce nom ne convient pas : 2 à 20 lettres, chiffres, espaces ou - _ . '");
        s.Players[player.Id] = player;
        return Results.Ok(Store.Reply(s.NewDevice(player, b.deviceName)));
    }
});

app.MapPost("/api/players/link", (LinkBody b) =>
{
    lock (s)
    {
        s.LinkFailures.RemoveAll(t => DateTime.UtcNow - t > TimeSpan.FromHours(1));
        if (s.LinkFailures.Count >= 10) return Store.Problem(429, "Trop d'essais.");
        var player = s.Players.Values.FirstOrDefault(p => p.Code == (b.code ?? "").ToUpperInvariant());
        if (player != null) return Results.Ok(Store.Reply(s.NewDevice(player, b.deviceName)));
        s.LinkFailures.Add(DateTime.UtcNow);
        return Store.Problem(404, "Aucun joueur n'a ce code.");
    }
});

app.MapPut("/api/players/me/name", (HttpContext c, NameBody b) => s.Auth(c, d =>
{
    string name = s.FreeName(b.name, d.Player);
    if (name == null) return Store.Problem(400, "Ce nom ne convient pas : 2 à 20 lettres, chiffres, espaces ou - _ . '");
    d.Player.Name = name;
    return Results.Ok(Store.Reply(d));
}));

app.MapGet("/api/players/me", (HttpContext c) => s.Auth(c, d => Results.Ok(Store.Reply(d))));

app.MapDelete("/api/players/me", (HttpContext c) => s.Auth(c, d =>
{
    string prefix = d.Player.Id + "/";
    foreach (var token in s.Devices.Where(e => e.Value.Player == d.Player).Select(e => e.Key).ToList()) s.Devices.Remove(token);
    foreach (var key in s.Villages.Keys.Concat(s.Locks.Keys).Where(k => k.StartsWith(prefix)).ToList()) { s.Villages.Remove(key); s.Locks.Remove(key); }
    foreach (var offer in s.Offers.Where(o => o.Player == d.Player.Id && o.Status == "open")) offer.Status = "cancelled";
    s.Players.Remove(d.Player.Id);
    return Results.NoContent();
}));

app.MapPut("/api/players/me/avatar", (HttpContext c, AvatarBody b) => s.Auth(c, d => { d.Player.Avatar = b.avatar ?? ""; return Results.NoContent(); }));

app.MapPut("/api/players/me/photo", async (HttpContext c) =>
{
    var png = await Read(c);
    return s.Auth(c, d =>
    {
        if (png.Length == 0) return Store.Problem(400, "Photo vide.");
        (d.Player.Photo, d.Player.PhotoETag) = (png, Store.ETag(png));
        c.Response.Headers.ETag = d.Player.PhotoETag;
        return Results.NoContent();
    });
});

app.MapGet("/api/players/me/photo", (HttpContext c) => s.Auth(c, d =>
    d.Player.Photo == null ? Store.Problem(404, "Pas de photo.") : Bytes(c, d.Player.Photo, d.Player.PhotoETag, "image/png")));

app.MapDelete("/api/players/me/photo", (HttpContext c) => s.Auth(c, d =>
{
    if (d.Player.Photo == null) return Store.Problem(404, "Pas de photo.");
    (d.Player.Photo, d.Player.PhotoETag) = (null, null);
    return Results.NoContent();
}));

app.MapPut("/api/players/me/portrait", async (HttpContext c) =>
{
    var png = await Read(c);
    return s.Auth(c, d =>
    {
        if (png.Length == 0) return Store.Problem(400, "Portrait vide.");
        d.Player.Portrait = png;
        c.Response.Headers.ETag = Store.ETag(png);
        return Results.NoContent();
    });
});

// ---- villages (save bytes, ETag preconditions, locks) ----

app.MapGet("/api/villages", (HttpContext c) => s.Auth(c, d =>
{
    string prefix = d.Player.Id + "/";
    return Results.Ok(s.Villages.Where(e => e.Key.StartsWith(prefix)).Select(e => new
    {
        slot = e.Key.Substring(prefix.Length), villageName = e.Value.Name, savedAt = e.Value.SavedAt, etag = e.Value.ETag,
        lockedBy = s.HeldByOther(e.Key, d)?.Device ?? "", tick = e.Value.Tick, day = (int)(e.Value.Tick / 1440),
        population = e.Value.Population
    }).ToList());
}));

app.MapGet("/api/villages/{slot}", (HttpContext c, string slot) => s.Auth(c, d =>
    s.Villages.TryGetValue(Store.Key(d, slot), out var v) ? Bytes(c, v.Bytes, v.ETag, "application/octet-stream")
        : Store.Problem(404, "Pas de copie de ce village sur le serveur.")));

app.MapPut("/api/villages/{slot}", async (HttpContext c, string slot) =>
{
    var bytes = await Read(c);
    return s.Auth(c, d =>
    {
        string key = Store.Key(d, slot), ifMatch = c.Request.Headers.IfMatch, ifNoneMatch = c.Request.Headers.IfNoneMatch;
        var held = s.HeldByOther(key, d);
        if (held != null) return Store.Locked(held);
        s.Villages.TryGetValue(key, out var v);
        if ((ifNoneMatch == "*" && v != null) || (!string.IsNullOrEmpty(ifMatch) && ifMatch != "*" && ifMatch != v?.ETag))
        {
            if (v != null) c.Response.Headers.ETag = v.ETag;
            return Store.Problem(412, "Le village a changé sur le serveur.");
        }
        if (bytes.Length == 0) return Store.Problem(400, "Village vide.");
        if (v == null && s.Villages.Keys.Count(k => k.StartsWith(d.Player.Id + "/")) >= Store.MaxVillages)
            return Store.Problem(409, "Plus de place en ligne : " + Store.MaxVillages + " villages au plus par joueur.");
        s.Villages[key] = v = new SavedVillage(bytes);
        c.Response.Headers.ETag = v.ETag;
        return Results.NoContent();
    });
});

app.MapDelete("/api/villages/{slot}", (HttpContext c, string slot) => s.Auth(c, d =>
{
    string key = Store.Key(d, slot), ifMatch = c.Request.Headers.IfMatch;
    var held = s.HeldByOther(key, d);
    if (held != null) return Store.Locked(held);
    if (!s.Villages.TryGetValue(key, out var v)) return Store.Problem(404, "Pas de copie de ce village sur le serveur.");
    if (!string.IsNullOrEmpty(ifMatch) && ifMatch != "*" && ifMatch != v.ETag)
    {
        c.Response.Headers.ETag = v.ETag;
        return Store.Problem(412, "Le village a changé sur le serveur.");
    }
    s.Villages.Remove(key);
    s.Locks.Remove(key);
    return Results.NoContent();
}));

app.MapPut("/api/villages/{slot}/lock", (HttpContext c, string slot) => s.Auth(c, d =>
{
    string key = Store.Key(d, slot);
    var held = s.HeldByOther(key, d);
    if (held != null) return Store.Locked(held);
    if (!s.Locks.TryGetValue(key, out var mine)) s.Locks[key] = mine = new Lock { Token = d.Token, Device = d.Name, Since = DateTime.UtcNow };
    mine.Seen = DateTime.UtcNow;
    return Results.NoContent();
}));

app.MapDelete("/api/villages/{slot}/lock", (HttpContext c, string slot) => s.Auth(c, d =>
{
    string key = Store.Key(d, slot);
    if (s.Locks.TryGetValue(key, out var held) && held.Token == d.Token) s.Locks.Remove(key);
    return Results.NoContent();
}));

// ---- offerings, gift claims, logs: kept; 204 first time, 200 for a repeated id ----

IResult Record(Device d, string slot, string kind, JsonElement b)
{
    string id = b.ValueKind == JsonValueKind.Object && b.TryGetProperty("id", out var p) ? p.GetString() : null;
    bool noTrigger = kind == "gifts" && (!b.TryGetProperty("trigger", out var t) || string.IsNullOrEmpty(t.GetString()));
    if (string.IsNullOrEmpty(id) || noTrigger) return Store.Problem(400, "Il manque l'identifiant ou le déclencheur.");
    string key = Store.Key(d, slot) + "/" + kind + "/" + id;
    if (s.Records.ContainsKey(key)) return Results.Ok();
    s.Records[key] = b.GetRawText();
    return Results.NoContent();
}

app.MapPost("/api/villages/{slot}/offerings", (HttpContext c, string slot, JsonElement b) => s.Auth(c, d => Record(d, slot, "offerings", b)));
app.MapPost("/api/villages/{slot}/gifts", (HttpContext c, string slot, JsonElement b) => s.Auth(c, d => Record(d, slot, "gifts", b)));

app.MapPost("/api/logs", (HttpContext c, JsonElement b) => s.Auth(c, d =>
{
    if (b.ValueKind != JsonValueKind.Object || !b.TryGetProperty("entries", out var entries) || entries.ValueKind != JsonValueKind.Array)
        return Store.Problem(400, "Journal sans entrées.");
    if (entries.GetArrayLength() > 50) return Store.Problem(413, "50 entrées au plus par envoi.");
    s.Logs.Add(d.Player.Id + " " + b.GetRawText());
    return Results.NoContent();
}));

// ---- trade: offers between villages ----

string Label(Device d, string slot) => d.Player.Name + " · " + s.VillageName(Store.Key(d, slot));

app.MapPost("/api/villages/{slot}/trade/offers", (HttpContext c, string slot, OfferBody b) => s.Auth(c, d =>
{
    if (string.IsNullOrEmpty(b.give) || string.IsNullOrEmpty(b.want) || b.give == b.want || b.giveAmount <= 0 || b.wantAmount <= 0)
        return Store.Problem(400, "Offre invalide.");
    var offer = s.Offers.FirstOrDefault(o => o.Player == d.Player.Id && o.Slot == slot && !string.IsNullOrEmpty(b.clientId) && o.ClientId == b.clientId);
    if (offer == null)
    {
        offer = new Offer { Id = s.NextId(), Player = d.Player.Id, Slot = slot, Maker = Label(d, slot), ClientId = b.clientId, Give = b.give,
            GiveAmount = b.giveAmount, Want = b.want, WantAmount = b.wantAmount };
        s.Offers.Add(offer);
    }
    return Results.Ok(Store.Json(offer, d, slot));
}));

app.MapGet("/api/trade", (HttpContext c, string village) => s.Auth(c, d =>
{
    bool Mine(Offer o) => o.Player == d.Player.Id && o.Slot == village;
    return Results.Ok(new
    {
        offers = s.Offers.Where(o => o.Status == "open" && !Mine(o)).Select(o => Store.Json(o, d, village)).ToList(),
        mine = s.Offers.Where(Mine).Select(o => Store.Json(o, d, village)).ToList(),
        values = Array.Empty<object>()
    });
}));

app.MapPost("/api/villages/{slot}/trade/offers/{id:long}/accept", (HttpContext c, string slot, long id) => s.Auth(c, d =>
{
    var offer = s.Offers.FirstOrDefault(o => o.Id == id);
    if (offer == null) return Store.Problem(404, "Cette offre n'existe plus.");
    if (offer.Player == d.Player.Id && offer.Slot == slot) return Store.Problem(400, "C'est ta propre offre.");
    if (offer.Status == "accepted" && offer.TakerPlayer == d.Player.Id && offer.TakerSlot == slot) return Results.NoContent();
    if (offer.Status != "open") return Store.Problem(409, "Cette offre n'est plus disponible.");
    (offer.Status, offer.Taker, offer.TakerPlayer, offer.TakerSlot) = ("accepted", Label(d, slot), d.Player.Id, slot);
    return Results.NoContent();
}));

app.MapPost("/api/villages/{slot}/trade/offers/{id:long}/cancel", (HttpContext c, string slot, long id) => s.Auth(c, d =>
{
    var offer = s.Offers.FirstOrDefault(o => o.Id == id && o.Player == d.Player.Id && o.Slot == slot);
    if (offer == null) return Store.Problem(404, "Cette offre n'existe pas.");
    if (offer.Status != "open" && offer.Status != "cancelled") return Store.Problem(409, "L'offre vient d'être acceptée.");
    offer.Status = "cancelled";
    return Results.NoContent();
}));

// ---- parcels: to one of my villages, or a gift to a player by name ----

app.MapPost("/api/villages/{slot}/parcels", (HttpContext c, string slot, ParcelBody b) => s.Auth(c, d =>
{
    if (string.IsNullOrEmpty(b.resource) || b.amount <= 0) return Store.Problem(400, "Colis invalide.");
    var parcel = s.Parcels.FirstOrDefault(p => p.FromPlayer == d.Player.Id && p.FromSlot == slot && !string.IsNullOrEmpty(b.clientId) && p.ClientId == b.clientId);
    if (parcel != null) return Results.Ok(Store.Json(parcel));
    parcel = new Parcel { FromPlayer = d.Player.Id, FromSlot = slot, Resource = b.resource, Amount = b.amount, ClientId = b.clientId };
    if (!string.IsNullOrEmpty(b.toPlayer))
    {
        var friend = s.Players.Values.FirstOrDefault(p => string.Equals(p.Name, b.toPlayer.Trim(), StringComparison.OrdinalIgnoreCase));
        if (friend == null) return Store.Problem(404, "Aucun joueur ne s'appelle « " + b.toPlayer + " ».");
        (parcel.ToPlayer, parcel.ToName, parcel.FromName, parcel.Gift) = (friend.Id, friend.Name, d.Player.Name, true);
    }
    else
    {
        if (b.to == slot) return Store.Problem(400, "Un colis part vers un autre village.");
        if (string.IsNullOrEmpty(b.to) || !s.Villages.ContainsKey(Store.Key(d, b.to))) return Store.Problem(404, "Ce village n'est pas sur le serveur.");
        (parcel.ToPlayer, parcel.ToSlot, parcel.ToName, parcel.FromName) = (d.Player.Id, b.to, s.VillageName(Store.Key(d, b.to)), s.VillageName(Store.Key(d, slot)));
    }
    parcel.Id = s.NextId();
    s.Parcels.Add(parcel);
    return Results.Ok(Store.Json(parcel));
}));

bool Incoming(Parcel p, Device d, string slot)
    => p.Status == "sent" && p.ToPlayer == d.Player.Id && (p.ToSlot == slot || (p.Gift && p.ToSlot == null));

app.MapGet("/api/parcels", (HttpContext c, string village) => s.Auth(c, d =>
{
    string prefix = d.Player.Id + "/";
    return Results.Ok(new
    {
        incoming = s.Parcels.Where(p => Incoming(p, d, village)).Select(Store.Json).ToList(),
        sent = s.Parcels.Where(p => p.FromPlayer == d.Player.Id && p.FromSlot == village).Select(Store.Json).ToList(),
        villages = s.Villages.Keys.Where(k => k.StartsWith(prefix) && k != prefix + village)
            .Select(k => new { slot = k.Substring(prefix.Length), name = s.VillageName(k) }).ToList()
    });
}));

app.MapPost("/api/villages/{slot}/parcels/{id:long}/receive", (HttpContext c, string slot, long id) => s.Auth(c, d =>
{
    var parcel = s.Parcels.FirstOrDefault(p => p.Id == id && p.ToPlayer == d.Player.Id);
    if (parcel != null && parcel.Status == "received" && parcel.ToSlot == slot) return Results.NoContent();
    if (parcel == null || !Incoming(parcel, d, slot)) return Store.Problem(404, "Ce colis n'attend pas ici.");
    (parcel.Status, parcel.ToSlot) = ("received", slot);
    return Results.NoContent();
}));

// ---- public documents: the operator's files under --content DIR (rules, gifts, sounds, updates); without it
// none, so the game keeps its own ----

if (app.Configuration["content"] is string content)
{
    var files = new PhysicalFileProvider(Path.GetFullPath(content));
    // A path without an extension is the document of that name plus ".json": /api/bruitages is a document and
    // also the folder of /api/bruitages/sons/.
    app.Use((c, next) =>
    {
        if (!Path.HasExtension(c.Request.Path.Value) && files.GetFileInfo(c.Request.Path.Value + ".json").Exists)
            c.Request.Path += ".json";
        return next(c);
    });
    app.UseStaticFiles(new StaticFileOptions { FileProvider = files, ServeUnknownFileTypes = true });
}

app.Run();
