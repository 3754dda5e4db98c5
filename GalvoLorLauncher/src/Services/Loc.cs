/*
 * Looks up UI text in German or English. A static table maps each key to a German/English pair,
 * and one shared instance holds the current language. Its indexer returns the matching text, or
 * the key itself when the key is unknown. Calling Set changes the language and raises
 * PropertyChanged with the indexer name "Item[]", so every XAML binding that indexes into Loc.I
 * reads its text again. The static helpers S and F route through that same instance; F also fills
 * numbered placeholders such as {0} with string.Format. Before any call to Set, all lookups return
 * German.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace GalvoLor.Launcher.Services;

/// <summary>Deutsch/Englisch.</summary>
public sealed class Loc : INotifyPropertyChanged
{
    /// <summary>
    /// Each tuple holds German first and English second. The indexer reads the parts by name (De,
    /// En), so swapping the two strings in an entry swaps what each language shows. Keys use the
    /// dictionary's default string comparer, which is ordinal and case-sensitive: "lib.phase.Done"
    /// and "lib.phase.done" are different keys. Keys whose suffix looks like a state or role name,
    /// such as "lobby.state.InGame" or "role.Referee", match only that exact spelling. Because the
    /// initializer assigns through the indexer, a repeated key silently replaces the earlier entry
    /// instead of throwing. Entries with {0} or {1} are meant for F; read through the plain
    /// indexer, their braces appear literally.
    /// </summary>
    private static readonly Dictionary<string, (string De, string En)> T = new()
    {
        ["consent.title"] = ("Bevor du loslegst", "Before you start"),
        ["consent.info"] = ("Bitte lies die aktualisierten Hinweise für Konto, Profile, Gruppenchats und Community. Deine Bestätigung wird mit Fassung und Zeitpunkt im Konto gespeichert. Optionale Einwilligungen sind damit nicht verbunden.", "Please read the updated account, profile, group chat and community notices. Your confirmation is saved with its version and date. This does not include optional consents."),
        ["consent.privacy"] = ("Ich habe die Datenschutzhinweise gelesen und zur Kenntnis genommen.", "I have read and acknowledged the privacy notice."),
        ["consent.terms"] = ("Ich stimme den Nutzungsbedingungen für den Hub zu.", "I agree to the Hub terms of use."),
        ["consent.required"] = ("Bitte bestätige die Datenschutzhinweise und stimme den Nutzungsbedingungen zu.", "Please acknowledge the privacy notice and agree to the terms."),
        ["consent.continue"] = ("Bestätigen und weiter", "Confirm and continue"),
        ["computer.tip"] = ("Gesamte CPU-Last · belegter / gesamter Arbeitsspeicher · RAM des Hubs. Alle Werte bleiben auf diesem Rechner. Aktualisierung alle 3 Sekunden.", "Total CPU load · used / total physical RAM · Hub RAM. All readings stay on this computer. Refreshed every 3 seconds."),
        ["legal.retry"] = ("Neu laden", "Reload"),
        ["legal.browser"] = ("Im Browser öffnen ↗", "Open in browser ↗"),
        ["legal.close"] = ("Schließen", "Close"),
        ["legal.snapshot"] = ("Mitgelieferte Fassung vom 23.10.2026 · aktuelle Website wird geprüft …", "Included copy dated 23 Oct 2026 · checking current website …"),
        ["legal.live"] = ("Aktuelle Fassung von erfostudios.example · Text auswählbar und kopierbar", "Current version from erfostudios.example · text can be selected and copied"),
        ["legal.offline"] = ("Website nicht erreichbar. Angezeigte Fassung bleibt lesbar; mitgelieferter Stand: 23.10.2026. Du kannst erneut laden oder die Website öffnen.", "Website unavailable. Displayed copy remains readable; included copy dated 23 Oct 2026. Retry or open the website."),
        ["art.l1"] = ("DEINE SPIELE.", "YOUR GAMES."),
        ["art.l2"] = ("DEIN ZUGANG.", "YOUR ACCESS."),
        ["art.l3"] = ("ANPFIFF.", "KICK-OFF."),
        ["app.tagline"] = ("Deine Spiele. Ein Launcher.", "Your games. One launcher."),
        ["auth.login"] = ("Anmelden", "Sign in"),
        ["auth.register"] = ("Registrieren", "Create account"),
        ["auth.email"] = ("E-Mail", "Email"),
        ["auth.password"] = ("Passwort", "Password"),
        ["auth.password2"] = ("Passwort wiederholen", "Repeat password"),
        ["auth.name"] = ("Anzeigename (3–24 Zeichen)", "Display name (3–24 characters)"),
        ["auth.totp"] = ("Zwei-Faktor-Code", "Two-factor code"),
        ["auth.remember"] = ("Angemeldet bleiben", "Stay signed in"),
        ["auth.forgot"] = ("Passwort vergessen?", "Forgot password?"),
        ["auth.noAccount"] = ("Noch kein Konto? Registrieren", "No account yet? Create one"),
        ["auth.haveAccount"] = ("Schon registriert? Anmelden", "Already registered? Sign in"),
        ["auth.code"] = ("Code aus der Mail", "Code from the email"),
        ["auth.verifyTitle"] = ("E-Mail bestätigen", "Confirm your email"),
        ["auth.verifyText"] = ("Wir haben dir eine Mail mit einem Bestätigungscode geschickt. Gib ihn hier ein oder klicke auf den Link in der Mail.",
                               "We sent you an email with a confirmation code. Enter it here or click the link in the email."),
        ["auth.verify"] = ("Bestätigen", "Confirm"),
        ["auth.resend"] = ("Mail erneut senden", "Resend email"),
        ["auth.resetTitle"] = ("Passwort zurücksetzen", "Reset password"),
        ["auth.resetText"] = ("Gib deine E-Mail ein. Du bekommst einen Code, mit dem du ein neues Passwort setzen kannst.",
                              "Enter your email. You will receive a code to set a new password."),
        ["auth.sendCode"] = ("Code senden", "Send code"),
        ["auth.newPassword"] = ("Neues Passwort", "New password"),
        ["auth.savePassword"] = ("Passwort speichern", "Save password"),
        ["auth.back"] = ("Zurück zur Anmeldung", "Back to sign in"),
        ["auth.pwMismatch"] = ("Die Passwörter stimmen nicht überein.", "Passwords do not match."),
        ["auth.verified"] = ("E-Mail bestätigt – du kannst dich jetzt anmelden.", "Email confirmed – you can sign in now."),
        ["auth.codeSent"] = ("Falls das Konto existiert, ist ein Code unterwegs.", "If the account exists, a code is on its way."),
        ["auth.pwChanged"] = ("Passwort geändert – bitte anmelden.", "Password changed – please sign in."),
        ["auth.terms"] = ("Informationen zur Nutzung und zum Datenschutz findest du über die Links unten im Hub.", "Use the links at the bottom of the Hub for terms of use and privacy information."),
        ["legal.imprint"] = ("Impressum", "Legal notice"),
        ["legal.privacy"] = ("Datenschutz", "Privacy"),
        ["legal.terms"] = ("AGB / Nutzung", "Terms (German)"),
        ["legal.contact"] = ("Kontakt", "Contact"),
        ["legal.openError"] = ("Die Seite konnte nicht geöffnet werden. Adresse:", "Could not open the page. Address:"),
        ["server.offline"] = ("Server nicht erreichbar", "Server not reachable"),
        ["nav.library"] = ("Bibliothek", "Library"),
        ["nav.news"] = ("Neuigkeiten", "News"),
        ["nav.settings"] = ("Einstellungen", "Settings"),
        ["nav.account"] = ("Konto", "Account"),
        ["nav.logout"] = ("Abmelden", "Sign out"),
        ["lib.title"] = ("Bibliothek", "Library"),
        ["lib.redeem"] = ("Schlüssel einlösen", "Redeem key"),
        ["lib.redeemHint"] = ("XXXX-XXXX-XXXX-XXXX", "XXXX-XXXX-XXXX-XXXX"),
        ["lib.redeemed"] = ("Freigeschaltet: {0}", "Unlocked: {0}"),
        ["lib.empty"] = ("Noch keine Spiele. Löse einen Beta-Schlüssel ein, um loszulegen.", "No games yet. Redeem a beta key to get started."),
        ["lib.install"] = ("INSTALLIEREN", "INSTALL"),
        ["lib.update"] = ("AKTUALISIEREN", "UPDATE"),
        ["lib.play"] = ("SPIELEN", "PLAY"),
        ["lib.running"] = ("LÄUFT …", "RUNNING …"),
        ["lib.starting"] = ("STARTET …", "STARTING …"),
        ["lib.locked"] = ("GESPERRT", "LOCKED"),
        ["lib.noBuild"] = ("NOCH KEIN BUILD", "NO BUILD YET"),
        ["lib.cancel"] = ("Abbrechen", "Cancel"),
        ["lib.repair"] = ("Reparieren", "Repair"),
        ["lib.uninstall"] = ("Deinstallieren", "Uninstall"),
        ["lib.openFolder"] = ("Ordner öffnen", "Open folder"),
        ["lib.report"] = ("Problem melden", "Report a problem"),
        ["lib.installed"] = ("Installiert: {0}", "Installed: {0}"),
        ["lib.available"] = ("Verfügbar: {0}", "Available: {0}"),
        ["lib.size"] = ("Größe {0} · Download {1}", "Size {0} · download {1}"),
        ["lib.channel"] = ("Kanal", "Channel"),
        ["lib.notes"] = ("Patchnotes", "Patch notes"),
        ["lib.newsFor"] = ("Neuigkeiten", "News"),
        ["lib.betaLeft"] = ("Beta: noch {0}", "Beta: {0} left"),
        ["lib.betaNotStarted"] = ("Beta: {0} Tage ab erstem Start", "Beta: {0} days from first start"),
        ["lib.betaUntil"] = ("Zugang bis {0}", "Access until {0}"),
        ["lib.unlimited"] = ("Zugang unbegrenzt", "Unlimited access"),
        ["lib.updateRequired"] = ("Update erforderlich", "Update required"),
        ["lib.updateAvailable"] = ("Update verfügbar", "Update available"),
        ["lib.uninstallConfirm"] = ("{0} deinstallieren? Spielstände bleiben erhalten.", "Uninstall {0}? Save games are kept."),
        ["lib.repairDone"] = ("Prüfung abgeschlossen: {0} Datei(en) ersetzt.", "Check finished: {0} file(s) replaced."),
        ["lib.installDone"] = ("{0} ist bereit.", "{0} is ready."),
        ["lib.phase.Checking"] = ("Prüfe Dateien …", "Checking files …"),
        ["lib.phase.Downloading"] = ("Lade herunter …", "Downloading …"),
        ["lib.phase.Applying"] = ("Übernehme Dateien …", "Applying files …"),
        ["lib.phase.Verifying"] = ("Prüfe …", "Verifying …"),
        ["lib.phase.Cleaning"] = ("Räume auf …", "Cleaning up …"),
        ["lib.phase.Done"] = ("Fertig", "Done"),
        ["lib.diskSpace"] = ("Nicht genug Speicherplatz auf {0}: benötigt {1}, frei {2}.", "Not enough disk space on {0}: need {1}, free {2}."),
        ["lib.crashTitle"] = ("Das Spiel wurde unerwartet beendet", "The game closed unexpectedly"),
        ["lib.crashText"] = ("Möchtest du einen Absturzbericht senden? Er enthält Log-Dateien und technische Daten, keine persönlichen Dateien.", "Send a crash report? It contains log files and technical data, no personal files."),
        ["lib.crashComment"] = ("Was hast du gerade gemacht? (optional)", "What were you doing? (optional)"),
        ["lib.crashSent"] = ("Danke! Bericht gesendet.", "Thanks! Report sent."),
        ["lib.send"] = ("Senden", "Send"),
        ["lib.dontSend"] = ("Nicht senden", "Don't send"),
        ["lib.accessEnded"] = ("Zugang beendet", "Access ended"),
        ["nav.lobbies"] = ("Lobbys", "Lobbies"),
        ["nav.challenges"] = ("Challenges", "Challenges"),
        ["lobby.title"] = ("Lobbys", "Lobbies"),
        ["lobby.create"] = ("Lobby erstellen", "Create lobby"),
        ["lobby.joinCode"] = ("Mit Code beitreten", "Join with code"),
        ["lobby.code"] = ("Lobby-Code", "Lobby code"),
        ["lobby.name"] = ("Name der Lobby", "Lobby name"),
        ["lobby.public"] = ("Öffentlich (in der Liste sichtbar)", "Public (listed)"),
        ["lobby.maxPlayers"] = ("Max. Spieler", "Max. players"),
        ["lobby.none"] = ("Keine offenen Lobbys. Erstelle eine oder tritt mit Code bei.", "No open lobbies. Create one or join with a code."),
        ["lobby.join"] = ("Beitreten", "Join"),
        ["lobby.leave"] = ("Lobby verlassen", "Leave lobby"),
        ["lobby.ready"] = ("Bereit", "Ready"),
        ["lobby.notReady"] = ("Nicht bereit", "Not ready"),
        ["lobby.start"] = ("SPIEL STARTEN", "START MATCH"),
        ["lobby.role"] = ("Deine Rolle", "Your role"),
        ["lobby.members"] = ("Teilnehmer", "Players"),
        ["lobby.chat"] = ("Chat", "Chat"),
        ["lobby.send"] = ("Senden", "Send"),
        ["lobby.options"] = ("Optionen", "Options"),
        ["lobby.kick"] = ("Entfernen", "Kick"),
        ["lobby.host"] = ("Host", "Host"),
        ["lobby.state.Open"] = ("Offen", "Open"),
        ["lobby.state.Starting"] = ("Startet …", "Starting …"),
        ["lobby.state.InGame"] = ("Im Spiel", "In match"),
        ["lobby.state.Closed"] = ("Geschlossen", "Closed"),
        ["lobby.copy"] = ("Code kopiert", "Code copied"),
        ["lobby.notInstalled"] = ("Bitte installiere das Spiel zuerst in der Bibliothek.", "Please install the game in the library first."),
        ["lobby.updateFirst"] = ("Bitte zuerst das Spiel in der Bibliothek aktualisieren.", "Please update the game in the library first."),
        ["lobby.status.wait-host"] = ("Warte, bis der Host bereit ist …", "Waiting for the host …"),
        ["lobby.status.relay"] = ("Verbinde mit dem Relay …", "Connecting to the relay …"),
        ["lobby.status.launch"] = ("Spiel wird gestartet …", "Starting the game …"),
        ["lobby.status.running"] = ("Spiel läuft – Verbindung über CYDANIX Studios", "Match running – connected via CYDANIX Studios"),
        ["lobby.status.done"] = ("", ""),
        ["lobby.noGame"] = ("Kein Spiel mit Online-Zugang.", "No game with online access."),
        ["lobby.players"] = ("{0}/{1} Spieler", "{0}/{1} players"),
        ["role.Referee"] = ("Schiedsrichter", "Referee"),
        ["role.Home"] = ("Heimteam", "Home team"),
        ["role.Away"] = ("Gastteam", "Away team"),
        ["role.VideoAssistant"] = ("Video-Assistent", "Video assistant"),
        ["role.AssistantOne"] = ("Assistent 1", "Assistant 1"),
        ["role.AssistantTwo"] = ("Assistent 2", "Assistant 2"),
        ["role.Spectator"] = ("Zuschauer", "Spectator"),
        ["ch.title"] = ("Challenges", "Challenges"),
        ["ch.none"] = ("Gerade keine Challenges.", "No challenges right now."),
        ["ch.play"] = ("TEILNEHMEN", "PLAY"),
        ["ch.board"] = ("Rangliste", "Leaderboard"),
        ["ch.left"] = ("noch {0}", "{0} left"),
        ["ch.startsIn"] = ("beginnt am {0}", "starts {0}"),
        ["ch.ended"] = ("beendet", "ended"),
        ["ch.attempts"] = ("Versuche übrig: {0}", "Attempts left: {0}"),
        ["ch.unlimited"] = ("unbegrenzt", "unlimited"),
        ["ch.best"] = ("Dein Bestwert: {0}", "Your best: {0}"),
        ["ch.rank"] = ("Rang {0} von {1}", "Rank {0} of {1}"),
        ["ch.grade"] = ("Note {0}", "Grade {0}"),
        ["ch.points"] = ("{0} Punkte", "{0} points"),
        ["ch.metric.grade"] = ("Wertung: beste Schiri-Note", "Scoring: best referee grade"),
        ["ch.metric.score"] = ("Wertung: meiste Punkte", "Scoring: most points"),
        ["ch.noResult"] = ("Noch kein Ergebnis", "No result yet"),
        ["fr.title"] = ("Freunde", "Friends"),
        ["fr.add"] = ("Freund hinzufügen", "Add friend"),
        ["fr.addText"] = ("Suche nach Anzeigename (ab 3 Zeichen) oder Freundescode (#ABC123).", "Search by display name (3+ characters) or friend code (#ABC123)."),
        ["fr.search"] = ("Suchen", "Search"),
        ["fr.send"] = ("Anfrage senden", "Send request"),
        ["fr.sent"] = ("Gesendet", "Sent"),
        ["fr.isFriend"] = ("Befreundet", "Friends"),
        ["fr.noResults"] = ("Niemand gefunden.", "Nobody found."),
        ["fr.notifications"] = ("Benachrichtigungen", "Notifications"),
        ["fr.noNotifications"] = ("Keine Benachrichtigungen.", "No notifications."),
        ["fr.myCode"] = ("Dein Freundescode", "Your friend code"),
        ["fr.copyCode"] = ("Klicken zum Kopieren", "Click to copy"),
        ["fr.codeCopied"] = ("Freundescode kopiert", "Friend code copied"),
        ["fr.requests"] = ("Anfragen", "Requests"),
        ["fr.wantsToBeFriend"] = ("möchte befreundet sein", "wants to be friends"),
        ["fr.accept"] = ("Annehmen", "Accept"),
        ["fr.decline"] = ("Ablehnen", "Decline"),
        ["fr.online"] = ("Online ({0})", "Online ({0})"),
        ["fr.offline"] = ("Offline ({0})", "Offline ({0})"),
        ["fr.none"] = ("Noch keine Freunde. Teile deinen Freundescode oder suche nach Mitspielern.", "No friends yet. Share your friend code or search for players."),
        ["fr.pending"] = ("Gesendete Anfragen", "Sent requests"),
        ["fr.waiting"] = ("wartet auf Antwort", "waiting for reply"),
        ["fr.cancelRequest"] = ("Anfrage zurückziehen", "Withdraw request"),
        ["fr.joinLobby"] = ("Beitreten: {0}", "Join: {0}"),
        ["fr.message"] = ("Nachricht", "Message"),
        ["fr.invite"] = ("In Lobby einladen", "Invite to lobby"),
        ["fr.invited"] = ("{0} eingeladen", "{0} invited"),
        ["fr.remove"] = ("Freund entfernen", "Remove friend"),
        ["fr.block"] = ("Blockieren", "Block"),
        ["fr.blockText"] = ("{0} kann dir dann nicht mehr schreiben oder Anfragen schicken.", "{0} can no longer message you or send requests."),
        ["fr.report"] = ("Melden", "Report"),
        ["fr.reportTitle"] = ("{0} melden", "Report {0}"),
        ["fr.reportText"] = ("Die letzten Nachrichten werden zur Prüfung an die Moderation übermittelt.", "The last messages are sent to moderation for review."),
        ["fr.reported"] = ("Danke – die Moderation prüft das.", "Thanks – moderation will review it."),
        ["fr.muted"] = ("Du bist zurzeit stummgeschaltet.", "You are currently muted."),
        ["pres.online"] = ("Online", "Online"),
        ["pres.away"] = ("Abwesend", "Away"),
        ["pres.busy"] = ("Beschäftigt", "Busy"),
        ["pres.invisible"] = ("Unsichtbar", "Invisible"),
        ["pres.offline"] = ("Offline", "Offline"),
        ["pres.ingame"] = ("Im Spiel", "In game"),
        ["pres.playing"] = ("Spielt {0}", "Playing {0}"),
        ["rep.chat"] = ("Beleidigung / Chat", "Abuse / chat"),
        ["rep.name"] = ("Unangemessener Name", "Inappropriate name"),
        ["rep.cheating"] = ("Schummeln", "Cheating"),
        ["rep.other"] = ("Sonstiges", "Other"),
        ["lobby.invite"] = ("Freunde einladen", "Invite friends"),
        ["lobby.noFriendsOnline"] = ("Keine Freunde online.", "No friends online."),
        ["news.title"] = ("Neuigkeiten", "News"),
        ["news.empty"] = ("Keine Neuigkeiten.", "No news."),
        ["news.patch"] = ("PATCH", "PATCH"),
        ["set.title"] = ("Einstellungen", "Settings"),
        ["set.library"] = ("Spiele-Ordner", "Games folder"),
        ["set.libraryHint"] = ("Neue Installationen landen hier (je Spiel ein Unterordner).", "New installs go here (one subfolder per game)."),
        ["set.browse"] = ("Ändern …", "Change …"),
        ["set.language"] = ("Sprache", "Language"),
        ["set.server"] = ("Server", "Server"),
        ["set.downloads"] = ("Parallele Downloads", "Parallel downloads"),
        ["set.save"] = ("Speichern", "Save"),
        ["set.saved"] = ("Gespeichert", "Saved"),
        ["set.version"] = ("Launcher-Version {0}", "Launcher version {0}"),
        ["set.serverHint"] = ("Nur ändern, wenn du dazu aufgefordert wirst.", "Only change when asked to."),
        ["acc.title"] = ("Konto", "Account"),
        ["acc.profile"] = ("Profil", "Profile"),
        ["acc.changePw"] = ("Passwort ändern", "Change password"),
        ["acc.current"] = ("Aktuelles Passwort", "Current password"),
        ["acc.privacy"] = ("Datenschutz", "Privacy"),
        ["acc.export"] = ("Meine Daten exportieren", "Export my data"),
        ["acc.delete"] = ("Konto löschen", "Delete account"),
        ["acc.deleteConfirm"] = ("Konto endgültig löschen? Alle Zugänge gehen verloren. Bitte Passwort eingeben.", "Delete account permanently? All access will be lost. Please enter your password."),
        ["acc.exported"] = ("Daten gespeichert: {0}", "Data saved: {0}"),
        ["acc.twofa"] = ("Zwei-Faktor-Anmeldung", "Two-factor sign-in"),
        ["acc.twofaOn"] = ("Aktiv", "Enabled"),
        ["acc.twofaOff"] = ("Aus – im Admin-Portal oder hier einrichtbar (Authenticator-App).", "Off – can be set up here (authenticator app)."),
        ["acc.twofaSetup"] = ("Einrichten", "Set up"),
        ["acc.twofaKey"] = ("Diesen Schlüssel in der Authenticator-App eintragen (zeitbasiert), dann den Code eingeben:", "Enter this key in your authenticator app (time-based), then the code:"),
        ["dlg.ok"] = ("OK", "OK"),
        ["dlg.cancel"] = ("Abbrechen", "Cancel"),
        ["dlg.confirm"] = ("Bestätigen", "Confirm"),
        ["dlg.error"] = ("Fehler", "Error"),
        ["launcher.outdated"] = ("Eine neuere Launcher-Version ist verfügbar ({0}). Bitte aktualisieren.",
                                  "A newer launcher version is available ({0}). Please update."),
    };

    /// <summary>
    /// The shared instance that XAML binds to and that S and F read. It is created once, when the
    /// type's static state is initialised. The class still has a public parameterless constructor,
    /// so other instances can be created. Such an instance keeps its own Lang and raises its own
    /// events, and calling Set on it changes nothing for I, S, F or the bindings on I. Language
    /// switches must therefore go through Loc.I.Set for the whole UI to follow.
    /// </summary>
    public static Loc I { get; } = new();
    /// <summary>
    /// Holds either "de" or "en", because Set maps every other input to "de". The default is
    /// German, so code that reads text before any language is chosen gets the first string of each
    /// pair. Changing this property raises no notification under its own name; only the indexer
    /// change "Item[]" is announced. A binding on Lang itself is not told about a switch.
    /// </summary>
    public string Lang { get; private set; } = "de";
    /// <summary>
    /// Raised only by Set, and always with the property name "Item[]". Subscribers are called on
    /// the thread that calls Set, and they run before Set returns.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>
    /// Switches the language for every later lookup and tells bindings to refresh. The match is an
    /// exact, case-sensitive comparison with "en". For example, "en" gives English, while "EN",
    /// "en-US", "de", "fr", an empty string and null all give German. Null does not throw here,
    /// because == on strings handles it. The event is raised even when the language does not
    /// change, so calling Set("de") twice makes bindings re-read their text twice.
    /// </summary>
    public void Set(string lang)
    {
        // Clamps the input to the two supported codes. Without this, any other value would reach
        // the indexer's check, and since that check only tests for "en", such a value would show
        // German anyway while Lang held an unexpected string.
        Lang = lang == "en" ? "en" : "de";
        // "Item[]" is the property name that XAML data binding treats as "the indexer's values
        // changed". Raising it makes every binding with a path like [app.tagline] fetch its text
        // again from the indexer, without naming each key. The null-conditional call skips raising
        // when there are no subscribers, so Set also works before any binding has attached.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs("Item[]"));
    }

    /// <summary>
    /// Resolves one key against the current language on every call; nothing is cached, so the
    /// result always reflects the latest Set. Examples: with Lang "en", "lib.play" gives "PLAY",
    /// and with "de" it gives "SPIELEN". An unknown key such as "lib.foo" comes back unchanged as
    /// "lib.foo", so a missing entry shows up on screen as its key instead of throwing. A null key
    /// is different: Dictionary.TryGetValue throws ArgumentNullException for null. S(key) is the
    /// same lookup done through I, for code that has no instance at hand.
    /// </summary>
    public string this[string key] => T.TryGetValue(key, out var v) ? (Lang == "en" ? v.En : v.De) : key;

    /// <summary>XAML: &lt;TextBlock Text="{Binding Source={x:Static loc:Loc.I}, Path=[app.tagline]}"/></summary>
    public static string S(string key) => I[key];

    /// <summary>
    /// Looks up the text for the current language and then passes it to string.Format with the
    /// given arguments. Example: with Lang "en", F("lobby.players", 3, 8) reads "{0}/{1} players"
    /// and returns "3/8 players"; with "de" it returns "3/8 Spieler". If the text uses a
    /// placeholder index that has no argument, such as "{1}" with only one argument passed,
    /// string.Format throws FormatException. Extra arguments are ignored. For an unknown key the
    /// format string is the key itself, which has no braces, so F returns the key and ignores the
    /// arguments.
    /// </summary>
    public static string F(string key, params object[] a) => string.Format(I[key], a);
}
