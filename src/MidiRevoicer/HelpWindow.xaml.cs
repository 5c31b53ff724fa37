/*
 * Builds the help window's text and shows it. HelpContent holds two parallel static arrays of
 * titled bullet sections, one Czech and one English, and Get returns one of them for an
 * AppLanguage. HelpWindow asks for the list that matches Loc.Instance.Language when it is created,
 * and again on every PropertyChanged raised by Loc.Instance. It assigns that list to the Sections
 * element and sets a localized author line at the same time. The window subscribes to the shared
 * Loc instance in its constructor and unsubscribes when it closes. Hyperlinks are opened through
 * the operating system shell instead of being left to WPF navigation.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Navigation;

namespace MidiRevoicer;

/// <summary>
/// Positional record, so Title and Bullets become init-only properties with a generated
/// constructor, matching the two-argument new(...) calls in the arrays below. Record equality
/// compares Bullets by array reference. Two sections with the same bullet text but separate arrays
/// are therefore not equal.
/// </summary>
public sealed record HelpSection(string Title, string[] Bullets);

// One place for all user-facing help text; both languages keep the same sections and bullets.
public static class HelpContent
{
    /// <summary>
    /// Only AppLanguage.English selects the English array. Every other value of the enum falls
    /// through to Czech, so Czech acts as the default. The stored array itself is returned, not a
    /// copy, so each call for the same language hands out the same instance.
    /// </summary>
    public static IReadOnlyList<HelpSection> Get(AppLanguage lang) =>
        lang == AppLanguage.English ? English : Czech;

    /// <summary>
    /// Has thirteen sections, in the same order as the English array, and each section has the same
    /// number of bullets as its English counterpart. The positions correspond one to one, so an
    /// edit to a section or bullet needs a matching edit at the same place in the other array.
    /// Collection expressions build both levels: the outer HelpSection array and each inner string
    /// array. The field is static readonly, so it is built once, when HelpContent is first used.
    /// </summary>
    private static readonly HelpSection[] Czech =
    [
        new("Otevírání souborů",
        [
            "Otevřít MIDI – načte .mid, .midi nebo .kar soubor.",
            "Historie souborů (ikona hodin vedle Otevřít) – posledních 12 otevřených souborů, uloženo trvale na disku, funguje i po restartu programu.",
            "Soubor jde přetáhnout myší přímo do okna aplikace (drag & drop).",
        ]),
        new("Přehrávání",
        [
            "Play/Pause – tlačítko nebo mezerník (nefunguje, pokud zrovna píšeš do textového pole).",
            "Stop vrátí přehrávání na začátek; totéž udělá i doehrání skladby do konce.",
            "Posuvník pozice ukazuje čas (mm:ss) i takt:dobu podle tempa a taktového předznamenání skladby.",
            "Tempo 50–125 % mění rychlost beze změny výšky tónu.",
            "Smyčka A–B (tlačítko vedle taktu:doby): 1. klik nastaví bod A na aktuální pozici, 2. klik nastaví bod B a smyčka se spustí, 3. klik ji zruší.",
            "Přehrát po otevření (zaškrtávátko) rovnou spustí přehrávání každého nově otevřeného souboru.",
            "Vedle taktu:doby se zobrazuje i taktové označení skladby (4/4, 3/4, 6/8...), čtené přímo z MIDI souboru.",
            "Ctrl+šipka doleva/doprava přeskočí na sousední soubor v historii – rychlé procházení bez otevírání dialogu.",
            "Ctrl+Z vrátí poslední změnu mapování zvuku (auto revoice, ruční výběr, cyklování návrhů i Zrušit mapování), až 20 kroků zpět.",
        ]),
        new("Výstupní MIDI port",
        [
            "Program si pamatuje naposledy použitý port mezi spuštěními.",
            "Pokud uložený port při startu není k dispozici (odpojená klávesa), použije se automaticky Microsoft GS Wavetable Synth.",
            "Tlačítko Obnovit porty (ikona kolující šipky) znovu načte seznam – použij po zapojení nástroje za chodu programu.",
            "Ztráta portu za běhu (vytažení kabelu) se zachytí a nezpůsobí pád aplikace – zobrazí se hláška a seznam portů se obnoví sám.",
        ]),
        new("Kanály – co která ikona znamená",
        [
            "Kolečko vlevo: zelené = kanál právě hraje, prázdné = kanál bez dat.",
            "Barevný proužek úplně vlevo označuje rodinu nástroje (piana modře, kytary jantarově, dechy oranžově, smyčce zeleně, bicí červeně, synth fialově...) – stejné barvy uvidíš i jako tečky v dialogu výběru zvuku.",
            "Kliknutí na název nástroje otevře ruční výběr zvuku (viz níže). Malá tužka za názvem to naznačuje.",
            "Značka ⚙ vedle názvu = zvuk pochází z auto revoice, ✎ = byl vybrán ručně.",
            "Počet not (♪12) rychle ukáže, jestli stopa obsahuje jen pár tónů (typicky přechody, efekty) nebo je to plnohodnotný nástroj.",
            "Šipky ◀ ▶ vedle názvu skočí na nejbližší předchozí/následující místo, kde stopa opravdu hraje – užitečné u stop s řídkými daty.",
            "VU metr (barevný proužek) reaguje na velocity not násobenou hlasitostí kanálu; klik na něj přehraje 2 vteřiny sólo té stopy.",
            "Šipky ⟲ ⟳ cyklují návrhy mapování tam a zpět (fungují i bez předchozího Auto revoice – vygenerují návrhy na počkání).",
            "U Hlasitosti a Pan se zobrazuje i číselná hodnota; Pan navíc čitelně jako C/L64.../R63. Dvojklik na Hlasitost nastaví 100, dvojklik na Pan nastaví střed (C).",
            "M/S = Mute/Solo; lze zapnout víc sól najednou.",
            "Poslední sloupec je transpozice kanálu v půltónech (-12 až +12); bicí kanál se transponovat nedá (nedávalo by smysl).",
        ]),
        new("Auto revoice",
        [
            "Bezpečný (GM): pro každý nástroj najde přesný ekvivalent v GM/XG bance Pa5X – 100% jistá shoda, ale generičtější zvuk.",
            "Bohatý (Factory): hledá bohatší zvuk ve Factory bance pomocí fuzzy porovnání jmen, klíčových slov a kurátorovaných nápověd; když nic přesvědčivého nenajde, tiše spadne zpátky na bezpečnou GM variantu.",
            "Zvuky z Pa4X éry (kategorie Legacy) se použijí jen jako záchrana, když ve Factory bance daný nástroj chybí (typicky nylonové kytary).",
            "Program si pamatuje tvé ruční opravy: když u konkrétního GM nástroje vybereš zvuk ručně, příště ho pro stejný nástroj nabídne jako první i v Auto revoice.",
            "Zrušit mapování vrátí všechny kanály na původní zvuk ze souboru.",
            "Tlačítko A/B poslech (ikona prohozených šipek) přepíná mezi namapovaným zvukem a originálem ze souboru za běhu – funguje spolehlivě hlavně u běžných GM souborů s jedním Program Change na kanál blízko začátku.",
            "Při výběru portu Microsoft GS Wavetable Synth program jednou upozorní, že Bohatý (Factory) režim tam nedává smysl (GS syntezátor Pa5X banky nezná) – vhodnější je tam Bezpečný (GM).",
        ]),
        new("Ruční výběr zvuku",
        [
            "Dialog se otevře s předvolenou kategorií podle aktuálního (nebo GM) nástroje a rovnou označeným aktuálním zvukem.",
            "Nahoře jde vybrat konkrétní kategorii nebo Všechny kategorie, dole hledat podle názvu.",
            "Označení zvuku v seznamu rovnou zahraje testovací notu vybraným zvukem na daný kanál – uslyšíš ho dřív, než potvrdíš.",
        ]),
        new("Mapovací profily",
        [
            "Uložit profil uloží aktuální nastavení všech 16 kanálů (zvuk, hlasitost, pan, transpozice) do souboru .json.",
            "Načíst profil ho aplikuje na otevřenou skladbu – hodí se pro opakovaně stejný typ aranže.",
        ]),
        new("Texty a akordy",
        [
            "Otevře editor s tabulkou textových/akordových událostí, čas ve formátu takt:doba:tik.",
            "Vložit text (Ctrl+V) vezme text ze schránky a rozseká ho na slabiky vlastním algoritmem českého dělení (ma-min-ka), aby zvýrazňování na Pa5X běželo plynule jako u profesionálních karaoke souborů. Nový řádek ve vloženém textu = nový řádek v písni, prázdný řádek navíc = nová sloka.",
            "Přiřadit čas (F5) nastaví vybranému řádku aktuální pozici přehrávání a skočí na další – klasické karaoke časování za chodu skladby.",
            "Tlačítka posunu (−1/+1 doba) posunou čas označených řádků (nebo všech, není-li nic vybráno) – užitečné, když je časování jako celek jen mírně mimo.",
            "Akordy se píší jako běžný text (C, Ami, G7) na čas, kdy mají začít – Pa5X je zobrazí nad textem po zapnutí volby Chord na stránce Lyrics.",
            "Konvence: / = nový řádek, \\ = nová sloka.",
            "Export do Wordu (RTF) vytvoří dokument k vytištění pro muzikanty, co nehrají z displeje – akordy se automaticky rozpoznají a vysází tučně v hranaté závorce před slabiku, kde mají znít.",
        ]),
        new("Karaoke okno",
        [
            "Celoobrazovkové zobrazení textů s postupným zvýrazňováním po slabikách a náhledem několika řádků dopředu.",
            "Tažením myší jde okno přesunout na jiný monitor (u maximalizovaného okna se nejdřív automaticky zmenší pod kurzorem).",
            "Dvojklik přepíná maximalizaci, Esc okno zavře.",
            "Okno je nemodální – hlavní okno zůstává plně ovladatelné, hodí se pro druhý monitor/projektor.",
        ]),
        new("Export",
        [
            "Vytvoří nový .mid (nebo .kar, podle přípony) se zapracovaným mapováním zvuků, hlasitostí, panem a transpozicí – originál zůstává nedotčený.",
            "Přípona uloženého souboru odpovídá té otevřené (.kar zůstává .kar).",
        ]),
        new("Panic a čistota zvuku (zajímavosti pod kapotou)",
        [
            "Pa5X (i jiné nástroje) si drží nastavení reverbu a chorusu globálně po kanálech – když je skladba nastaví vysoko a skončí, zůstanou vysoko i pro další skladbu. Program proto při KAŽDÉM otevření souboru automaticky pošle měkký reset (vynuluje reverb, chorus a ostatní ovladače na všech 16 kanálech), takže se efekty jedné skladby nikdy nepřenášejí do další.",
            "Tlačítko Panic (červené, vedle Stop) okamžitě umlčí případné zaseklé noty, vyčistí efekty na všech kanálech a hned poté obnoví tvoje aktuální mapování/hlasitost/pan – takže skladba pak dál hraje správně.",
            "Přepínač „Bez reverbu/chorusu“ vedle Panic ignoruje nastavení reverbu a chorusu ze souboru po celou skladbu. Hodí se u skladeb, které nastaví reverb/chorus jednou na začátku a zní pak s přehnanou ozvěnou – místo ručního Panic stačí tenhle přepínač zapnout jednou a zůstane to tak po celou skladbu i v exportu.",
            "Mnoho MIDI souborů na začátku obsahuje reset zprávu (GM/GS/XG System On), která má vyčistit nástroj po předchozím použití. Program takovou zprávu nechá projít (aby fungovala, jak má), a jen krátce po ní znovu potichu pošle svoje mapování zvuků – jinak by reset smazal i to.",
            "Ztráta MIDI portu (vytažení kabelu) za běhu se nikde neprojeví pádem aplikace – všechny pokusy o odeslání dat jsou ošetřené, a k tomu běží ještě záložní obecná ochrana pro neočekávané chyby.",
        ]),
        new("Playlist a přehled skladby",
        [
            "Tlačítko Playlist (vedle historie souborů) otevře frontu skladeb: přidání víc souborů najednou, odebrání, vymazání, přehrání vybrané.",
            "Zaškrtávátko Automaticky pokračovat další skladbou spustí po doehrání jedné skladby rovnou tu následující ve frontě.",
            "Tlačítko ⋯ (More) obsahuje Info skladby (délka, počet taktů, tempo a jeho změny, takt a jeho změny, obsazené kanály, celkový počet not) a Zálohovat/Obnovit nastavení – sbalí všechna lokální data programu (historii, naučená pravidla, uložený port) do jednoho .zip souboru pro přenos na jiný počítač nebo jako záloha.",
        ]),
        new("Jazyk, vzhled a nastavení",
        [
            "Přepínač CZ/EN vpravo nahoře mění celé rozhraní okamžitě za běhu.",
            "Přepínač světlý/tmavý režim (ikona slunce/měsíce) mění vzhled celého okna.",
            "Jazyk, vzhled, zaškrtnutí Přehrát po otevření a pozice/velikost okna se ukládají a při dalším spuštění programu se obnoví.",
        ]),
    ];

    /// <summary>
    /// English counterpart of Czech, with matching section order and bullet counts. In the lyrics
    /// section, the convention bullet writes "\\", which is a C# escape that appears as a single
    /// backslash in the text; the Czech array uses the same escape. Typographic characters such as
    /// the en dash, curly quotes and symbol badges are plain string content, so the window's font
    /// must be able to render them.
    /// </summary>
    private static readonly HelpSection[] English =
    [
        new("Opening files",
        [
            "Open MIDI – loads a .mid, .midi or .kar file.",
            "Recent files (clock icon next to Open) – the last 12 opened files, saved persistently, survives a restart.",
            "Files can be dragged straight into the window (drag & drop).",
        ]),
        new("Playback",
        [
            "Play/Pause – button or spacebar (spacebar is inactive while typing in a text field).",
            "Stop rewinds to the start; the song finishing on its own does the same.",
            "The position slider shows time (mm:ss) as well as bar:beat, based on the song's tempo and time signature.",
            "Tempo 50–125% changes speed without changing pitch.",
            "A–B loop (button next to bar:beat): 1st click sets point A at the current position, 2nd click sets point B and starts looping, 3rd click clears it.",
            "Play on open immediately starts playback for every newly opened file.",
            "Next to bar:beat, the song's time signature (4/4, 3/4, 6/8...) is shown too, read directly from the MIDI file.",
            "Ctrl+Left/Right jumps to the neighboring file in the history – quick browsing without opening a dialog.",
            "Ctrl+Z undoes the last sound-mapping change (auto revoice, manual pick, cycling suggestions, and Reset mapping), up to 20 steps back.",
        ]),
        new("MIDI output port",
        [
            "The app remembers the last used port between runs.",
            "If the saved port isn't available at startup (keyboard unplugged), it automatically falls back to Microsoft GS Wavetable Synth.",
            "The Refresh ports button (circular arrow icon) reloads the list – use it after plugging in an instrument while the app is running.",
            "Losing the port while running (cable pulled) is caught safely and won't crash the app – you'll get a message and the port list refreshes itself.",
        ]),
        new("Channels – what the icons mean",
        [
            "Left dot: green = the channel is currently playing, empty = the channel has no data.",
            "The colored stripe on the far left marks the instrument family (pianos blue, guitars amber, winds orange, strings green, drums red, synths purple...) – the same colors appear as dots in the sound picker dialog.",
            "Clicking the instrument name opens manual sound selection (see below); the small pencil icon hints at this.",
            "A ⚙ badge next to the name means the sound came from auto revoice, ✎ means it was picked manually.",
            "The note count (♪12) quickly shows whether a track has just a handful of notes (typically a transition or effect) or is a proper instrument part.",
            "The ◀ ▶ arrows next to the name jump to the nearest previous/next place where the track actually plays – handy for sparse tracks.",
            "The VU meter (colored bar) reacts to note velocity scaled by channel volume; clicking it plays a 2-second solo preview of that track.",
            "The ⟲ ⟳ arrows cycle mapping suggestions back and forth (they work even without a prior Auto revoice – suggestions are generated on the spot).",
            "Volume and Pan show a numeric value too; Pan is shown readably as C/L64.../R63. Double-click Volume to reset to 100, double-click Pan to center it (C).",
            "M/S = Mute/Solo; multiple channels can be soloed at once.",
            "The last column is per-channel transpose in semitones (-12 to +12); the drum channel can't be transposed (wouldn't make sense).",
        ]),
        new("Auto revoice",
        [
            "Safe (GM): finds the exact equivalent for each instrument in the Pa5X's GM/XG bank – a guaranteed match, but a more generic sound.",
            "Rich (Factory): looks for a richer sound in the Factory bank using fuzzy name matching, keyword hints, and curated hints; if nothing convincing turns up, it quietly falls back to the safe GM match.",
            "Sounds from the Pa4X era (Legacy category) are only used as a rescue when the Factory bank lacks that instrument (typically nylon guitars).",
            "The app remembers your manual corrections: once you manually pick a sound for a given GM instrument, it's offered first next time too, including in Auto revoice.",
            "Reset mapping reverts every channel back to the song's original sound.",
            "The A/B listen button (swap-arrows icon) toggles between the mapped sound and the file's original while playing – works reliably mainly with plain GM files that have a single Program Change per channel near the start.",
            "When Microsoft GS Wavetable Synth is selected as the port, the app warns once that Rich (Factory) mode doesn't make sense there (the GS synth doesn't know Pa5X banks) – Safe (GM) is the better fit.",
        ]),
        new("Manual sound selection",
        [
            "The dialog opens with the category pre-selected based on the current (or GM) instrument, and the current sound already highlighted.",
            "Pick a specific category or All categories at the top, search by name below.",
            "Selecting a sound in the list immediately plays a test note with it on that channel – you hear it before confirming.",
        ]),
        new("Mapping profiles",
        [
            "Save profile stores the current settings for all 16 channels (sound, volume, pan, transpose) to a .json file.",
            "Load profile applies it to the open song – handy for repeatedly arranging the same type of ensemble.",
        ]),
        new("Lyrics & chords",
        [
            "Opens an editor with a table of lyric/chord events, time shown as bar:beat:tick.",
            "Paste lyrics (Ctrl+V) takes text from the clipboard and splits it into syllables using a built-in Czech hyphenation algorithm (ma-min-ka), so highlighting on the Pa5X runs smoothly like a proper karaoke file. A new line in the pasted text starts a new line in the song; an extra blank line starts a new verse.",
            "Assign time (F5) sets the selected row to the current playback position and jumps to the next row – classic on-the-fly karaoke timing.",
            "The shift buttons (−1/+1 beat) move the time of the selected rows (or all rows, if none selected) – handy when the whole timing is just slightly off.",
            "Chords are written as plain text (C, Am, G7) at the time they should start – the Pa5X shows them above the lyrics once Chord is enabled on the Lyrics page.",
            "Convention: / = new line, \\ = new verse.",
            "Export to Word (RTF) creates a printable document for musicians who don't play off the keyboard display – chords are auto-detected and typeset bold in brackets before the syllable they belong to.",
        ]),
        new("Karaoke window",
        [
            "Fullscreen lyrics display with syllable-by-syllable highlighting and a preview of the next few lines.",
            "The window can be dragged to another monitor (a maximized window shrinks under the cursor first).",
            "Double-click toggles maximize, Esc closes it.",
            "The window is non-modal – the main window stays fully usable, great for a second monitor or projector.",
        ]),
        new("Export",
        [
            "Creates a new .mid (or .kar, matching the extension) with the sound mapping, volume, pan and transpose baked in – the original file is left untouched.",
            "The saved file's extension matches the one that was opened (.kar stays .kar).",
        ]),
        new("Panic and sound hygiene (behind-the-scenes details)",
        [
            "The Pa5X (like many instruments) keeps reverb and chorus levels globally per channel – if a song sets them high and ends, they stay high for the next song too. The app therefore sends a soft reset automatically on EVERY file open (zeroing reverb, chorus and other controllers on all 16 channels), so one song's effects never bleed into the next.",
            "The Panic button (red, next to Stop) instantly silences any stuck notes, clears effects on all channels, and immediately restores your current mapping/volume/pan afterward – so the song keeps playing correctly.",
            "The “No reverb/chorus” toggle next to Panic ignores the file's reverb and chorus settings for the whole song. Useful for songs that set reverb/chorus once near the start and end up sounding like excessive echo – flip this toggle once instead of pressing Panic manually, and it stays off for the whole song and the export too.",
            "Many MIDI files start with a reset message (GM/GS/XG System On) meant to clean the instrument after previous use. The app lets that message through (so it does its job), and just quietly re-sends its own sound mapping shortly after – otherwise the reset would wipe that out too.",
            "Losing the MIDI port while running (cable pulled) never crashes the app – every attempt to send data is guarded, backed by a general safety net for unexpected errors.",
        ]),
        new("Playlist and song overview",
        [
            "The Playlist button (next to recent files) opens a song queue: add several files at once, remove, clear, or play the selected one.",
            "The Automatically continue to next song checkbox starts the next queued song right after the current one finishes.",
            "The ⋯ (More) button holds Song info (duration, bar count, tempo and its changes, time signature and its changes, occupied channels, total note count) and Back up/Restore settings – bundles all of the app's local data (history, learned rules, saved port) into one .zip for moving to another PC or as a backup.",
        ]),
        new("Language, appearance and settings",
        [
            "The CZ/EN switch (top right) changes the whole interface instantly, live.",
            "The light/dark switch (sun/moon icon) changes the whole window's appearance.",
            "Language, appearance, the Play on open checkbox, and the window's position/size are saved and restored the next time the app starts.",
        ]),
    ];
}

public partial class HelpWindow : Wpf.Ui.Controls.FluentWindow
{
    public HelpWindow()
    {
        // Must run first. It creates the named elements Sections and RunAuthor that RebuildContent
        // writes to, and calling RebuildContent before it would touch fields that are still null.
        InitializeComponent();
        // Fills the window once with the current language, so it is not empty while no
        // PropertyChanged has arrived yet.
        RebuildContent();
        // Loc.Instance is a single shared object that can outlive this window. While this handler
        // is attached, that object's event list holds a reference to the window and keeps it
        // reachable.
        Loc.Instance.PropertyChanged += Loc_PropertyChanged;
        // Detaches on close. The lambda builds a delegate from the same method on the same window,
        // and delegate equality matches it to the one added above, so removal works. A closed
        // window then stops rebuilding and is no longer held by Loc.Instance.
        Closed += (_, _) => Loc.Instance.PropertyChanged -= Loc_PropertyChanged;
    }

    /// <summary>
    /// Ignores e.PropertyName, so any property change on Loc.Instance triggers a full rebuild, not
    /// only a language switch. The rebuild is cheap because Get only selects one of two existing
    /// arrays and builds no text.
    /// </summary>
    private void Loc_PropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) => RebuildContent();

    /// <summary>
    /// Both writes depend only on Loc.Instance's current state. When the language is unchanged,
    /// calling this again assigns the same array and the same looked-up string again.
    /// </summary>
    private void RebuildContent()
    {
        // Sections is an items control that takes HelpSection records, each with a Title and a
        // Bullets array. Assigning a different array on a language switch replaces every displayed
        // section at once, so partly translated content is never shown.
        Sections.ItemsSource = HelpContent.Get(Loc.Instance.Language);
        // The text comes from Loc.Instance's string indexer under the key AuthorLine. It is read
        // in the same call that picks the sections, so one PropertyChanged refreshes both.
        RunAuthor.Text = Loc.Instance["AuthorLine"];
    }

    /// <summary>
    /// Close raises Closed, which runs the handler from the constructor and detaches this window
    /// from Loc.Instance. Closing from the title bar goes through the same event.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    /// <summary>
    /// Handles RequestNavigate from hyperlinks wired to this handler. The event's Uri holds the
    /// link target.
    /// </summary>
    private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // UseShellExecute = true lets the shell open the address with its registered handler, for
        // example the default browser for an http link. On .NET Core and later the default is
        // false, and starting a URL without the shell fails. AbsoluteUri passes the full, escaped
        // address as the file name.
        Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
        // Marks the event handled so the routed event stops here and no outer handler or built-in
        // navigation also acts on the same click.
        e.Handled = true;
    }
}
