/*
 * Turns keys into the UI's Swedish or English text and formats failures, times and byte sizes in
 * one place. A single static flag holds the chosen language: it starts from the user's UI culture
 * and changes only through Apply. S, F, Error, Kind and Desc all read that flag on each call, so
 * text built after a language switch follows the new setting. Text built earlier keeps the old
 * language. F and the formatting helpers also use the matching culture for separators and dates,
 * so a number or date always matches the language around it. Callers such as Overview's picture
 * and pending lines go through F.
 */
using System.Globalization;

namespace ForeverScout.Core;

/// <summary>
/// The UI text table, Swedish and English side by side, for the library and the program alike.
///
/// A key missing from the table comes back as the key itself, so a gap shows on screen instead
/// of an empty label. Error codes (<see cref="ErrorCodes"/>, the server's codes too) live here as
/// "err.&lt;code&gt;".
/// </summary>
public static class Strings
{
    /// <summary>
    /// Set while the type initializes, so any text asked for before Apply runs already follows the
    /// UI culture. Static initializers run in the order they are written, which puts this one
    /// before Table. That order causes no trouble because AutoSv reads only the culture and never
    /// the table. The flag is one plain bool that every lookup reads again, so a call to Apply
    /// changes the text of all later calls together, but leaves strings already built as they were.
    /// </summary>
    private static bool _sv = AutoSv();

    /// <summary>True when the UI speaks Swedish.</summary>
    public static bool IsSv => _sv;

    /// <summary>The culture numbers, dates and upper-casing follow: sv-SE or en-US.</summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(_sv ? "sv-SE" : "en-US");

    /// <summary>
    /// Picks the language from the setting: "sv", "en", or "auto" (any other value counts as auto),
    /// which is Swedish when the user's UI culture is Swedish and English otherwise.
    /// </summary>
    public static void Apply(string language) =>
        _sv = language switch { "sv" => true, "en" => false, _ => AutoSv() };

    /// <summary>
    /// Compares only the two-letter language code, so every Swedish culture counts, whatever its
    /// region. Any other language, the invariant culture included, gives English. CurrentUICulture
    /// is read each time this runs, not cached. A later Apply("auto") therefore picks up a UI
    /// culture that has changed since start-up. The comparison is ordinal, which is enough because
    /// the two-letter names are lower case.
    /// </summary>
    private static bool AutoSv() => CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "sv";

    /// <summary>The text for <paramref name="key"/> in the current language, or the key itself.</summary>
    public static string S(string key) =>
        Table.TryGetValue(key, out var t) ? (_sv ? t.Sv : t.En) : key;

    /// <summary><see cref="S"/> with {0} {1} … filled in, numbers written the current culture's way.</summary>
    public static string F(string key, params object?[] args) => string.Format(Culture, S(key), args);

    /// <summary>
    /// A user-readable line for a failure. A <see cref="ScoutException"/> is looked up by its Code,
    /// with the server's own explanation (or the exception's detail) in brackets so the failure
    /// stays debuggable; an unknown code reads as a generic error naming the code. Anything else
    /// reads as a generic error: its message may carry paths with the account name in them.
    /// </summary>
    public static string Error(Exception? e)
    {
        // Everything that is not a ScoutException gets only a fixed text, and its message is never
        // shown. IOException and its subclasses, such as a file or folder not found, map to the
        // ErrorCodes.Io entry. UnauthorizedAccessException maps to the access-denied entry. Any
        // other exception, and a null argument, gives "err.unknown", because a null fails all
        // three type tests. If an ErrorCodes value had no table entry, S would hand back the bare
        // key.
        if (e is not ScoutException se)
            return S(e is IOException ? "err." + ErrorCodes.Io
                : e is UnauthorizedAccessException ? "err." + ErrorCodes.AccessDenied : "err.unknown");
        // Local codes and the server's codes share one key space under the "err." prefix. A server
        // code that matches a local one therefore shows the same text.
        var key = "err." + se.Code;
        // The lookup is ordinal, so a code differing only in case from a table key counts as
        // unknown. When the code is unknown, the generic text is shown and the code itself moves
        // into the brackets.
        var known = Table.ContainsKey(key);
        // Null for a ScoutException that is not an ApiException. The null-conditional reads below
        // then fall through to the exception's own Detail.
        var api = se as ApiException;
        // Order of precedence: the server's explanation first, then the exception's Detail, then,
        // only for the HTTP code with a known status, the bare status number. For example, an
        // ApiException with code http, no explanation and status 503 gets the detail "HTTP 503",
        // and the result is "The server answered with an error. (HTTP 503)". The (int) cast writes
        // the number rather than the status name. Any other code without either detail text leaves
        // detail null.
        var detail = api?.ServerDetail ?? se.Detail
            ?? (se.Code == ErrorCodes.Http && api?.Status is { } st ? "HTTP " + (int)st : null);
        // A code missing from the table is put in front of the detail so the reader can still tell
        // failures apart. For example, code "abc" with server detail "slow down" gives "Something
        // went wrong. (abc: slow down)". The same code with no detail gives "Something went wrong.
        // (abc)". A known code never has its code repeated here.
        if (!known) detail = detail is null ? se.Code : se.Code + ": " + detail;
        // The known key or the generic one, in the current language. The bracketed detail appended
        // after it is never translated: it comes from the server or the exception exactly as it
        // was.
        var text = S(known ? key : "err.unknown");
        return detail is null ? text : text + " (" + detail + ")";
    }

