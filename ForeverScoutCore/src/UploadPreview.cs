/*
 * Builds a text, in Swedish or English depending on Strings.IsSv, that shows what the next upload
 * would send: the recipient and headers, then each saved-variables file in full with its status
 * and check result, then the hotfix caches, the creature cache, pending screenshot entries and
 * auction price rows, each gated by its setting. Files are read from disk but nothing is sent, and
 * shot queuing works on a copy of the settings so the caller's Settings object is not modified. A
 * read error for one file is written into the text as a line and the loop moves on, so one
 * unreadable file does not stop the preview.
 */
using System.IO.Compression;
using System.Text.Json;

namespace ForeverScout.Core;

/// <summary>
/// Byggaren av "visa det som skickas". Läser exakt det som <i>skulle</i> skickas vid nästa
/// uppladdning, men öppnar inget nätverk och ändrar ingenting.
/// </summary>
public static class UploadPreview
{
    /// <summary>
    /// Returns the whole text; with no game directory only the header and the game.none message are
    /// produced.
    /// </summary>
    public static string Build(ApiClient api, GameDir? dir, Settings settings)
    {
        var sb = new System.Text.StringBuilder();
        // Every line ends in CRLF whatever the platform, so the text has consistent Windows line
        // endings.
        void L(string s = "") => sb.Append(s).Append("\r\n");
        bool sv = Strings.IsSv;
        L(sv ? "Forever Scout skickar bara det här – inget annat om din dator, ditt konto eller dina filer." : "Forever Scout sends only this – nothing else about your computer, your account or your files.");
        // For example, "https" is shown as "HTTPS".
        var scheme = api.BaseUri.Scheme.ToUpperInvariant();
        L(sv ? $"Mottagare: {api.BaseUri.Host} ({scheme})." : $"Recipient: {api.BaseUri.Host} ({scheme}).");
        // The key appears only as a placeholder; the real key never goes into the text.
        L(sv ? "Rubriker: User-Agent: " + ApiClient.UserAgent + " · Authorization: Bearer <din nyckel> · Content-Type · Content-Encoding: gzip"
             : "Headers: User-Agent: " + ApiClient.UserAgent + " · Authorization: Bearer <your key> · Content-Type · Content-Encoding: gzip");
        L();

        // Returning here means none of the later sections, not even the notes about disabled
        // settings, appear without a game directory.
        if (dir is null) { L(Strings.S("game.none")); return sb.ToString(); }
        var files = WowLocator.SavedVariableFiles(dir);
        // No early return here: the hotfix, creature, shot and auction sections still follow when
        // no saved-variables file exists.
        if (files.Count == 0) L(sv ? "Ingen ForeverScout.lua hittades än – spela en stund (eller skriv /scout sync)." : "No ForeverScout.lua found yet – play for a while (or type /scout sync).");

        // The shot rows as the next round sees them: the remembered ones plus those it queues from
        // the files it sends, kept in a copy so the preview changes nothing.
        var shots = new Settings { Shots = new(settings.Shots, StringComparer.Ordinal) };
        // n is 1-based and is printed as both file and account number, so the second path gives
        // "File 2 (account 2 …)"; it is incremented before the read, so a file that fails to read
        // still uses up its number.
        int n = 0;
        foreach (var path in files)
        {
            n++;
            byte[] bytes;
            // The cap handed to SafeFs.ReadAllBytes is 64 × 1024 × 1024 = 67,108,864 bytes;
            // failures of the listed kinds are printed and the file is skipped.
            try { bytes = SafeFs.ReadAllBytes(path, 64L * 1024 * 1024); }
            catch (Exception e) when (e is IOException or SafeFsException or ScoutException) { L(Strings.Error(e)); continue; }

            var sha = ApiClient.Sha256Hex(bytes);
            var key = Privacy.FileKey(path);
            // Counts as unchanged only when a hash stored under the file's privacy key equals the
            // current SHA-256; a file never uploaded has no entry and counts as changed.
            var unchanged = settings.UploadedSha.TryGetValue(key, out var last) && last == sha;
            var peek = Uploader.Peek(bytes);
            // Shot rows are queued only for files that would actually go out (changed, complete
            // and holding only ForeverScoutDB), and only into the copy.
            if (!unchanged && peek.Complete && peek.OnlyOurs) Shots.Queue(shots, peek.Shots, peek.Addon);
            L(new string('=', 78));
            L(sv ? $"Fil {n} (konto {n} – kontots namn skickas inte): POST {api.BaseUri.Host}/api/bidrag/ladda-upp"
                 : $"File {n} (account {n} – the account name is not sent): POST {api.BaseUri.Host}/api/bidrag/ladda-upp");
            L(sv ? "Status: " + (unchanged ? "senast skickat (oförändrat sedan dess – skickas inte igen)" : "skickas vid nästa uppladdning")
                 : "Status: " + (unchanged ? "last sent (unchanged since – will not be sent again)" : "will be sent at the next upload"));
            // Completeness is checked first, so an incomplete file is reported as waiting even if
            // it also contains more than ForeverScoutDB.
            L(sv ? "Kontroll: " + (peek.Complete
                    ? (peek.OnlyOurs ? "OK – bara ForeverScoutDB" : "VÄGRAS – innehåller annat än ForeverScoutDB")
                    : "ofullständig – väntar på att spelet skrivit klart")
                 : "Check: " + (peek.Complete
                    ? (peek.OnlyOurs ? "OK – ForeverScoutDB only" : "REFUSED – contains more than ForeverScoutDB")
                    : "incomplete – waiting for the game to finish writing"));
            // The size is the raw byte count before gzip, formatted with the current culture's
            // group separators.
            L(sv ? $"Storlek {bytes.Length:N0} byte (före gzip), sha256 {sha}" : $"Size {bytes.Length:N0} bytes (before gzip), sha256 {sha}");
            L(new string('-', 78));
            // CRLF is first folded to LF and then every LF is expanded, so existing CRLF pairs do
            // not become CR CR LF.
            L(System.Text.Encoding.UTF8.GetString(bytes).Replace("\r\n", "\n").Replace("\n", "\r\n"));
        }

        // --- hotfix-caches: visas bara när inställningen är på.
        if (settings.UploadHotfix)
        {
            // Unlike the later sections, nothing is printed here when UploadHotfix is off.
            foreach (var hf in WowLocator.HotfixFiles(dir))
            {
                try
                {
                    var data = SafeFs.ReadAllBytes(hf, 64L * 1024 * 1024);
                    var sha = ApiClient.Sha256Hex(data);
                    // Same unchanged test as for the saved-variables files, against HotfixSha.
                    var unchanged = settings.HotfixSha.TryGetValue(Privacy.FileKey(hf), out var last) && last == sha;
                    L(new string('=', 78));
                    L(sv ? $"Hotfix-cache (binär, spelets egen fil): POST {api.BaseUri.Host}/api/bidrag/hotfix – {data.Length:N0} byte, sha256 {sha} – {(unchanged ? "redan skickad" : "skickas")}"
                         : $"Hotfix cache (binary, the game's own file): POST {api.BaseUri.Host}/api/bidrag/hotfix – {data.Length:N0} bytes, sha256 {sha} – {(unchanged ? "already sent" : "will be sent")}");
                }
                catch (Exception e) when (e is IOException or SafeFsException or ScoutException) { L(Strings.Error(e)); }
            }
        }

        // --- varelsecachen (creaturecache.wdb): läses bara när inställningen är på.
        L(new string('=', 78));
        // When the setting is off, creaturecache.wdb is not read at all; only the note is written.
        if (!settings.UploadCreatureCache)
        {
            L(sv ? "Varelsecache: skickas inte (Inställningar → \"Skicka varelsecachen\" är av). creaturecache.wdb läses inte."
                 : "Creature cache: not sent (Settings → \"Send the creature cache\" is off). creaturecache.wdb is not read.");
        }
        else
        {
            var creatureCache = WowLocator.CreatureCacheFiles(dir);
            if (creatureCache.Count == 0)
                L(sv ? "Varelsecache: ingen creaturecache.wdb hittades (Cache\\WDB)." : "Creature cache: no creaturecache.wdb found (Cache\\WDB).");
            foreach (var cc in creatureCache)
            {
                try
                {
                    var data = SafeFs.ReadAllBytes(cc, 64L * 1024 * 1024);
                    var sha = ApiClient.Sha256Hex(data);
                    var unchanged = settings.CreatureCacheSha.TryGetValue(Privacy.FileKey(cc), out var last) && last == sha;
                    L(sv ? $"Varelsecache (binär, spelets egen fil – bara NPC:ers namn, titel, typ och modell, inga personuppgifter): POST {api.BaseUri.Host}/api/bidrag/varelser – {data.Length:N0} byte (före gzip), sha256 {sha} – {(unchanged ? "redan skickad" : "skickas")}"
                         : $"Creature cache (binary, the game's own file – only NPC names, titles, types and models, no personal data): POST {api.BaseUri.Host}/api/bidrag/varelser – {data.Length:N0} bytes (before gzip), sha256 {sha} – {(unchanged ? "already sent" : "will be sent")}");
                }
                catch (Exception e) when (e is IOException or SafeFsException or ScoutException) { L(Strings.Error(e)); }
            }
        }

        // --- skärmbilder tagna med /scout bild: de väntande posterna, högst 20 visas.
        L(new string('=', 78));
        if (!settings.UploadShots)
        {
            L(sv ? "Bilder: skickas inte (Inställningar → \"Ladda upp bilder tagna med /scout bild\" är av). Screenshots läses inte."
                 : "Pictures: not sent (Settings → \"Upload pictures taken with /scout shot\" is off). Screenshots is not read.");
        }
        else
        {
            // Reads from the copy, so the list includes the entries queued above; sorted by T
            // ascending, and the count covers all pending entries although at most 20 are listed.
            var pending = shots.Shots.Where(p => p.Value.Pending).OrderBy(p => p.Value.T).ToList();
            L(sv ? $"Bilder tagna med /scout bild: POST {api.BaseUri.Host}/api/bidrag/bild – {pending.Count:N0} väntar. Bara den skärmbild (Screenshots\\WoWScrnShot_…) vars tid stämmer med en post i addonens fil läses; den förminskas (högst {Shots.MaxWidth} px, JPEG, utan metadata) och skickas med postens uppgifter och originalfilens sha256. Övriga skärmbilder öppnas aldrig."
                 : $"Pictures taken with /scout shot: POST {api.BaseUri.Host}/api/bidrag/bild – {pending.Count:N0} waiting. Only the screenshot (Screenshots\\WoWScrnShot_…) whose time matches an entry in the addon's file is read; it is scaled down (at most {Shots.MaxWidth} px, JPEG, no metadata) and sent with the entry's details and the sha256 of the original file. Other screenshots are never opened.");
            // A placeholder replaces the hash, since the preview never opens the screenshot files.
            foreach (var (id, state) in pending.Take(20))
                L("  " + state.MetaJson(id, sv ? "<sha256 av originalfilen>" : "<sha256 of the original file>"));
        }

        // --- auktionspriserna: bara raderna som skulle skickas, högst 20 visas.
        L(new string('=', 78));
        if (!settings.ShareAuctionPrices)
        {
            L(sv ? "Auktionspriser: delas inte (Inställningar → \"Dela auktionspriser\" är av). Auctionator.lua och Auc-Stat-Simple.lua läses inte."
                 : "Auction prices: not shared (Settings → \"Share auction prices\" is off). Auctionator.lua and Auc-Stat-Simple.lua are not read.");
        }
        else
        {
            // The local time zone decides today's date, which Select uses together with the last
            // finished day.
            var today = AuctionData.Today(TimeZoneInfo.Local);
            var aucs = WowLocator.AuctionFiles(dir);
            if (aucs.Count == 0) L(sv ? "Auktionspriser: ingen Auctionator.lua eller Auc-Stat-Simple.lua hittades." : "Auction prices: no Auctionator.lua or Auc-Stat-Simple.lua found.");
            foreach (var (path, reader) in aucs)
            {
                try
                {
                    var bytes = SafeFs.ReadAllBytes(path, 64L * 1024 * 1024);
                    var key = Privacy.FileKey(path);
                    var read = reader.Read(bytes,
                        SafeFs.Stat(path)?.Mtime ?? DateTime.UtcNow, TimeZoneInfo.Local);
                    // Parsed with the invariant culture; a missing or unparseable entry gives
                    // null.
                    DateOnly? done = settings.AuctionDay.TryGetValue(key, out var d)
                        && DateOnly.TryParse(d, System.Globalization.CultureInfo.InvariantCulture, out var day) ? day : null;
                    // A dump whose content matches the hash recorded for it is skipped by the upload.
                    var rows = settings.AuctionSha.TryGetValue(key, out var sent) && sent == ApiClient.Sha256Hex(bytes)
                        ? [] : AuctionData.Select(read.Rows, done, today);
                    // rows is empty when the dump's hash matches the one in AuctionSha, so the
                    // line then reports 0 rows.
                    L(sv ? $"Auktionspriser ur {reader.FileName}: POST {api.BaseUri.Host}/api/bidrag/auktioner – {rows.Count:N0} rader skickas (bara föremål, realm, fraktion, dag, lägsta pris per styck i koppar, antal). Filen själv skickas inte."
                         : $"Auction prices from {reader.FileName}: POST {api.BaseUri.Host}/api/bidrag/auktioner – {rows.Count:N0} rows will be sent (only item, realm, faction, day, lowest price per unit in copper, quantity). The file itself is not sent.");
                    // An incomplete dump is noted, but the rows read from it are still shown.
                    if (!read.Complete) L(sv ? "Filen är ofullständig – väntar på att spelet skrivit klart." : "The file is incomplete – waiting for the game to finish writing.");
                    // Only the first 20 rows go into the sample payload; with 57 rows, 20 are
                    // shown followed by "(+ 37 more rows)".
                    var preview = AuctionData.Payload(reader.Source, rows.Take(20).ToList());
                    L(System.Text.Encoding.UTF8.GetString(preview) + (rows.Count > 20 ? (sv ? $"  (+ {rows.Count - 20:N0} rader till)" : $"  (+ {rows.Count - 20:N0} more rows)") : ""));
                }
                catch (Exception e) when (e is IOException or SafeFsException or ScoutException) { L(Strings.Error(e)); }
            }
        }

        return sb.ToString();
    }
}