    /// <summary>
    /// A short local time: "HH:mm" for today, otherwise the culture's short date and the time.
    /// A time of unspecified kind is taken as UTC, as the settings store it.
    /// </summary>
    public static string When(DateTime utc)
    {
        // A Local time is used as it is. Both Utc and Unspecified are marked as UTC and then
        // converted, so a value read back from settings without a kind is not shown off by the
        // zone offset. For example, a stored 12:00 of unspecified kind shows as 14:00 on a machine
        // two hours ahead of UTC. "Today" means the machine's local date, so an upload at 23:59
        // yesterday shows a date as well as the time.
        var local = utc.Kind == DateTimeKind.Local ? utc : DateTime.SpecifyKind(utc, DateTimeKind.Utc).ToLocalTime();
        // Culture builds its lookup on every read, so it is fetched once here and both branches
        // format with the same culture. The "HH" pattern gives a 24-hour clock in English as well.
        // Only the date part, from the culture's short date pattern, differs between the two
        // languages.
        var c = Culture;
        return local.Date == DateTime.Now.Date
            ? local.ToString("HH:mm", c)
            : local.ToString(c.DateTimeFormat.ShortDatePattern + " HH:mm", c);
    }

    /// <summary>A byte count as B, KB or MB (1024-based), one decimal at most.</summary>
    public static string Size(long bytes)
    {
        // Fetched once, so the integer and decimal branches use one culture. In Swedish the
        // decimal separator is a comma, so 1536 bytes reads "1,5 KB".
        var c = Culture;
        // Counts under 1024 are shown whole, with no decimals. For example, 1023 gives "1023 B",
        // and a negative count also lands in this branch.
        if (bytes < 1024) return bytes.ToString(c) + " B";
        // From 1024 up to just under 1 MiB, divided in floating point and rounded to at most one
        // decimal; a trailing zero is dropped. For example, 1024 gives "1 KB", 1536 gives "1.5
        // KB", and 1,048,575 rounds up to "1024 KB" even though it stays in the KB branch.
        if (bytes < 1024 * 1024) return (bytes / 1024.0).ToString("0.#", c) + " KB";
        // Everything from 1 MiB up is shown in MB; there is no larger unit. For example, 5 GiB
        // reads "5120 MB", and 1,572,864 bytes reads "1.5 MB". The divisor is a double, so large
        // byte counts cannot overflow in the division.
        return (bytes / (1024.0 * 1024)).ToString("0.#", c) + " MB";
    }

    /// <summary>The dashboard row name of a data kind.</summary>
    public static string Kind(DataKind kind) => S("kind." + kind.ToString().ToLowerInvariant());

    /// <summary>One line on what a data kind is.</summary>
    public static string Desc(DataKind kind) => S("desc." + kind.ToString().ToLowerInvariant());

    // One line per key: (Swedish, English).
    private static readonly Dictionary<string, (string Sv, string En)> Table = new(StringComparer.Ordinal)
    {
        // ---- General ----
        ["app"] = ("Forever Scout", "Forever Scout"),
        ["ok"] = ("OK", "OK"),
        ["cancel"] = ("Avbryt", "Cancel"),
        ["close.exit"] = ("Stäng", "Close"),
        ["lang.sv"] = ("Svenska", "Svenska"),
        ["lang.en"] = ("English", "English"),
        ["about.title"] = ("Om Forever Scout", "About Forever Scout"),
        ["about.text"] = ("Forever Scout {0} ({1})\n\nSkickar det addonen ForeverScout samlar i spelet till gemenskapens guide.\n\nServer: {2}",
                          "Forever Scout {0} ({1})\n\nSends what the ForeverScout add-on collects in the game to the community's guide.\n\nServer: {2}"),
        ["about.variant.full"] = ("fullversion", "full version"),
        ["about.variant.lite"] = ("lättversion", "lite version"),
        ["takeover.old"] = ("Forever Scout körs redan. Du hittar den vid klockan i aktivitetsfältet.", "Forever Scout is already running. You'll find it by the clock in the taskbar."),
        ["autostart.ask.title"] = ("Starta med Windows?", "Start with Windows?"),
        ["autostart.ask"] = ("Ska Forever Scout starta när du loggar in i Windows? Då laddas allt upp utan att du behöver tänka på det.",
                             "Start Forever Scout when you sign in to Windows? Then everything is uploaded without you having to think about it."),

        // ---- Tray menu, gear menu ----
        ["menu.open"] = ("Öppna Forever Scout", "Open Forever Scout"),
        ["menu.upload"] = ("Ladda upp nu", "Upload now"),
        ["menu.login"] = ("Koppla konto via webbläsaren…", "Link account with the browser…"),
        ["menu.pause"] = ("Pausa automatisk uppladdning", "Pause automatic upload"),
        ["menu.payload"] = ("Visa vad som skickas…", "Show what is sent…"),
        ["menu.update"] = ("Sök efter uppdateringar", "Check for updates"),
        ["menu.update.to"] = ("Uppdatera till {0}…", "Update to {0}…"),
        ["menu.guide"] = ("Öppna guiden", "Open the guide"),
        ["menu.faq"] = ("Frågor och svar", "Questions and answers"),
        ["menu.terms"] = ("Villkor", "Terms"),
        ["menu.privacy"] = ("Integritet", "Privacy"),
        ["menu.report"] = ("Rapportera ett problem", "Report a problem"),
        ["menu.about"] = ("Om Forever Scout", "About Forever Scout"),
        ["menu.settings"] = ("Inställningar…", "Settings…"),
        ["menu.exit"] = ("Avsluta", "Exit"),
        ["tray.hint"] = ("Forever Scout körs vidare", "Forever Scout keeps running"),
        ["tray.hint.body"] = ("Den ligger här vid klockan och laddar upp när spelet sparar. Högerklicka för menyn.",
                              "It sits here by the clock and uploads when the game saves. Right-click for the menu."),
        ["tray.tooltip.points"] = ("{0} poäng", "{0} points"),

        // ---- Status (tray, footer, menu) ----
        ["upload"] = ("Ladda upp nu", "Upload now"),
        ["uploading"] = ("Laddar upp…", "Uploading…"),
        ["paused"] = ("Automatisk uppladdning pausad", "Automatic upload paused"),
        ["auto.off"] = ("Automatisk uppladdning är av", "Automatic upload is off"),
        ["last"] = ("Senaste uppladdning: {0}", "Last upload: {0}"),
        ["never"] = ("aldrig", "none yet"),
        ["retry"] = ("Nytt försök {0}", "Next try {0}"),
        ["nothing"] = ("Inget nytt att ladda upp", "Nothing new to upload"),
        ["done"] = ("Uppladdat: {0:N0} filer, {1:N0} hotfix-cacher", "Uploaded: {0:N0} files, {1:N0} hotfix caches"),
        ["as"] = ("som {0}", "as {0}"),
        ["game.none"] = ("Spelmappen hittades inte", "Game folder not found"),
        ["pick.dir"] = ("Välj spelmapp", "Pick game folder"),
        ["footer.ok"] = ("Allt klart – laddar upp av sig själv", "All set – uploads by itself"),
        ["footer.next"] = ("Nästa uppladdning när spelet sparar", "Next upload when the game saves"),
        ["footer.next.manual"] = ("Automatisk uppladdning är av – ladda upp själv", "Automatic upload is off – upload by hand"),
        ["footer.next.nodir"] = ("Välj spelmappen för att börja", "Pick the game folder to start"),
        ["pill.addon"] = ("Addon {0}", "Add-on {0}"),
        ["pill.noaddon"] = ("Addonen saknas", "Add-on not installed"),

        // ---- Dashboard ----
        ["dash.stat.collected"] = ("Insamlat", "Collected"),
        ["dash.stat.last"] = ("Senaste uppladdning", "Last upload"),
        ["dash.stat.points"] = ("Poäng", "Points"),
        ["dash.points.unit"] = ("poäng", "points"),
        ["dash.last.uploading"] = ("Laddar upp…", "Uploading…"),
        ["dash.last.error"] = ("Misslyckades", "Failed"),
        ["dash.last.retry"] = ("Försöker snart igen", "Retrying soon"),
        ["dash.last.never"] = ("Inte än", "Not yet"),
        ["dash.table.title"] = ("Det addonen samlat", "What the add-on collected"),
        ["dash.table.sub"] = ("Per slag, ur addonens sparade fil i spelet", "Per kind, from the add-on's saved file in the game"),
        ["col.type"] = ("Typ", "Type"),
        ["col.count"] = ("Antal", "Count"),
        ["col.size"] = ("Storlek", "Size"),
        ["col.status"] = ("Status", "Status"),
        ["col.desc"] = ("Vad det är", "What it is"),
        ["st.nodir"] = ("Ingen spelmapp", "No game folder"),
        ["st.waiting"] = ("Väntar på spelet", "Waiting for the game"),
        ["st.nodata"] = ("Inget än", "Nothing yet"),
        ["st.uploading"] = ("Laddar upp…", "Uploading…"),
        ["st.error"] = ("Fel", "Error"),
        ["st.uploaded"] = ("Uppladdat", "Uploaded"),
        ["st.ready"] = ("Redo att skickas", "Ready to send"),
        ["kind.npcs"] = ("NPC:er", "NPCs"),
        ["kind.objects"] = ("Objekt", "Objects"),
        ["kind.quests"] = ("Uppdrag", "Quests"),
        ["kind.trainers"] = ("Tränare", "Trainers"),
        ["kind.vendors"] = ("Handlare", "Vendors"),
        ["kind.loot"] = ("Byte", "Loot"),
        ["kind.hotfix"] = ("Filändringar", "File changes"),
        ["desc.npcs"] = ("Varelser och figurer du mött: var de står och vad de är", "Creatures and characters you met: where they stand and what they are"),
        ["desc.objects"] = ("Föremål i världen: kistor, örter, malm, skyltar", "Things in the world: chests, herbs, ore, signs"),
        ["desc.quests"] = ("Uppdrag du sett, tagit och lämnat in", "Quests you saw, took and handed in"),
        ["desc.trainers"] = ("Tränare och vad de lär ut", "Trainers and what they teach"),
        ["desc.vendors"] = ("Handlare och vad de säljer", "Vendors and what they sell"),
        ["desc.loot"] = ("Vad som föll från varelser och behållare", "What dropped from creatures and containers"),
        ["desc.hotfix"] = ("Spelets hotfix-cache: ändringar servern skickat till spelets data", "The game's hotfix cache: changes the server sent to the game's data"),
        ["help.nosv.title"] = ("Ingen data från addonen än", "No data from the add-on yet"),
        ["help.nosv.body"] = ("Starta spelet, logga in med en rollfigur och spela en stund. Addonen sparar när du loggar ut, skriver /reload eller /scout sync.",
                              "Start the game, log in with a character and play for a while. The add-on saves when you log out, type /reload or /scout sync."),
        ["pics.mine"] = ("Mina bilder", "My pictures"),
        ["pics.line"] = ("Bilder: {0:N0} publicerade, {1:N0} väntar, {2:N0} avvisade", "Pictures: {0:N0} published, {1:N0} pending, {2:N0} rejected"),
        ["pending.line"] = ("Väntar: {0:N0} poäng för {1:N0} fynd, räknas när de bekräftats", "Pending: {0:N0} points for {1:N0} finds, counted once they are confirmed"),
        ["mine"] = ("Mitt bidrag", "My contribution"),
        ["points"] = ("Poäng", "Points"),
        ["rank"] = ("Placering", "Rank"),
        ["mine.confirmed"] = ("Bekräftade", "Confirmed"),
        ["mine.accepted"] = ("Mottagna", "Accepted"),
        ["mine.hint"] = ("Poäng räknas när guiden bekräftat ett fynd. Det kan ta en stund.", "Points count once the guide confirms a find. That can take a while."),
        ["mine.newbie"] = ("Välkommen, spanare!", "Welcome, scout!"),
        ["mine.newbie.text"] = ("Spela med addonen på. Det du hittar laddas upp och ger poäng när guiden bekräftat det.",
                                "Play with the add-on on. What you find is uploaded and earns points once the guide confirms it."),
        ["confirmed"] = ("Senast bekräftat:", "Recently confirmed:"),
        ["confirmed.none"] = ("Inget bekräftat än.", "Nothing confirmed yet."),
        ["toast.title"] = ("Bekräftat i guiden!", "Confirmed in the guide!"),
        ["toast.body"] = ("{0} finns nu i guiden tack vare dig.", "{0} is now in the guide thanks to you."),
        ["toast.more"] = ("{0} och {1:N0} till", "{0} and {1:N0} more"),

        // ---- Journal (one line each; {0} is the time where there is one) ----
        ["journal.title"] = ("Senaste händelser", "Recent activity"),
        ["journal.waiting"] = ("Väntar på att spelet sparar…", "Waiting for the game to save…"),
        ["journal.line"] = ("{0} · {1}", "{0} · {1}"),
        ["journal.error"] = ("{0} · Fel: {1}", "{0} · Error: {1}"),
        ["journal.uploaded"] = ("{0} · Laddade upp {1:N0} filer", "{0} · Uploaded {1:N0} files"),
        ["journal.hotfix"] = ("{0} · Skickade spelets hotfix-cache", "{0} · Sent the game's hotfix cache"),
        ["journal.creaturecache"] = ("{0} · Skickade varelsecachen ({1:N0} varelser)", "{0} · Sent the creature cache ({1:N0} creatures)"),
        ["journal.shots"] = ("{0} · Laddade upp {1:N0} bilder", "{0} · Uploaded {1:N0} pictures"),
        ["journal.auctions"] = ("{0} · Delade {1:N0} auktionspriser", "{0} · Shared {1:N0} auction prices"),
        ["journal.nothing"] = ("{0} · Inget nytt att ladda upp", "{0} · Nothing new to upload"),
        ["journal.addon"] = ("Addonen {0} installerad", "Add-on {0} installed"),
        ["journal.reload"] = ("{0} · Addonen {1} installerad – skriv /reload i spelet", "{0} · Add-on {1} installed – type /reload in the game"),
        ["journal.silent"] = ("{0} · Spelet sparade utan att addonen gjorde det", "{0} · The game saved without the add-on"),
        ["journal.internal"] = ("{0} · Internt fel ({1}) – finns i loggen", "{0} · Internal error ({1}) – see the log"),
        ["journal.autoupdate"] = ("{0} · Uppdaterar till {1}…", "{0} · Updating to {1}…"),
        ["journal.updatefail"] = ("{0} · Uppdateringen misslyckades ({1})", "{0} · The update failed ({1})"),
        ["journal.updated"] = ("{0} · Uppdaterad från {1} till {2}", "{0} · Updated from {1} to {2}"),
        ["journal.updated.to"] = ("{0} · Uppdaterad till {1}", "{0} · Updated to {1}"),
        ["humor.1"] = ("guiden tackar", "the guide thanks you"),
        ["humor.2"] = ("kartan blir lite större", "the map grows a little"),
        ["humor.3"] = ("ännu en bit av världen", "another piece of the world"),
        ["message.from"] = ("Meddelande från guiden: {0}", "Message from the guide: {0}"),
        ["notice.from"] = ("Nytt: {0}", "News: {0}"),
        ["shotlist.done"] = ("Bildlistan för kartan uppdaterad ({0:N0} NPC:er)", "Picture list for the map updated ({0:N0} NPCs)"),
        ["shotclean.done"] = ("Tog bort {0:N0} uppladdade skärmbilder", "Removed {0:N0} uploaded screenshots"),
        ["gamedir.back"] = ("Spelmappen går att nå igen", "The game folder is reachable again"),

        // ---- Game folder, add-on, notices ----
        ["gamedir.toast"] = ("Hittade inte spelet. Öppna Inställningar och välj spelmappen.", "Could not find the game. Open Settings and pick the game folder."),
        ["gamedir.confirm.title"] = ("Spelmapp", "Game folder"),
        ["gamedir.confirm"] = ("Spelet hittades här:\n{0}\n\nAnvända den här mappen?", "The game was found here:\n{0}\n\nUse this folder?"),
        ["addon.installed"] = ("Addonen ForeverScout {0} är installerad i spelet.", "The ForeverScout add-on {0} is installed in the game."),
        ["addon.blocked"] = ("Addonversionen du hade stoppades av guiden. Den är nu uppdaterad till {0}.", "The add-on version you had was stopped by the guide. It is now updated to {0}."),
        ["addon.blocked.wait"] = ("Addonen {0} är stoppad av guiden – väntar på en rättad version.", "Add-on {0} is stopped by the guide – waiting for a fixed version."),
        ["update.addon"] = ("Addonen är uppdaterad till {0}.", "The add-on is updated to {0}."),
        ["reload.notice"] = ("Ladda om spelet för addonen {0}", "Reload the game for add-on {0}"),
        ["reload.notice.body"] = ("Skriv /reload i spelet (eller logga ut och in) så att den nya versionen körs.", "Type /reload in the game (or log out and in) so the new version runs."),
        ["silent.title"] = ("Addonen sparade inget senast du spelade", "The add-on saved nothing last time you played"),
        ["silent.body"] = ("Spelet sparade, men ForeverScout.lua ändrades inte. Kontrollera att ForeverScout är påslagen under AddOns när du väljer rollfigur.",
                           "The game saved, but ForeverScout.lua did not change. Check that ForeverScout is enabled under AddOns on the character screen."),
        ["silent.toast"] = ("Spelet sparade utan addonen. Är ForeverScout påslagen under AddOns?", "The game saved without the add-on. Is ForeverScout enabled under AddOns?"),

        // ---- Updates ----
        ["update.none"] = ("Du har senaste versionen ({0}).", "You have the latest version ({0})."),
        ["update.available"] = ("Version {0} finns – klicka för att uppdatera.", "Version {0} is available – click to update."),
        ["update.ready"] = ("Version {0} är nedladdad. Starta om Forever Scout nu?", "Version {0} is downloaded. Restart Forever Scout now?"),
        ["update.required"] = ("Guiden kräver Forever Scout {0} eller senare (du har {1}). Uppdatera via menyn.", "The guide needs Forever Scout {0} or later (you have {1}). Update from the menu."),
        ["update.required.store"] = ("Guiden kräver Forever Scout {0} eller senare (du har {1}). Uppdatera i Microsoft Store.", "The guide needs Forever Scout {0} or later (you have {1}). Update it in the Microsoft Store."),
        ["update.download"] = ("Uppdateringen gick inte att ladda ner: {0}", "The update could not be downloaded: {0}"),
        ["update.fail"] = ("Uppdateringen misslyckades: {0}", "The update failed: {0}"),
        ["update.inuse"] = ("Programfilen används och kunde inte bytas. Försök igen om en stund.", "The program file is in use and could not be replaced. Try again in a moment."),
        ["update.notstarted"] = ("Nya versionen installerades men startade inte. Starta Forever Scout igen.", "The new version was installed but did not start. Start Forever Scout again."),
        ["update.openpage"] = ("Öppna nedladdningssidan och installera för hand?", "Open the download page and install it by hand?"),
        ["updated.to"] = ("Uppdaterad till version {0}", "Updated to version {0}"),

        // ---- Settings ----
        ["set.title"] = ("Inställningar", "Settings"),
        ["set.gamedir"] = ("Spelmapp", "Game folder"),
        ["set.browse"] = ("Bläddra…", "Browse…"),
        ["set.find"] = ("Sök automatiskt", "Find automatically"),
        ["set.lang"] = ("Språk", "Language"),
        ["set.lang.auto"] = ("Automatiskt (som Windows)", "Automatic (as Windows)"),
        ["set.autoupload"] = ("Ladda upp automatiskt när spelet sparar", "Upload automatically when the game saves"),
        ["set.hotfix"] = ("Skicka spelets hotfix-cache", "Send the game's hotfix cache"),
        ["set.creaturecache"] = ("Skicka varelsecachen", "Send the creature cache"),
        ["set.creaturecache.hint"] = ("creaturecache.wdb: bara NPC:ers namn, titel, typ och modell, inga personuppgifter.", "creaturecache.wdb: only NPC names, titles, types and models, no personal data."),
        ["set.shots"] = ("Ladda upp bilder tagna med /scout bild", "Upload pictures taken with /scout shot"),
        ["set.shots.hint"] = ("Bara skärmbilden som hör till en /scout bild läses; den förminskas och skickas utan metadata.", "Only the screenshot that belongs to a /scout shot is read; it is scaled down and sent without metadata."),
        ["set.shotclean"] = ("Ta bort skärmbilden när guiden fått den", "Remove the screenshot once the guide has it"),
        ["set.shotclean.hint"] = ("Gäller bara bilder tagna med /scout bild. Andra skärmbilder rörs aldrig.", "Only pictures taken with /scout shot. Other screenshots are never touched."),
        ["set.auction"] = ("Dela auktionspriser", "Share auction prices"),
        ["set.auction.hint"] = ("Ur Auctionator eller Auctioneer: bara föremål, realm, fraktion, dag, lägsta styckpris och antal.", "From Auctionator or Auctioneer: only item, realm, faction, day, lowest unit price and quantity."),
        ["set.autostart"] = ("Starta med Windows", "Start with Windows"),
        ["set.askclose"] = ("Fråga vad som ska hända när fönstret stängs", "Ask what to do when the window is closed"),
        ["set.beta"] = ("Hämta betaversioner", "Get beta versions"),
        ["set.beta.hint"] = ("Prova nya versioner före alla andra. De kan ha fler fel.", "Try new versions before everyone else. They may have more bugs."),
        ["set.openlog"] = ("Öppna uppladdningsloggen", "Open the upload log"),
        ["set.account"] = ("Kopplad som {0}", "Linked as {0}"),
        ["set.unlink"] = ("Koppla bort", "Unlink"),
        ["set.unlink.confirm"] = ("Koppla bort datorn från kontot? Nyckeln tas bort från datorn och Forever Scout startar om.", "Unlink this computer from the account? The key is removed from this computer and Forever Scout restarts."),
        ["pick.title"] = ("Välj spelmappen", "Pick the game folder"),
        ["pick.intro"] = ("Välj mappen där spelet ligger: den med mapparna Interface och WTF, t.ex. World of Warcraft\\_forever_.", "Pick the folder the game is in: the one with the Interface and WTF folders, e.g. World of Warcraft\\_forever_."),
        ["pick.none"] = ("Spelet hittades inte automatiskt – välj mappen med Bläddra…", "The game was not found automatically – pick its folder with Browse…"),
        ["pick.invalid"] = ("Mappen ser inte ut som spelets (ingen Interface- eller WTF-mapp).", "That folder does not look like the game's (no Interface or WTF folder)."),
        ["payload.title"] = ("Det här skickas", "What is sent"),

        // ---- Linking with the browser ----
        ["link.browser"] = ("Koppla via webbläsaren", "Link with the browser"),
        ["link.explain"] = ("Webbläsaren öppnar guiden. Logga in där och godkänn koden nedan, så kopplas datorn till ditt konto.", "Your browser opens the guide. Log in there and approve the code below, and this computer is linked to your account."),
        ["link.switch"] = ("Datorn är nu kopplad som {0}. Godkänner du koden byts den till kontot du loggar in med.", "This computer is linked as {0} now. Approving the code switches it to the account you log in with."),
        ["link.code"] = ("Kod", "Code"),
        ["link.starting"] = ("Ber guiden om en kod…", "Asking the guide for a code…"),
        ["link.waiting"] = ("Väntar på att du godkänner {0} i webbläsaren…", "Waiting for you to approve {0} in the browser…"),
        ["link.ok"] = ("Kopplad som {0}", "Linked as {0}"),
        ["link.denied"] = ("Kopplingen nekades i webbläsaren.", "The link was declined in the browser."),
        ["link.expired"] = ("Koden gick ut. Försök igen för en ny.", "The code expired. Try again for a new one."),
        ["link.toomany"] = ("Kontot har för många kopplade datorer. Ta bort en i guiden och försök igen.", "The account has too many linked computers. Remove one in the guide and try again."),
        ["link.badurl"] = ("Guiden skickade en oväntad adress, så webbläsaren öppnades inte.", "The guide sent an unexpected address, so the browser was not opened."),
        ["link.reopen"] = ("Öppna sidan igen", "Open the page again"),
        ["link.retry"] = ("Försök igen", "Try again"),
        ["link.cancel"] = ("Avbryt", "Cancel"),

        // ---- Close dialog and first run (for the dialogs' own code) ----
        ["close.title"] = ("Stänga Forever Scout?", "Close Forever Scout?"),
        ["close.question"] = ("Forever Scout laddar bara upp medan den körs. Stänga, eller köra vidare vid klockan?", "Forever Scout only uploads while it runs. Close it, or keep it running by the clock?"),
        ["close.tray"] = ("Kör vidare vid klockan", "Keep running by the clock"),
        ["close.dontask"] = ("Fråga inte igen", "Don't ask again"),
        ["first.title"] = ("Välkommen till Forever Scout", "Welcome to Forever Scout"),
        ["first.intro"] = ("Välj ett spanarnamn. Det visas i guiden vid det du hittar.", "Pick a scout name. It shows in the guide next to what you find."),
        ["first.name"] = ("Spanarnamn", "Scout name"),
        ["first.start"] = ("Börja spana", "Start scouting"),

        // ---- Errors: "err." + ScoutException.Code (ErrorCodes, then the server's codes) ----
        ["err.unknown"] = ("Något gick fel.", "Something went wrong."),
        ["err.network"] = ("Kunde inte nå servern. Kontrollera anslutningen.", "Could not reach the server. Check the connection."),
        ["err.timeout"] = ("Servern svarade inte i tid.", "The server took too long to answer."),
        ["err.http"] = ("Servern svarade med ett fel.", "The server answered with an error."),
        ["err.no-key"] = ("Datorn är inte kopplad till något konto.", "This computer is not linked to an account."),
        ["err.empty-response"] = ("Servern skickade ett tomt svar.", "The server sent an empty answer."),
        ["err.bad-response"] = ("Serverns svar gick inte att läsa.", "The server's answer could not be read."),
        ["err.upload-too-large"] = ("Filen är för stor för att laddas upp.", "The file is too large to upload."),
        ["err.hotfix-too-large"] = ("Hotfix-cachen är för stor för att skickas.", "The hotfix cache is too large to send."),
        ["err.creaturecache-too-large"] = ("Varelsecachen är för stor för att skickas.", "The creature cache is too large to send."),
        ["err.shot-too-large"] = ("Bilden är för stor för att laddas upp.", "The picture is too large to upload."),
        ["err.download-too-large"] = ("Nedladdningen är större än tillåtet.", "The download is larger than allowed."),
        ["err.other-host"] = ("Nedladdningen pekade på en annan server och stoppades.", "The download pointed to another server and was stopped."),
        ["err.bad-file-name"] = ("Utgåvan har ett otillåtet filnamn.", "The release has a file name that is not allowed."),
        ["err.sha-missing"] = ("Utgåvan saknar kontrollsumma.", "The release has no checksum."),
        ["err.sha-mismatch"] = ("Nedladdningen stämmer inte med sin kontrollsumma.", "The download does not match its checksum."),
        ["err.signature-missing"] = ("Utgåvan är inte signerad.", "The release is not signed."),
        ["err.signature-invalid"] = ("Utgåvans signatur är inte giltig.", "The release's signature is not valid."),
        ["err.no-public-key"] = ("Ingen nyckel att kontrollera signaturen med.", "No key to check the signature with."),
        ["err.not-newer"] = ("Versionen är inte nyare än den du har.", "That version is not newer than yours."),
        ["err.no-release"] = ("Ingen utgåva finns för det här programmet.", "No release is available for this program."),
        ["err.addon-missing"] = ("Addonens filer saknas.", "The add-on's files are missing."),
        ["err.addon-too-large"] = ("Addonpaketet är för stort.", "The add-on package is too large."),
        ["err.addon-invalid"] = ("Addonpaketet är trasigt.", "The add-on package is damaged."),
        ["err.addon-blocked"] = ("Den här addonversionen är stoppad av guiden.", "This add-on version is stopped by the guide."),
        ["err.lua-parse"] = ("Addonens fil gick inte att läsa – skriver spelet fortfarande?", "The add-on's file could not be read – is the game still writing it?"),
        ["err.file-too-large"] = ("Filen är för stor.", "The file is too large."),
        ["err.io"] = ("Kunde inte läsa eller skriva en fil eller inställning.", "Could not read or write a file or setting."),
        ["err.exe-path"] = ("Hittade inte programmets egen fil.", "Could not find the program's own file."),
        ["err.access-denied"] = ("Åtkomst nekad.", "Access denied."),
        ["err.not-our-file"] = ("Filen är inte Forever Scouts.", "The file is not Forever Scout's."),
        ["err.update-failed"] = ("Uppdateringen misslyckades.", "The update failed."),
        ["err.redirect"] = ("Servern försökte skicka vidare anropet; det stoppades.", "The server tried to redirect the request; it was stopped."),
        ["err.release-stale"] = ("Utgåvan är äldre än en som redan setts.", "The release is older than one already seen."),
        ["err.app-translocated"] = ("macOS kör appen från en tillfällig plats. Flytta den till Program först.", "macOS runs the app from a temporary place. Move it to Applications first."),
        ["err.codesign-invalid"] = ("Programmets kodsignatur är inte giltig.", "The program's code signature is not valid."),
        ["err.no-bundle"] = ("Hittade inte appens paket.", "Could not find the app bundle."),
        ["err.origin"] = ("Servern godtog inte anropets ursprung.", "The server did not accept the request's origin."),
        ["err.rate-limited"] = ("För många anrop – vänta en stund och försök igen.", "Too many requests – wait a while and try again."),
        ["err.too-large"] = ("Servern säger att det skickade är för stort.", "The server says what was sent is too large."),
        ["err.invalid"] = ("Servern godtog inte uppgifterna.", "The server did not accept the data."),
        ["err.name-length"] = ("Namnet är för kort eller för långt.", "The name is too short or too long."),
        ["err.name-chars"] = ("Namnet har tecken som inte är tillåtna.", "The name has characters that are not allowed."),
        ["err.name-reserved"] = ("Namnet är reserverat.", "That name is reserved."),
        ["err.name-taken"] = ("Namnet är redan upptaget.", "That name is already taken."),
        ["err.unauthorized"] = ("Nyckeln godtogs inte. Koppla datorn till kontot igen.", "The key was not accepted. Link this computer to the account again."),
        ["err.bad-code"] = ("Koden är fel eller har gått ut.", "The code is wrong or has expired."),
        ["err.bad-file"] = ("Servern godtog inte filen.", "The server did not accept the file."),
        ["err.not-dbcache"] = ("Servern säger att filen inte är en hotfix-cache.", "The server says the file is not a hotfix cache."),
        ["err.unavailable"] = ("Guiden är tillfälligt otillgänglig.", "The guide is unavailable for the moment."),
        ["err.server"] = ("Servern fick ett fel.", "The server had a problem."),
        ["err.client-too-old"] = ("Den här versionen av Forever Scout är för gammal. Uppdatera den.", "This version of Forever Scout is too old. Please update it."),
    };
}
