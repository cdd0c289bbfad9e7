/*
 * Drives the builder's one window from splash to finished game. At load it runs a shortcut
 * self-test, hands off to the updater, opens the launcher for an installed folder, or finds source
 * files and hardware and shows the setup page. The setup page keeps a list of candidate source
 * files and checks each one in turn with the build tools. It picks one of six screen modes, and
 * the mode decides what the main button does. Run starts the tools through a Runner whose output
 * lines come back on the UI thread, where they become stage rows, a weighted progress ring or bar,
 * file counts and a time-left note refreshed each second. Ended then shows the ready page with
 * shortcuts and storage clean-up, returns to the files page on cancel, or shows the problem page;
 * the updater drives the same build page through BeginUpdate, the download methods and
 * UpdateBuild.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Controls;
using System.Windows.Media;

namespace HookshotBuilder;

/// <summary>The builder's window: finds the game files, builds or updates the game, and starts it.</summary>
public partial class MainWindow : Window
{
    /// <summary>Mode of the current screen.</summary>
    enum Mode { Build, UpdateGame, UpToDate, UpdateBuilder, Rebuild, FetchFsr }

    /// <summary>
    /// 45 GiB in bytes (45 × 1,073,741,824), the same figure the space note asks for. The default
    /// install place, the restore of a saved install folder and the space line's colour all compare
    /// free space against it.
    /// </summary>
    const long NeededBytes = 48318382080;

    /// <summary>
    /// The game language: it picks the strings T returns for the build, ready and problem buttons
    /// and is passed to the build as --language, while the setup pages follow setupLocale instead.
    /// </summary>
    Language lang = Strings.Default();

    /// <summary>
    /// The language of the setup pages themselves; every SetupText pair and every number or date
    /// shown there is chosen and formatted by it.
    /// </summary>
    SetupLocale setupLocale = SetupLocale.Default();

    /// <summary>
    /// Null until the background detection started in Start finishes; ShowHardware shows a
    /// detecting note until then.
    /// </summary>
    SetupHardware? hardware;

    /// <summary>
    /// Ticks once a second while a run is going, refreshing the row timers and the time-left note;
    /// elapsed times the whole run for the ready page.
    /// </summary>
    readonly DispatcherTimer clock = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
    readonly Stopwatch elapsed = new Stopwatch();

    /// <summary>How long the build tools have been working on the source: the basis for "about N left".</summary>
    readonly Stopwatch compileClock = new Stopwatch();

    /// <summary>
    /// Times only the shader stage; shadersFraction holds its last reported progress and stays -1
    /// until the first report, and ShaderStep.Note receives it as it is.
    /// </summary>
    readonly Stopwatch shadersClock = new Stopwatch();
    double shadersFraction = -1;

    /// <summary>The compile stage's own progress, 0 to 1, for estimating the time left.</summary>
    double compiled;

    /// <summary>Where each stage starts on the bar and how much of it it takes, with shader preparation.</summary>
    static readonly Dictionary<string, (double start, double span)> WithShaders = new()
    {
        ["download"] = (0.00, 0.04),
        ["read"]     = (0.04, 0.04),
        ["lift"]     = (0.08, 0.14),
        ["compile"]  = (0.22, 0.68),
        ["finish"]   = (0.90, 0.02),
        ["shaders"]  = (0.92, 0.08),
    };

    /// <summary>The same without shader preparation: the other stages stretch to fill the bar.</summary>
    static readonly Dictionary<string, (double start, double span)> WithoutShaders = new()
    {
        ["download"] = (0.00, 0.04),
        ["read"]     = (0.04, 0.04),
        ["lift"]     = (0.08, 0.14),
        ["compile"]  = (0.22, 0.74),
        ["finish"]   = (0.96, 0.04),
    };

    /// <summary>
    /// Each stage's id, its title for a fresh build and its title for an update or rebuild.
    /// MakeRows shows only the stages a run has, and a fresh build has no download row, so that
    /// empty title is never shown.
    /// </summary>
    static readonly (string id, string title, string doneTitle)[] Stages =
    {
        ("download", "", "Download the update"),
        ("read", "Read your game files", "Read the game files kept in the folder"),
        ("lift", "Translate the game to PC code", "Translate the game to PC code"),
        ("compile", "Compile", "Compile changed files"),
        ("finish", "Put the game together", "Swap in the new game"),
        ("shaders", "Prepare the shaders", "Prepare the shaders"),
    };

    /// <summary>
    /// The rows on screen, keyed by stage id and rebuilt by MakeRows, so every lookup by id has to
    /// allow for a stage the current run does not show.
    /// </summary>
    readonly Dictionary<string, StepRow> rows = new();
    /// <summary>
    /// Check results per source path, compared without case. No entry means not checked yet, a null
    /// value means a check is running, and a value holds the tools' verdict and its reason.
    /// </summary>
    readonly Dictionary<string, (bool ok, string reason)?> checks = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The candidate source files in list order; a remembered, picked or dropped file goes to the
    /// front.
    /// </summary>
    readonly List<Dump> dumps = new();
    /// <summary>
    /// The whole output of the current run, kept even while the log box is hidden, so the log
    /// toggle, the details view and the report can all show it.
    /// </summary>
    readonly StringBuilder log = new();
    /// <summary>
    /// Set by Run and cleared by Ended, so it is non-null only while a build runs; drops, mode
    /// changes and closing look at it.
    /// </summary>
    Runner? runner;
    /// <summary>
    /// The id of the stage the tools last announced; progress lines are mapped onto the bar through
    /// its weight.
    /// </summary>
    string? current;
    string finished = "";
    /// <summary>
    /// The source is either a .nup path or a romfs and exefs folder pair, and each picker that sets
    /// one clears the other.
    /// </summary>
    string? chosenNup, romfs, exefs;
    /// <summary>
    /// Text and element of the note shown above the list while folders are the source; Choose
    /// removes the element without rebuilding the list.
    /// </summary>
    string? foldersNote;
    TextBlock? foldersNoteBlock;
    /// <summary>
    /// updating holds from BeginUpdate until a fresh build's Run clears it, and changes titles,
    /// notes and the problem page; checking keeps CheckAll from running twice at once.
    /// </summary>
    bool updating;
    bool checking;

    // Progress text from the build's output: the summary line with the number of files, and one
    // line per file done. filesChanged stays -1 until the build reports its plan.
    static readonly Regex FilesLine = new(@"^(\d+) files, ");
    /// <summary>
    /// Matches a per-file line: indentation, a name without spaces, a size in MB and a time in
    /// seconds; each match counts one file done.
    /// </summary>
    static readonly Regex FileLine = new(@"^\s+\S+\s+\d+ MB\s+\d+s");
    int filesDone, filesOf;
    int filesChanged = -1, filesCompiled;

    /// <summary>The build's own estimate of the compile time left, in seconds (-1 until it gives one).</summary>
    double compileEta = -1;
    long thisCompile;
    long previousTotal = -1;
    /// <summary>
    /// The last failure text, kept for the report that CopyForReport puts on the clipboard.
    /// </summary>
    string lastFailure = "";

    /// <summary>
    /// mode is set by RefreshMode. latestTag is the newest release tag, or null when none was
    /// learned, and updateTarget is that tag or, without it, the build tools' own version.
    /// </summary>
    Mode mode;
    string? latestTag, updateTarget;
    /// <summary>
    /// Set once the player picks, drops or browses to a source; from then on an installed game no
    /// longer turns the screen into update, rebuild or play mode, and a new build is offered.
    /// </summary>
    bool sourcePicked;
    /// <summary>
    /// The options that differ between the ticks and the installed game, as GameFeatures.Changes
    /// reports them; a non-empty list means Rebuild mode.
    /// </summary>
    List<string> rebuildChanges = new();

    /// <summary>
    /// Options handed to the next UpdateBuild: the main button sets them before an update or
    /// rebuild, and UpdateBuild reads and clears them, with null meaning not chosen for this run.
    /// UseSavedTicks lets it fall back on the saved settings instead.
    /// </summary>
    internal bool? PendingDlss, PendingFsr;
    internal bool UseSavedTicks;
    /// <summary>
    /// The game folder the launcher screen was opened for; all of the launcher's buttons act on it.
    /// </summary>
    string launchFolder = "";

    /// <summary>
    /// Shown as it stands in a Yes/No box when DLSS is ticked. Only a Yes keeps the tick, and only
    /// a kept tick makes Run add the SDK fetch and license acceptance arguments.
    /// </summary>
    const string DlssLicense =
        "NVIDIA DLSS is NVIDIA's, not HeyListen's. With it ticked, the build downloads NVIDIA's DLSS SDK " +
        "(release v310.9.16) from github.com/NVIDIA/DLSS, under NVIDIA's own license, the NVIDIA RTX SDKs license:\n\n" +
        "https://github.com/NVIDIA/DLSS/blob/9981c6350dc58c0ce21f024fd65e31e851c31689/LICENSE.txt" +
        "\n\nIts files stay on this PC (in the builder's ngx-sdk folder, and nvngx_dlss.dll and nvngx_dlssg.dll " +
        "in the game folder's ngx folder). HeyListen never includes or shares them: " +
        "never share a game folder built with them.\n\nDo you accept NVIDIA's license?";

    /// <summary>
    /// The FSR 4 consent text, shown the same way by FsrChanged; after a Yes the build gets
    /// FsrArgs, which include the license acceptance.
    /// </summary>
    const string FsrLicense =
        "AMD FSR 4 is AMD's, not HeyListen's. With it ticked, the build downloads AMD's signed FSR 4 runtime " +
        "(FidelityFX SDK v2.4.0: the loader, the upscaler and the frame generation DLL, about 70 MB) from " +
        "github.com/GPUOpen-LibrariesAndSDKs/FidelityFX-SDK, checks each file against its SHA-256 and puts " +
        "it in the game folder, under AMD's own license, the FidelityFX SDK license:\n\n" +
        "https://github.com/GPUOpen-LibrariesAndSDKs/FidelityFX-SDK/blob/7539ae8b6568ad29ed78a753404351daf3b5cca7/Kits/FidelityFX/docs/license.md" +
        "\n\nIts files stay on this PC (in the builder's ffx-sdk folder, and in the game folder, with the " +
        "license beside them). HeyListen never includes or shares them.\n\nDo you accept AMD's license?";
    /// <summary>
    /// The FSR arguments passed by a fresh build and by an update with FSR chosen on; fetching the
    /// runtime alone for an existing game uses its own set.
    /// </summary>
    static readonly string[] FsrArgs = { "--fsr", "--fetch-fsr-runtime", "--accept-amd-license" };
    /// <summary>
    /// prepareNow says whether this run prepares shaders, which also picks the stage weights and
    /// whether a shaders row exists. shadersBegan and shadersLater tell ShaderStep.Skipped whether
    /// the stage ran or why it was put off. problemIsTools records the problem page's kind.
    /// </summary>
    bool prepareNow, shadersBegan, problemIsTools;
    string? shadersLater;
    TimeSpan? builtIn = null;
    /// <summary>
    /// The stage weights in use, swapped by MakeRows so the spans always add up to 1 for the stages
    /// the run has.
    /// </summary>
    Dictionary<string, (double start, double span)> Weight = WithoutShaders;
    /// <summary>
    /// The source for cancelling the updater's download; DownloadToken creates it, and UpdateBuild
    /// or DownloadFailed drops it.
    /// </summary>
    CancellationTokenSource? download;

    /// <summary>
    /// Every visible setup string comes in both languages and the setup locale picks one, so a new
    /// string needs both forms.
    /// </summary>
    string SetupText(string german, string english) => setupLocale.Text(german, english);

    /// <summary>
    /// Formats with the setup locale's culture, so a value such as 12.5 GiB gets that locale's
    /// decimal sign.
    /// </summary>
    string SetupFormat(string german, string english, params object?[] values) =>
        string.Format(setupLocale.Culture, SetupText(german, english), values);

    /// <summary>
    /// Looks a string up by its index in the game language's table. A table shorter than the index
    /// falls back to the first language in Strings.All, so a partial translation still shows text.
    /// </summary>
    string T(S s) => (int)s < lang.Text.Length ? lang.Text[(int)s] : Strings.All[0].Text[(int)s];

    public MainWindow()
    {
        InitializeComponent();
        // Keeps the window within the usable screen area on small displays; the XAML size acts
        // only as an upper bound.
        Width = Math.Min(Width, SystemParameters.WorkArea.Width);
        Height = Math.Min(Height, SystemParameters.WorkArea.Height);
        // The install folder is a local build profile's output folder if there is one, otherwise a
        // default place chosen with the needed space; saved settings may replace it later in
        // Start.
        OutPath.Text = BuildProfile.Local?.OutputDirectory
            ?? SetupHardware.DefaultInstall(NeededBytes);

        LanguageBox.ItemsSource = Strings.All;
        LanguageBox.SelectedItem = lang;
        // Changing the worker pick re-runs ShowHardware, so its compiler line follows the choice.
        WorkerBox.ItemsSource = BuildWorkers.Choices(Environment.ProcessorCount);
        WorkerBox.SelectedIndex = 0;
        SetupLanguage.ItemsSource = SetupLocale.Choices;
        SetupLanguage.SelectedItem = setupLocale;
        WorkerBox.SelectionChanged += (_, _) => ShowHardware();
        // Tick runs every second once Run starts the clock; files dropped onto the window go to
        // Dropped.
        clock.Tick += (_, _) => Tick();
        Drop += Dropped;

        // Without the glass effect the window falls back to the plain page colour.
        SourceInitialized += (_, _) =>
        {
            // SourceInitialized is the first point at which the window has its native handle; if
            // Glass.Apply reports failure, both window and root get the opaque page brush.
            if (!Glass.Apply(this))
            {
                Background = (Brush)FindResource("Page");
                Root!.Background = (Brush)FindResource("Page");
            }
        };
        // Start runs only once the window is loaded, so the splash is on screen while the slow
        // searches run.
        Loaded += (_, _) => Start();
        // Fills every setup text and the step indicator before the window first shows; Refresh
        // then sets the space line, the mode and the main button.
        ApplySetupText();
        SetStep(0);
        Refresh();
    }

    /// <summary>The sweep plays endlessly through detection: if it ends there, the screen freezes.</summary>
    async void Start()
    {
        // With HOOKSHOT_TEST_SHORTCUTS set, only the shortcuts are made, and their presence and
        // any error are written beside the program. The app then exits before any other window
        // work.
        var shortcutEnvironment = Environment.GetEnvironmentVariable("HOOKSHOT_TEST_SHORTCUTS");
        if (shortcutEnvironment != null && shortcutEnvironment.Length > 0)
        {
            Finder.Shortcuts(shortcutEnvironment, true, true);
            File.WriteAllText(
                Path.Combine(AppContext.BaseDirectory, "shortcut-test.txt"),
                $"desktop {File.Exists(Finder.DesktopLink)} start {File.Exists(Finder.StartLink)} error {Finder.ShortcutError}");
            Application.Current.Shutdown();
            return;
        }

        // The splash sweep runs from here until ShowMain fades the splash out and stops it.
        Animate();
        // Measures how long detection takes, so the splash stays up for at least 1.7 seconds in
        // total.
        var started = Stopwatch.StartNew();

        // "--update": the updater takes over the update from the command line.
        if (Environment.GetCommandLineArgs().Contains("--update"))
        {
            // Update and launch starts skip the file search and the hardware detection and show
            // only a short splash before their own screen.
            SplashText.Text = "Getting the update…";
            await Task.Delay(900);
            ShowMain();
            Updater.FromCommandLine(this);
            return;
        }

        // "--launch <folder>" (the shortcuts): the launcher screen for that folder, never setup.
        var launchFolder = LaunchArg();
        if (launchFolder != null)
        {
            SplashText.Text = "Starting KAIROS…";
            await Task.Delay(700);
            ShowMain();
            ShowLauncher(launchFolder);
            return;
        }

        SplashText.Text = "Looking for your game files…";
        // Hardware detection starts on the thread pool and is awaited only after the file search,
        // so the two run side by side.
        var hardwareTask = Task.Run(SetupHardware.Detect);
        var previewMode = Environment.GetEnvironmentVariable("HOOKSHOT_UI_PREVIEW");
        // The setup preview starts with no files found, so the empty-list state can be seen.
        var found = previewMode == "setup"
            ? new List<Dump>()
            : await Task.Run(Finder.FindDumps);
        dumps.AddRange(found);
        hardware = await hardwareTask;
        ShowHardware();
        SplashText.Text = found.Count switch
        {
            0 => "No game files found yet",
            1 => "Found 1 game file",
            _ => $"Found {found.Count} game files"
        };

        // Pads the splash to 1.7 seconds: detection that took 400 ms leaves a wait of 1300 ms, and
        // detection longer than 1.7 seconds leaves none.
        var remaining = 1700 - (int)started.ElapsedMilliseconds;
        if (remaining > 0) await Task.Delay(remaining);

        // HOOKSHOT_UI_PREVIEW (testing): straight to a screen with fake rows, no build.
        ApplySettings();
        // ApplySettings has just run, so a remembered .nup is already in the list and chosen when
        // FillDumps draws it.
        FillDumps();
        ShowMain();
        if (previewMode != null && previewMode.Length > 0)
        {
            Preview(previewMode);
            return;
        }

        // CheckAll returns at its first await, so the release lookup below goes on while the files
        // are being checked.
        CheckAll();

        // The newest released version decides the screen's mode; HOOKSHOT_LATEST_TAG stands in for it in tests.
        var testLatest = Environment.GetEnvironmentVariable("HOOKSHOT_LATEST_TAG");
        // HOOKSHOT_LATEST_TAG set to none simulates an unanswered lookup (null). Any other
        // non-empty value is used as the tag, and without it the updater is asked.
        latestTag = testLatest != null && testLatest.Length > 0
            ? (testLatest == "none" ? null : testLatest)
            : await Updater.LatestTag();

        // Only now is the release tag known; the earlier Refresh calls picked a mode without it.
        RefreshMode();
    }

    void SetupLanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores a re-selection of the same locale. Otherwise everything that depends on it is
        // redrawn: labels, step names, the list's sizes and dates, and the space and mode texts.
        if (SetupLanguage.SelectedItem is not SetupLocale selected || setupLocale == selected) return;
        setupLocale = selected;
        ApplySetupText();
        SetStep(0);
        FillDumps();
        Refresh();
    }

    void ApplySetupText()
    {
        // Only the files page follows a right-to-left locale; the other pages keep their layout.
        FilesPage.FlowDirection = setupLocale.RightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        FoundLabel.Text = SetupText("Quelldatei", "Source file");
        BrowseButton.Content = SetupText(".nup auswählen", "Choose .nup");
        DropNote.Text = SetupText("Datei hierher ziehen", "Drag a file here");
        InstallLabel.Text = SetupText("Spielordner", "Install folder");
        ChangeButton.Content = SetupText("Ändern", "Change");
        LanguageLabel.Text = SetupText("Spielsprache", "Game language");
        AdvancedSetup.Header = SetupText("Build-Optionen", "Build options");
        WorkChange.Content = SetupText("Arbeitsordner ändern", "Change workspace");
        WorkReset.Content = SetupText("Automatisch wählen", "Use automatic");
        WorkerLabel.Text = SetupText("Compiler parallel", "Parallel compilers");
        PrepareTick.Content = SetupText("Shader vorab vorbereiten", "Prepare shaders during setup");
        DlssTick.Content = SetupText("NVIDIA DLSS einbinden", "Include NVIDIA DLSS");
        FsrTick.Content = SetupText("AMD FSR 4 einbinden", "Include AMD FSR 4");
        LicenseNote.Text = SetupText("Optionale Downloads. KAIROS fragt vor dem Download nach deiner Zustimmung.",
                                     "Optional downloads. KAIROS asks for your consent before downloading either.");
        CodeModsTick.Content = SetupText("Patches aus dem Mods-Ordner anwenden", "Apply code patches from the mods folder");
        ModsListButton.Content = SetupText("Patches ansehen", "View patches");
        OtherWays.Content = SetupText("romfs- und exefs-Ordner wählen", "Use romfs / exefs folders");
        HardwareTitle.Text = SetupText("Dein PC", "This PC");
        // There are three outcomes: no tools found, tools found but a local build profile names a
        // missing tool, or everything present. The missing tool's file name goes into the text and
        // its full path into the tooltip.
        var tools = Tools.Find();
        var missingTool = tools == null ? null : BuildProfile.Local?.MissingTool();
        ToolsNote.Text = tools == null
            ? SetupText("Build-Umgebung fehlt. Öffne den Builder aus dem Setup-Ordner.",
                        "Open the builder from its setup folder to find its build tools.")
            : missingTool == null
                ? SetupText("Build-Umgebung gefunden", "Build environment found")
                : SetupText("Build-Werkzeug fehlt: " + Path.GetFileName(missingTool),
                            "Build tool missing: " + Path.GetFileName(missingTool));
        ToolsNote.ToolTip = missingTool;
        ShowHardware();
    }

    void ShowHardware()
    {
        var h = hardware;
        // Until detection finishes, only the GPU line is filled.
        if (h == null)
        {
            HardwareGpu.Text = SetupText("Hardware wird geprüft …", "Detecting hardware…");
            return;
        }
        HardwareGpu.Text = h.Gpu?.Name ?? SetupText("Grafikkarte unbekannt", "Graphics adapter unavailable");
        // VRAM is shown in GiB with at most one decimal, e.g. 1,610,612,736 bytes gives 1.5 GiB;
        // zero VRAM or no GPU gives the shared-memory text.
        HardwareVram.Text = h.Gpu is { Vram: > 0 } gpu
            ? $"{gpu.Vram / 1073741824.0:0.#} GiB VRAM"
            : SetupText("Geteilter oder unbekannter Grafikspeicher", "Shared or unknown graphics memory");
        HardwareCpu.Text = h.Cpu;
        HardwareRam.Text = SetupFormat("{0} CPU-Threads und {1:0.#} GiB RAM", "{0} CPU threads and {1:0.#} GiB RAM",
            h.ProcessorCount, h.Ram / 1073741824.0);
        // A manual pick in the worker box wins, otherwise SetupHardware.WorkerOverride may give a
        // number, and with neither the build environment decides. Read as int?, a selected item
        // that is not a number counts as no pick.
        var selected = WorkerBox.SelectedItem as int?;
        var preferred = selected ?? SetupHardware.WorkerOverride();
        HardwareWorkers.Text = preferred is int count
            ? selected == null
                ? SetupFormat("Automatisch bis zu {0} Compiler gleichzeitig", "Automatically up to {0} compilers at once", count)
                : SetupFormat("{0} Compiler manuell gewählt", "{0} compilers selected manually", count)
            : SetupText("Compilerzahl aus der Build-Umgebung", "Compiler count from the build environment");
        // Without AVX2 the advice is only the CPU warning, whatever the GPU. With it, a GPU of the
        // first vendor id whose name contains RTX gets the DLSS hint, the second vendor id gets
        // the FSR hint, and any other GPU, or none, gets the Vulkan note.
        HardwareAdvice.Text = SetupHardware.SupportsAvx2
            ? h.Gpu is { Vendor: 0x10DE } nvidia && nvidia.Name.Contains("RTX", StringComparison.OrdinalIgnoreCase)
                ? SetupText("RTX erkannt. DLSS ist in den Build-Optionen verfügbar.",
                            "RTX detected. DLSS is available in Build options.")
                : h.Gpu is { Vendor: 0x1002 }
                    ? SetupText("AMD erkannt. FSR 4 ist optional. Der Treiber meldet beim Start, ob es verfügbar ist.",
                                "AMD detected. FSR 4 can be included. The driver reports support when KAIROS starts.")
                    : SetupText("Vulkan-Kompatibilität wird geprüft, wenn die Shader vorbereitet werden.",
                                "Vulkan compatibility is checked during shader preparation.")
            : SetupText("AVX2 fehlt. Dieser KAIROS-Build benötigt eine AVX2-fähige CPU.",
                        "This KAIROS build requires a CPU with AVX2.");
    }

    /// <summary>The version of a game folder built here, or null when the folder is not one.</summary>
    static string? GameVersion(string folder)
    {
        try
        {
            // A folder counts as built here only with both the .hookshot_exefs and romfs folders;
            // then the first version= line decides.
            if (!Directory.Exists(Path.Combine(folder, ".hookshot_exefs"))
                || !Directory.Exists(Path.Combine(folder, "romfs"))) return null;
            // line[8..] drops the eight-character version= prefix. A blank value, a missing file
            // or any read error all yield null.
            foreach (var line in File.ReadAllLines(Path.Combine(folder, "hookshot_version.txt")))
                if (line.StartsWith("version="))
                    return line[8..].Trim() is { Length: > 0 } v ? v : null;
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>The screen's mode, decided from what it finds: a build already there, the version
    /// it was made from, the newest released version and the build tools' own. A newly picked
    /// source counts as a new build.</summary>
    void RefreshMode()
    {
        // Leaves the screen alone while an update or build run owns it, and before the button
        // exists.
        if (BuildButton == null || updating || runner != null) return;
        // Paths of two characters or fewer are not looked at; a drive root such as C:\ is the
        // shortest path that is.
        var installed = OutPath.Text.Length > 2 ? GameVersion(OutPath.Text) : null;
        var newest = Tools.Find()?.Version;
        // The target is the newest release tag, or the installed build tools' version when the
        // lookup gave nothing.
        updateTarget = latestTag ?? newest;
        // The order matters. Installed a, target b and nothing picked gives UpdateGame. An
        // installed version equal to the target goes on to the option checks. With no game or with
        // a picked source, a release tag that differs from the tools' version gives UpdateBuilder,
        // and anything else gives Build.
        if (installed != null && updateTarget != null && installed != updateTarget && !sourcePicked)
            mode = Mode.UpdateGame;
        else if (installed != null && !sourcePicked)
        {
            // A game is already there: only options that differ from it start a rebuild.
            rebuildChanges = GameFeatures.Changes(OutPath.Text, DlssTick.IsChecked == true, FsrTick.IsChecked == true);
            // Any reported option change means Rebuild; with none, FSR ticked and only the frame
            // generation file missing means FetchFsr, otherwise UpToDate.
            mode = rebuildChanges.Count > 0 ? Mode.Rebuild : Mode.UpToDate;
            // With FSR 4 ticked, a game missing only the frame generation file just fetches it.
            if (mode == Mode.UpToDate && FsrTick.IsChecked == true && GameFeatures.FsrFrameGenMissing(OutPath.Text))
                mode = Mode.FetchFsr;
        }
        else if (latestTag != null && newest != null && newest != latestTag)
            mode = Mode.UpdateBuilder;
        else
            mode = Mode.Build;

        // Each mode sets the page title, subtitle and button label, and the button's click then
        // runs the matching branch of StartBuild.
        switch (mode)
        {
            case Mode.UpdateGame:
                FilesTitle.Text = SetupText("Update verfügbar", "Update available");
                FilesSub.Text = SetupText(
                    $"Version {updateTarget} ist verfügbar. Installiert ist {installed}. Das Update verwendet die Spieldateien im Spielordner.",
                    $"Version {updateTarget} is available. You have {installed}. The update uses the game files in the install folder.");
                BuildButton.Content = SetupText("Aktualisieren", "Update");
                break;
            case Mode.Rebuild:
                FilesTitle.Text = SetupText("Mit diesen Optionen neu erstellen", "Rebuild with these options");
                FilesSub.Text = SetupText("KAIROS verwendet die vorhandenen Spieldateien im Spielordner. Die Erstellung kann einige Zeit dauern.",
                                          "KAIROS uses the existing game files in your install folder. The build may take a while.");
                BuildButton.Content = SetupText("Neu erstellen", "Rebuild");
                break;
            case Mode.FetchFsr:
                FilesTitle.Text = SetupText("AMD-Frame-Generation ergänzen", "Add AMD frame generation");
                FilesSub.Text = SetupText("Das Setup lädt die zusätzliche Datei für Frame Generation von AMD in den Spielordner. Der Download ist etwa 35 MB groß.",
                                          "Setup downloads the additional frame generation file from AMD into the install folder. The download is about 35 MB.");
                BuildButton.Content = SetupText("Datei laden", "Get the file");
                break;
            case Mode.UpToDate:
                FilesTitle.Text = SetupText("KAIROS ist spielbereit", "KAIROS is ready to play");
                FilesSub.Text = SetupText($"Installierte Version {installed}. Wähle eine .nup, wenn du KAIROS erneut erstellen möchtest.",
                                          $"Installed version {installed}. Choose a .nup if you want to build KAIROS again.");
                BuildButton.Content = SetupText("Spielen", "Play");
                break;
            case Mode.UpdateBuilder:
                FilesTitle.Text = SetupText("Setup-Update verfügbar", "Setup update available");
                FilesSub.Text = SetupText($"Installiere Setup {latestTag}, bevor du KAIROS erstellst. Deine Setup-Version ist {newest}.",
                                          $"Install setup {latestTag} before building KAIROS. Your setup version is {newest}.");
                BuildButton.Content = SetupText("Setup aktualisieren", "Update setup");
                break;
            default:
                FilesTitle.Text = SetupText("KAIROS einrichten", "Set up KAIROS");
                FilesSub.Text = SetupText("Wähle deine .nup und den Spielordner. KAIROS erstellt den Port lokal auf diesem PC.",
                                          "Choose your own .nup and a destination. KAIROS builds the port here on this PC.");
                BuildButton.Content = SetupText("KAIROS erstellen", "Build KAIROS");
                break;
        }
        // Only Build mode needs a ready source and an install path; the other modes act on the
        // installed game or the setup and keep the button on.
        BuildButton.IsEnabled = mode != Mode.Build || (SourceReady && OutPath.Text.Length > 2);
        // The workspace line shows only for a fresh build.
        AboutText.Visibility = mode == Mode.Build ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>"--launch <folder>", as the shortcuts start the builder.</summary>
    static string? LaunchArg()
    {
        // Takes the argument after --launch and strips trailing slashes, e.g. D:\Game\ gives
        // D:\Game. With --launch as the last argument the result is null, so setup runs instead.
        var args = Environment.GetCommandLineArgs();
        var at = Array.IndexOf(args, "--launch");
        return at >= 0 && at + 1 < args.Length ? args[at + 1].TrimEnd('\\', '/') : null;
    }

    /// <summary>The launcher screen for an installed game: ready to play at once, while the newest
    /// version is looked up in the background and offered as an update when it differs.</summary>
    async void ShowLauncher(string folder)
    {
        // The launcher folder and the install path both point at the folder, so saves, mods and
        // updates started here act on it.
        launchFolder = folder;
        OutPath.Text = folder;
        StepPill.Visibility = Visibility.Collapsed;
        // ReadVersion is the fallback for a folder without the built-here markers: such a folder
        // still shows a version but is not offered the in-place update below.
        var version = GameVersion(folder) ?? ReadVersion(folder);
        LaunchVersion.Text = (version != null ? "KAIROS " + version : "KAIROS") + " · " + folder;
        // Play is disabled when no program file exists, even though GameExe still returns a path.
        LaunchPlay.IsEnabled = File.Exists(GameExe(folder));
        ShowPage(LaunchPage);

        var testLatest = Environment.GetEnvironmentVariable("HOOKSHOT_LATEST_TAG");
        // The same release lookup as in Start, test hook included; the play button is usable while
        // it waits.
        latestTag = testLatest != null && testLatest.Length > 0
            ? (testLatest == "none" ? null : testLatest)
            : await Updater.LatestTag();
        updateTarget = latestTag ?? Tools.Find()?.Version;
        // There are four outcomes. With no target at all the status says so. A built-here folder
        // at another version gets the highlighted update button, and another folder at another
        // version is told to rebuild. Otherwise it is up to date, with a note when the tools'
        // version stood in for a failed lookup.
        if (updateTarget == null)
            LaunchStatus.Text = "Could not check for updates (GitHub did not answer)";
        else if (version != null && version != updateTarget && GameVersion(folder) != null)
        {
            LaunchStatus.Text = "Update available: " + updateTarget;
            LaunchStatus.Foreground = new SolidColorBrush(Color.FromRgb(185, 200, 255));
            LaunchStatus.FontWeight = FontWeights.SemiBold;
            LaunchUpdate.Visibility = Visibility.Visible;
        }
        else if (version != null && version != updateTarget)
            LaunchStatus.Text = updateTarget + " is out: build this folder again with the HeyListen Builder to get it";
        else
            LaunchStatus.Text = latestTag == null ? "Up to date with this builder (GitHub did not answer)" : "Up to date";
    }

    static string? ReadVersion(string folder)
    {
        try
        {
            // The same version= parsing as GameVersion, but without requiring the folder markers.
            foreach (var line in File.ReadAllLines(Path.Combine(folder, "hookshot_version.txt")))
                if (line.StartsWith("version="))
                    return line[8..].Trim() is { Length: > 0 } v ? v : null;
        }
        catch (Exception) { }
        return null;
    }

    /// <summary>Where the game's program is: under bin, or at the folder's own root.</summary>
    static string GameExe(string folder)
    {
        // Tries every known program name under bin first, then the same names at the folder root;
        // the first file that exists wins.
        foreach (var name in Finder.GameExeNames)
        {
            var candidate = Path.Combine(folder, "bin", name);
            if (File.Exists(candidate)) return candidate;
        }

        foreach (var name in Finder.GameExeNames)
        {
            var candidate = Path.Combine(folder, name);
            if (File.Exists(candidate)) return candidate;
        }

        // With nothing found, the expected path under bin for the first name is returned, so
        // callers always get a path and must check File.Exists themselves.
        return Path.Combine(folder, "bin", Finder.GameExeNames[0]);
    }

    static void StartGame(string folder)
    {
        // ProcessStartInfo's Environment entries require UseShellExecute false. The game starts in
        // its own folder with HOOKSHOT_NO_UPDATE_CHECK set.
        Process.Start(new ProcessStartInfo(GameExe(folder))
        {
            UseShellExecute = false, WorkingDirectory = folder,
            Environment = { ["HOOKSHOT_NO_UPDATE_CHECK"] = "1" }
        });
    }

    void LaunchUpdateClick(object sender, RoutedEventArgs e) =>
        Updater.UpdateFolder(this, launchFolder, updateTarget, false);

    void LaunchPlayClick(object sender, RoutedEventArgs e)
    {
        // The launcher exits the builder once the game is started; the ready page's Play only
        // minimizes it.
        StartGame(launchFolder);
        Application.Current.Shutdown();
    }

    /// <summary>
    /// UseShellExecute opens the folder with the shell's default handler instead of starting it as
    /// a program.
    /// </summary>
    void LaunchFolderClick(object sender, RoutedEventArgs e) =>
        Process.Start(new ProcessStartInfo(launchFolder) { UseShellExecute = true });

    /// <summary>
    /// ApplySettings, SaveSettings, BeginUpdate and UpdateBuild all read this one file.
    /// </summary>
    static string SettingsPath => Path.Combine(Storage.Base, "builder-settings.json");

    /// <summary>Last time's picks: the toggles, the install folder, and the source while it is still there.</summary>
    void ApplySettings()
    {
        var settings = BuilderSettings.Load(SettingsPath);
        // With no saved file, or one BuilderSettings.Load does not return, every default stays.
        if (settings == null) return;
        // The file stores PrepareLater, the inverse of the tick.
        PrepareTick.IsChecked = !settings.PrepareLater;
        // The saved folder comes back when no local build profile is set, when it already holds a
        // game built here, or when its drive has 45 GiB free; otherwise the constructor's default
        // stays.
        if (!string.IsNullOrEmpty(settings.Out)
            && (BuildProfile.Local == null || GameVersion(settings.Out) != null || HasInstallSpace(settings.Out)))
            OutPath.Text = settings.Out;
        DlssTick.IsChecked = settings.Dlss;
        CodeModsTick.IsChecked = settings.CodeMods;
        FsrTick.IsChecked = settings.Fsr;
        // The folders come back only while they (and a main in exefs) are still there.
        if (settings.Romfs != null && settings.Exefs != null
            && Directory.Exists(settings.Romfs) && File.Exists(Path.Combine(settings.Exefs, "main")))
        {
            // Restored folders win over a saved .nup, and the note says they come from last time.
            romfs = settings.Romfs;
            exefs = settings.Exefs;
            foldersNote = $"Using the folders {romfs} and {exefs} (as last time)";
        }
        else if (settings.Nup != null && File.Exists(settings.Nup))
        {
            // A saved .nup the search did not find is put at the front labelled Last time; one
            // that was found just becomes the choice.
            if (dumps.All(d => !string.Equals(d.Path, settings.Nup, StringComparison.OrdinalIgnoreCase)))
            {
                var info = new FileInfo(settings.Nup);
                dumps.Insert(0, new Dump(info.FullName, "Last time", info.Length, info.LastWriteTime));
            }
            chosenNup = settings.Nup;
        }
    }

    static bool HasInstallSpace(string folder)
    {
        try
        {
            // Checks the drive that holds the folder, which need not exist yet; bad paths and
            // unreadable drives count as not enough space.
            var root = Path.GetPathRoot(Path.GetFullPath(folder));
            return root != null && new DriveInfo(root).AvailableFreeSpace >= NeededBytes;
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>Every pick, as it stands. A failed write costs nothing.</summary>
    void SaveSettings()
    {
        try
        {
            // The .nup is stored only when folders are not the source, so the next start restores
            // one or the other, never both.
            var settings = new BuilderSettings
            {
                Out = OutPath.Text,
                Nup = romfs == null ? chosenNup : null,
                Romfs = romfs,
                Exefs = exefs,
                Dlss = DlssTick.IsChecked == true,
                Fsr = FsrTick.IsChecked == true,
                CodeMods = CodeModsTick.IsChecked == true,
                PrepareLater = PrepareTick.IsChecked != true,
            };
            // Creates the settings folder before the first write.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsPath)!);
            File.WriteAllText(SettingsPath, System.Text.Json.JsonSerializer.Serialize(settings));
        }
        catch (Exception) { }
    }

    // A screen apart from the flow, for testing it without a whole build.
    void Preview(string what)
    {
        // Each case draws a screen with made-up rows and figures and starts nothing; an unknown
        // name leaves the files page as it is.
        switch (what)
        {
            case "build":
                MakeRows(false, shaders: true);
                SetStep(1);
                ShowPage(BuildPage);
                rows["read"].Begin(); rows["read"].Done(); rows["read"].Small("Version checked");
                rows["lift"].Begin(); rows["lift"].Done();
                rows["compile"].Begin(); rows["compile"].Small("31 of 58 files");
                SetProgress(0.54);
                BuildNote.Text = "About 19 minutes left · your PC stays usable";
                break;
            case "ready":
                finished = OutPath.Text;
                ShowReady();
                break;
            case "problem":
                ShowProblem("Files of the builder's own compiler are missing (clang.exe in tools\\llvm-mingw\\bin).", true);
                break;
            case "update":
                // The update case goes through BeginUpdate, so the bar, version chip and download
                // row look as they do in a real update.
                BeginUpdate(OutPath.Text, "honest-eta");
                rows["download"].Done(); rows["download"].Small("3 MB · build tools unchanged");
                rows["read"].Begin(); rows["read"].Done(); rows["lift"].Begin(); rows["lift"].Done();
                rows["compile"].Begin(); rows["compile"].Small("7 of 516 files");
                SetProgress(0.62);
                BuildNote.Text = "About 3 minutes left. Your current game stays as it is until the new one is complete.";
                break;
        }
    }

    /// <summary>The splash logo gets a soft endless sweep, so the startup does not look frozen.</summary>
    void Animate()
    {
        // The 88-pixel bar moves from -88 to 208, from fully hidden left of the 208-pixel track to
        // fully past its right end, easing in and out on each 1.2-second pass.
        Sweep.BeginAnimation(TranslateTransform.XProperty,
            new DoubleAnimation(-88, 208, TimeSpan.FromSeconds(1.2))
            {
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            });
    }

    void ShowMain()
    {
        // The splash fades out over 450 ms while growing by 4%, and is collapsed, with its sweep
        // stopped, only once the fade ends.
        var fade = new DoubleAnimation(0, TimeSpan.FromMilliseconds(450));
        fade.Completed += (_, _) =>
        {
            Splash.Visibility = Visibility.Collapsed;
            StopSplash();
        };
        Splash.BeginAnimation(OpacityProperty, fade);
        SplashScale.BeginAnimation(ScaleTransform.ScaleXProperty,
            new DoubleAnimation(1.04, TimeSpan.FromMilliseconds(500)));
        SplashScale.BeginAnimation(ScaleTransform.ScaleYProperty,
            new DoubleAnimation(1.04, TimeSpan.FromMilliseconds(500)));
        // The main grid fades in and slides up from its XAML offset of 16 to 0, both after 150 ms,
        // overlapping the splash fade.
        Main.BeginAnimation(OpacityProperty,
            new DoubleAnimation(1, TimeSpan.FromMilliseconds(500)) { BeginTime = TimeSpan.FromMilliseconds(150) });
        MainLift.BeginAnimation(TranslateTransform.YProperty,
            new DoubleAnimation(0, TimeSpan.FromMilliseconds(600))
            {
                BeginTime = TimeSpan.FromMilliseconds(150),
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            });
        // The main grid starts in XAML with hit testing off, so it cannot be clicked behind the
        // splash; it is switched on at once here, before the fades end.
        Main.IsHitTestVisible = true;
    }

    /// <summary>
    /// Clearing the animation with null stops the endless sweep, which would otherwise keep running
    /// on the collapsed splash.
    /// </summary>
    void StopSplash() => Sweep.BeginAnimation(TranslateTransform.XProperty, null);

    /// <summary>The step indicator at the top: done steps get a tick, the current one is underlined.</summary>
    void SetStep(int on)
    {
        // Rebuilds the indicator from scratch on each call, so the step names follow the current
        // setup locale.
        StepItems.Children.Clear();
        var names = new[] { SetupText("Dateien", "Files"), SetupText("Erstellen", "Build"), SetupText("Spielen", "Play") };
        for (var i = 0; i < names.Length; i++)
        {
            // A small chevron path separates each step from the one before it.
            if (i > 0)
                StepItems.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M0,0 L4,4 L0,8"),
                    Stroke = (Brush)FindResource("InkSoft"), StrokeThickness = 1.6, Opacity = 0.45,
                    VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 5, 0)
                });
            // Steps before on are done, on is current and the rest are faint; SetStep(1), for
            // example, ticks Files, underlines Build and greys Play.
            var done = i < on;
            var label = new TextBlock
            {
                Text = names[i], FontSize = 13, VerticalAlignment = VerticalAlignment.Center,
                FontWeight = i == on ? FontWeights.SemiBold : FontWeights.Medium,
                Foreground = (Brush)FindResource(i == on ? "Ink" : done ? "InkSoft" : "InkFaint")
            };
            var row = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            if (done)
            {
                var badge = new Grid { Width = 22, Height = 22, Margin = new Thickness(0, 0, 8, 0) };
                badge.Children.Add(new System.Windows.Shapes.Ellipse { Fill = (Brush)FindResource("GoSoft") });
                badge.Children.Add(new System.Windows.Shapes.Path
                {
                    Data = Geometry.Parse("M0,4 L3.5,7.5 L10,0"),
                    Stroke = (Brush)FindResource("Go"), StrokeThickness = 1.8,
                    HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center
                });
                row.Children.Add(badge);
            }
            row.Children.Add(label);
            // Done steps get a smaller left padding, since the tick badge takes that space.
            var item = new Border { Height = 30, Padding = done ? new Thickness(4, 0, 14, 0) : new Thickness(14, 0, 14, 0) };
            item.Child = row;
            if (i == on)
            {
                label.Foreground = (Brush)FindResource("BrandInk");
                item.BorderBrush = (Brush)FindResource("Brand");
                item.BorderThickness = new Thickness(0, 0, 0, 1);
            }
            StepItems.Children.Add(item);
        }
        // The step pill and the version chip share the top bar's middle column, so showing one
        // hides the other; BeginUpdate does the reverse.
        StepPill.Visibility = Visibility.Visible;
        VersionChip.Visibility = Visibility.Collapsed;
    }

    void ShowPage(FrameworkElement page)
    {
        // Exactly one of the five pages is visible afterwards, and the shown page fades in from
        // zero over 250 ms even if it was already showing.
        foreach (var p in new FrameworkElement[] { FilesPage, BuildPage, ReadyPage, ProblemPage, LaunchPage })
            p.Visibility = ReferenceEquals(p, page) ? Visibility.Visible : Visibility.Collapsed;
        page.Opacity = 0;
        page.BeginAnimation(OpacityProperty, new DoubleAnimation(1, TimeSpan.FromMilliseconds(250)));
    }

    // --- the source: the .nup files found or picked ---
    void FillDumps()
    {
        // Rebuilt from scratch on each change, so check results, the chosen file and the locale
        // all show at once.
        DumpList.Children.Clear();
        foldersNoteBlock = null;
        // The folders note is drawn only while folders are the source.
        if (romfs != null && exefs != null && foldersNote != null)
        {
            foldersNoteBlock = new TextBlock
            {
                Text = foldersNote, Style = (Style)FindResource("Note"),
                Margin = new Thickness(16, 12, 16, 12)
            };
            DumpList.Children.Add(foldersNoteBlock);
        }
        // With no files, a prompt to pick one stands in for the list.
        if (dumps.Count == 0)
        {
            DumpList.Children.Add(new TextBlock
            {
                Text = SetupText("Noch keine .nup ausgewählt. Wähle deine Datei, um ihre Version zu prüfen.",
                                 "Select your own .nup to check its version and continue."),
                Style = (Style)FindResource("Note"), Margin = new Thickness(16, 14, 16, 14)
            });
            return;
        }
        for (var i = 0; i < dumps.Count; i++)
        {
            var d = dumps[i];
            if (i > 0)
                DumpList.Children.Add(new Border { Height = 1, Background = (Brush)FindResource("GlassLine") });
            var name = new TextBlock { Text = Path.GetFileName(d.Path), FontWeight = FontWeights.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
            var culture = setupLocale.Culture;
            // Size in GiB with one decimal and the date, both in the setup locale's culture, e.g.
            // 5,905,580,032 bytes gives 5.5.
            var size = (d.Size / 1073741824.0).ToString("0.#", culture);
            var date = d.Modified.ToString("d MMM yyyy", culture);
            var info = new TextBlock { Text = size + " GiB · " + date, Style = (Style)FindResource("Faint") };

            var inner = new StackPanel();
            inner.Children.Add(name);
            inner.Children.Add(info);
            inner.Margin = new Thickness(0, 0, 12, 0);
            // A failed check shows its reason under the name, except a version mismatch (a reason
            // starting with This is build), which only the chip reports.
            if (checks.TryGetValue(d.Path, out var check) && check is { ok: false } failed && !failed.reason.StartsWith("This is build"))
                inner.Children.Add(new TextBlock
                {
                    Text = failed.reason, Style = (Style)FindResource("Faint"), TextWrapping = TextWrapping.Wrap,
                    Foreground = (Brush)FindResource("Bad"), Margin = new Thickness(0, 4, 0, 0)
                });

            var row = new Grid();
            row.ColumnDefinitions.Add(new ColumnDefinition());
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var chip = Chip(d.Path);
            Grid.SetColumn(chip, 1);
            row.Children.Add(inner);
            row.Children.Add(chip);
            // All rows share one radio group, and the row of the chosen path, compared without
            // case, starts checked. Checked is hooked up after IsChecked is set, so drawing the
            // list does not count as a pick.
            var radio = new RadioButton { Style = (Style)FindResource("DumpRow"), GroupName = "Dumps", Content = row, Tag = d.Path, ToolTip = d.Path, IsChecked = string.Equals(d.Path, chosenNup, StringComparison.OrdinalIgnoreCase) };
            radio.Checked += (_, _) => Choose(d.Path);
            DumpList.Children.Add(radio);
        }
    }

    Border Chip(string path)
    {
        // TryGetValue gives null both for a path not in the dictionary and for one whose check is
        // running, and both read as Checking.
        checks.TryGetValue(path, out var checkValue);
        string text;
        string color;
        if (checkValue != null)
        {
            // A failed check counts as a different version when its reason starts with This is
            // build, and as unreadable otherwise.
            if (!checkValue.Value.ok)
            {
                if (!checkValue.Value.reason.StartsWith("This is build"))
                {
                    text = SetupText("Datei nicht lesbar", "File unreadable");
                    color = "Bad";
                }
                else
                {
                    text = SetupText("Andere Version", "Different version");
                    color = "Warn";
                }
            }
            else
            {
                text = SetupText("Kompatibel", "Compatible");
                color = "Go";
            }
        }
        else
        {
            text = SetupText("Wird geprüft …", "Checking…");
            color = "InkFaint";
        }
        var border = new Border { Style = (Style)FindResource("Chip"),
            Child = new TextBlock { Text = text, FontSize = 12, Foreground = (Brush)FindResource(color),
                				VerticalAlignment = VerticalAlignment.Center } };
        // Any failed check has its reason as the tooltip; a passed one gets the soft green fill.
        if (checkValue is { ok: false } failed) border.ToolTip = failed.reason;
        if (checkValue is { ok: true }) border.Background = (Brush)FindResource("GoSoft");
        return border;
    }

    /// <summary>Checks every .nup not yet checked, one at a time.</summary>
    async void CheckAll()
    {
        // Only one loop runs at a time. A call during a loop returns at once, and the running loop
        // still finds newly added files because it looks for the next unchecked path on every
        // turn.
        if (checking) return;
        checking = true;
        var tools = Tools.Find();
        // Without build tools nothing is checked, and every chip stays on Checking.
        while (tools != null)
        {
            var dump = dumps.FirstOrDefault(d => !checks.ContainsKey(d.Path));
            if (dump == null) break;
            // The null entry marks the check as running: the chip reads Checking, and this loop
            // does not pick the file again.
            checks[dump.Path] = null;
            FillDumps();
            // The tools check the one file, with the workspace passed as --work; the result pairs
            // ok with a reason.
            var result = await Runner.Check(tools, new[] { "--check", "--nup", dump.Path, "--work", Storage.Work });
            checks[dump.Path] = result;
            // A reason mentioning antivirus ends the loop and opens the problem page in its repair
            // form; checking is cleared first so a later call can start again.
            if (!result.ok && result.reason.Contains("antivirus", StringComparison.OrdinalIgnoreCase))
            {
                // The tools themselves are gone: nothing else can be checked either.
                checking = false;
                ShowProblem(result.reason, true);
                return;
            }
            // The first file that passes becomes the choice, unless something is chosen already or
            // folders are the source.
            if (chosenNup == null && romfs == null && result.ok) chosenNup = dump.Path;
            FillDumps();
            Refresh();
        }
        // With tools present and still nothing chosen, the first listed file is chosen even if its
        // check failed, so the list shows a selection; SourceReady still keeps the build button
        // off for it.
        if (chosenNup == null && romfs == null && dumps.Count > 0 && tools != null)
        {
            chosenNup = dumps[0].Path;
            FillDumps();
        }
        checking = false;
        Refresh();
    }

    // --- file or folders, the destination ---
    void Choose(string path)
    {
        // A row click counts as a deliberate pick: the installed game no longer decides the mode,
        // and folders stop being the source.
        sourcePicked = true;
        chosenNup = path;
        romfs = exefs = null;
        if (foldersNoteBlock != null) DumpList.Children.Remove(foldersNoteBlock);
        foldersNoteBlock = null;
        Refresh();
    }

    void AddDump(string path, string where)
    {
        // Compares full paths without case, so a file added twice appears once and just becomes
        // the choice again.
        var info = new FileInfo(path);
        if (dumps.All(d => !string.Equals(d.Path, info.FullName, StringComparison.OrdinalIgnoreCase)))
            dumps.Insert(0, new Dump(info.FullName, where, info.Length, info.LastWriteTime));
        sourcePicked = true;
        chosenNup = info.FullName;
        romfs = exefs = null;
        FillDumps();
        // CheckAll checks the new file right away, or the loop already running picks it up.
        CheckAll();
        Refresh();
    }

    /// <summary>
    /// True with both folders set, or with a chosen .nup whose check passed; a chosen file that is
    /// still being checked (null entry) or that failed gives false.
    /// </summary>
    bool SourceReady => (romfs != null && exefs != null) || (chosenNup != null && checks.TryGetValue(chosenNup, out var ok) && ok is { ok: true });

    void PathsChanged(object sender, RoutedEventArgs e) => Refresh();

    void Refresh()
    {
        // Sets the button from the source and path first; RefreshMode, called last, may then turn
        // it on for modes that need no source.
        if (BuildButton == null) return;
        BuildButton.IsEnabled = SourceReady && OutPath.Text.Length > 2;
        ShowWork();
        try
        {
            // Free space on the install path's drive; 30 GiB free, for example, is under the 45
            // GiB mark and turns the line to the warning colour. An empty or malformed path lands
            // in the catch.
            var drive = Path.GetPathRoot(Path.GetFullPath(OutPath.Text))!;
            var free = new DriveInfo(drive).AvailableFreeSpace;
            var driveName = drive.TrimEnd('\\');
            SpaceText.Text = SetupFormat("{0:0.#} GiB frei auf {1}. Richtwert 45 GiB.",
                                         "{0:0.#} GiB free on {1}. Allow 45 GiB for setup.",
                                         free / 1073741824.0, driveName);
            SpaceText.Foreground = (Brush)FindResource(free >= NeededBytes ? "InkSoft" : "Warn");
        }
        catch (Exception) { SpaceText.Text = SetupText("Speicherplatz am Ziel nicht ermittelbar.",
                                                      "Destination space unavailable."); }
        RefreshMode();
    }

    void Dropped(object sender, DragEventArgs e)
    {
        // Drops are ignored while a run is going.
        if (runner != null || e.Data.GetData(DataFormats.FileDrop) is not string[] items || items.Length == 0) return;
        // Items are handled in turn, so the last usable one ends up as the source.
        foreach (var item in items)
        {
            // .nup files are added and checked, a folder holding both romfs and exefs becomes the
            // folder source, and anything else is skipped.
            if (item.EndsWith(".nup", StringComparison.OrdinalIgnoreCase) && File.Exists(item))
                AddDump(item, "Dropped");
            else if (Directory.Exists(Path.Combine(item, "romfs")) && Directory.Exists(Path.Combine(item, "exefs")))
                UseFolders(Path.Combine(item, "romfs"), Path.Combine(item, "exefs"));
        }
    }

    void BrowseNup(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = SetupText("Spieldatei (*.nup)|*.nup", "Game file (*.nup)|*.nup"),
            Title = SetupText("Deine .nup auswählen", "Choose your .nup")
        };
        if (dialog.ShowDialog(this) == true) AddDump(dialog.FileName, "Chosen");
    }

    void BrowseFolders(object sender, RoutedEventArgs e)
    {
        var folder = PickFolder("Choose the folder with romfs and exefs (or the romfs folder)");
        if (folder == null) return;
        // A folder containing both subfolders is enough; otherwise the pick is taken as the romfs
        // folder and a second dialog asks for exefs.
        if (Directory.Exists(Path.Combine(folder, "romfs")) && Directory.Exists(Path.Combine(folder, "exefs")))
        {
            UseFolders(Path.Combine(folder, "romfs"), Path.Combine(folder, "exefs"));
            return;
        }
        var exe = PickFolder("Now choose the exefs folder");
        if (exe != null) UseFolders(folder, exe);
    }

    void UseFolders(string r, string x)
    {
        // An exefs folder without a file named main is refused, and the current source stays.
        if (!File.Exists(Path.Combine(x, "main")))
        {
            MessageBox.Show(this, "That exefs folder has no file named main.", "KAIROS");
            return;
        }
        sourcePicked = true;
        romfs = r;
        exefs = x;
        chosenNup = null;
        foldersNote = "Using the folders " + r + " and " + x;
        FillDumps();
        Refresh();
    }

    // --- destination ---
    static string? PickFolder(string title)
    {
        var dialog = new Microsoft.Win32.OpenFolderDialog { Title = title };
        // Null when the dialog is cancelled.
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    void BrowseOut(object sender, RoutedEventArgs e)
    {
        // A cancelled dialog keeps the current path; a new one triggers Refresh through
        // TextChanged.
        OutPath.Text = PickFolder(SetupText("Spielordner auswählen", "Choose the game folder")) ?? OutPath.Text;
    }

    void BrowseWork(object sender, RoutedEventArgs e)
    {
        var folder = PickFolder(SetupText("Arbeitsordner auswählen", "Choose the build workspace"));
        if (folder == null) return;
        ChangeWork(folder);
    }

    void ResetWork(object sender, RoutedEventArgs e)
    {
        ChangeWork(null);
    }

    void ChangeWork(string? picked)
    {
        // Null means back to the automatic workspace. If the move fails, the message is shown, and
        // Refresh then shows whichever workspace is in force.
        try { Storage.MoveWork(picked); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show(this, "KAIROS cannot keep its build files there: " + ex.Message, "KAIROS");
        }
        Refresh();
    }

    void ShowWork()
    {
        // Returns early until the workspace note exists.
        if (WorkNote == null) return;
        var folder = Storage.Work;
        WorkReset.Visibility = Storage.WorkIsManual ? Visibility.Visible : Visibility.Collapsed;
        WorkNote.Text = SetupFormat("Arbeitsordner {0}. Plane etwa 4 GiB für Build-Dateien ein.",
                                    "Workspace {0}. Allow about 4 GiB for build files.", folder);
        WorkNote.Foreground = (Brush)FindResource("InkSoft");

        try
        {
            var drive = Path.GetPathRoot(Path.GetFullPath(folder))!;
            var free = new DriveInfo(drive).AvailableFreeSpace;
            var driveName = drive.TrimEnd('\\');
            AboutText.Text = SetupFormat("Build-Dateien auf {0}. {1:0.#} GiB frei.",
                                         "Build workspace on {0} with {1:0.#} GiB free.",
                                         driveName, free / 1073741824.0);
            // Under 4 GiB free on the workspace drive, the note turns red and names the free
            // amount.
            if (free < Storage.BuildFilesBytes)
            {
                WorkNote.Text += SetupText($" Auf {driveName} sind {Storage.Gb(free)} frei.",
                                           $" {driveName} has {Storage.Gb(free)} free.");
                WorkNote.Foreground = (Brush)FindResource("Bad");
            }
        }
        catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException)
        {
            AboutText.Text = SetupText("Freier Platz im Arbeitsordner unbekannt.",
                                       "Free workspace space unavailable.");
        }
    }

    void LanguageChanged(object sender, SelectionChangedEventArgs e)
    {
        // Only the game-language strings on the build, ready and problem pages change here; the
        // setup pages follow the setup locale.
        if (LanguageBox.SelectedItem is not Language l) return;
        lang = l;
        CancelButton.Content = T(S.Cancel);
        BackButton.Content = T(S.Back);
        OpenButton.Content = T(S.OpenFolder);
        PlayText.Text = T(S.Play);
        // The log toggle keeps its state and only gets the matching text.
        ShowLog.Content = T(ShowLog.IsChecked == true ? S.HideDetails : S.ShowDetails);
    }

    // --- build and follow ---

    /// <summary>The main button: what it does depends on the screen's mode.</summary>
    async void StartBuild(object sender, RoutedEventArgs e)
    {
        // Each mode other than Build does its own work and returns; only Build falls through to
        // the fresh build below.
        switch (mode)
        {
            case Mode.UpdateGame:
                // The ticks are saved and handed over through PendingDlss and PendingFsr, which
                // UpdateBuild reads and clears.
                SaveSettings();
                PendingDlss = DlssTick.IsChecked == true;
                PendingFsr = FsrTick.IsChecked == true;
                Updater.UpdateFolder(this, OutPath.Text, updateTarget, false);
                return;
            case Mode.Rebuild:
                SaveSettings();
                var toolsForRebuild = Tools.Find();
                // Without tools, the problem page opens in its repair form, unless a local build
                // profile overrides that in ShowProblem.
                if (toolsForRebuild == null) { ShowProblem("The build tools are not in HeyListen's folder.", true); return; }
                PendingDlss = DlssTick.IsChecked == true;
                PendingFsr = FsrTick.IsChecked == true;
                // A rebuild uses the update screen but skips the download and goes straight to
                // UpdateBuild on the installed folder.
                BeginUpdate(OutPath.Text, null);
                VersionChip.Visibility = Visibility.Collapsed;
                BuildTitle.Text = "Building your game again";
                UpdateBuild(toolsForRebuild, OutPath.Text);
                return;
            case Mode.FetchFsr:
                SaveSettings();
                var toolsForFsr = Tools.Find();
                if (toolsForFsr == null) { ShowProblem("The build tools are not in HeyListen's folder.", true); return; }
                BeginUpdate(OutPath.Text, null);
                VersionChip.Visibility = Visibility.Collapsed;
                BuildTitle.Text = "Getting AMD's frame generation file";
                // Fetches only the FSR runtime into the game folder, keeping the update screen's
                // rows.
                Run(toolsForFsr, new() { "--fsr-runtime-only", "--fetch-fsr-runtime", "--accept-amd-license", "--out", OutPath.Text },
                    keepRows: true);
                return;
            case Mode.UpToDate:
                // Up to date means the main button just plays the installed game.
                finished = OutPath.Text;
                Play(sender, e);
                return;
            case Mode.UpdateBuilder:
                SaveSettings();
                BuildButton.IsEnabled = false;
                BuildButton.Content = "Getting the new builder…";
                try
                {
                    // The updater fetches and runs the newest setup; a failure shows its message
                    // and restores the mode's button.
                    await Updater.RunLatestSetup(this, Array.Empty<string>());
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, ex.Message + " You can also download HeyListenBuilder.exe from the releases page.", "KAIROS");
                    RefreshMode();
                }
                return;
        }
        SaveSettings();
        var tools = Tools.Find();
        if (tools == null) { ShowProblem("The build tools are not in HeyListen's folder.", true); return; }
        var args = new List<string>();
        // Folders win over a .nup, and with neither nothing starts.
        if (romfs != null && exefs != null) args.AddRange(new[] { "--romfs", romfs, "--exefs", exefs });
        else if (chosenNup != null) args.AddRange(new[] { "--nup", chosenNup });
        else return;
        // For example, a .nup, FSR ticked and code mods off give --nup path --out folder
        // --language code, then the three FSR arguments, then --code-mods off. ShaderStep.Args
        // then adjusts the list for prepareNow, and Run adds --work and any DLSS arguments.
        args.AddRange(new[] { "--out", OutPath.Text, "--language", lang.Code });
        if (FsrTick.IsChecked == true) args.AddRange(FsrArgs);
        prepareNow = PrepareTick.IsChecked == true;
        args.AddRange(new[] { "--code-mods", CodeModsTick.IsChecked == true ? "on" : "off" });
        Run(tools, ShaderStep.Args(args, prepareNow), dlss: DlssTick.IsChecked == true);
    }

    /// <summary>Ticking FSR 4 asks for AMD's license first; without a yes the tick goes.</summary>
    void FsrChanged(object sender, RoutedEventArgs e)
    {
        // Click fires only for the player's own clicks, not when ApplySettings sets the tick, so
        // restored ticks do not ask again.
        if (FsrTick.IsChecked == true && MessageBox.Show(this, FsrLicense, "AMD FSR 4",
                                    MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            FsrTick.IsChecked = false;
        // The answer is saved at once and the mode is recomputed, since an FSR change can turn an
        // installed game into Rebuild or FetchFsr.
        SaveSettings();
        RefreshMode();
    }

    void CodeModsChanged(object sender, RoutedEventArgs e)
    {
        SaveSettings();
    }

    async void CodeModsList(object sender, RoutedEventArgs e)
    {
        var tools = Tools.Find();
        if (tools == null) { MessageBox.Show(this, "The build tools are not in HeyListen's folder.", "KAIROS"); return; }
        // Lists the patches the tools find for the current install folder; without tools, only a
        // message appears.
        CodeMods.Show(this, await CodeMods.List(tools, OutPath.Text), OutPath.Text, false);
    }

    /// <summary>From the launcher: rebuild the game with the code mods, or without them.</summary>
    async void LaunchCodeModsClick(object sender, RoutedEventArgs e)
    {
        var tools = Tools.Find();
        if (tools == null) { MessageBox.Show(this, "The build tools are not in HeyListen's folder.", "KAIROS"); return; }
        var mods = await CodeMods.List(tools, launchFolder);
        var choice = CodeMods.Show(this, mods, launchFolder, true);
        // A cancelled dialog, or a choice not to build, does nothing; otherwise the code mods
        // choice picks on or off for the rebuild.
        if (choice is not { } c || !c.Build) return;
        BeginUpdate(launchFolder, null);
        VersionChip.Visibility = Visibility.Collapsed;
        BuildTitle.Text = c.CodeMods ? "Rebuilding with code mods" : "Rebuilding without code mods";
        UpdateBuild(tools, launchFolder, c.CodeMods ? "on" : "off");
    }

    /// <summary>Ticking DLSS asks for NVIDIA's license first; without a yes the tick goes.</summary>
    void DlssChanged(object sender, RoutedEventArgs e)
    {
        // Same pattern as FsrChanged; the mode refresh lets a DLSS change turn an installed game
        // into Rebuild.
        if (DlssTick.IsChecked == true && MessageBox.Show(this, DlssLicense, "NVIDIA DLSS",
                                    MessageBoxButton.YesNo, MessageBoxImage.Information) != MessageBoxResult.Yes)
            DlssTick.IsChecked = false;
        SaveSettings();
        RefreshMode();
    }

    void MakeRows(bool update, bool shaders)
    {
        // Only an update has a download row, and only a build with shader preparation its row.
        StageList.Children.Clear();
        rows.Clear();
        Weight = shaders ? WithShaders : WithoutShaders;
        // A fresh build with shaders gets read, lift, compile, finish and shaders, numbered 1 to
        // 5; an update without shaders gets download, read, lift, compile and finish.
        var stages = Stages.Where(s => (update || s.id != "download") && (shaders || s.id != "shaders")).ToList();
        for (var i = 0; i < stages.Count; i++)
        {
            // Updates use the second set of titles, and the last row is told it is last.
            var row = new StepRow(i + 1, update ? stages[i].doneTitle : stages[i].title, i == stages.Count - 1);
            rows[stages[i].id] = row;
            StageList.Children.Add(row.Root);
        }
        // Every update has a read row, so this lookup always finds one.
        if (update) rows["read"].Small("Your game files are kept: the .nup isn't needed");
    }

    void Run(Tools tools, List<string> args, bool keepRows = false, bool dlss = false)
    {
        int? workers;
        try
        {
            // An invalid worker pick throws ArgumentException; its message is shown and nothing
            // else changes.
            workers = BuildWorkers.Selected(WorkerBox.SelectedItem) ?? SetupHardware.WorkerOverride();
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(this, ex.Message, "KAIROS"); return;
        }
        // A fresh build clears updating and draws its own rows and ring; updates and rebuilds keep
        // the rows BeginUpdate drew.
        if (!keepRows)
        {
            updating = false;
            MakeRows(false, prepareNow);
            SetStep(1);
            BuildTitle.Text = "Building your game";
            UpdateBar.Visibility = Visibility.Collapsed;
            RingBox.Visibility = Visibility.Visible;
        }
        // Every per-run counter goes back to its start value, so figures from an earlier run
        // cannot leak into this run's estimates or ready note.
        log.Clear(); Log.Clear(); current = null; finished = ""; compiled = 0;
        filesDone = filesOf = 0; filesChanged = -1; filesCompiled = 0; compileEta = -1; thisCompile = 0;
        previousTotal = -1; shadersBegan = false; shadersLater = null; builtIn = null;
        ShowPage(BuildPage);
        CancelButton.Visibility = Visibility.Visible;
        // An update starts at the read stage's start (0.04), as its download is already done.
        SetProgress(updating ? Weight["read"].start : 0);
        // Tick is called at once, so the note is filled before the first second passes.
        elapsed.Restart(); compileClock.Reset(); shadersClock.Reset(); shadersFraction = -1; clock.Start(); Tick();

        // --work is added only when missing, and the DLSS fetch and acceptance arguments only
        // once.
        if (!args.Contains("--work")) args.AddRange(new[] { "--work", Storage.Work });
        if (dlss && !args.Contains("--fetch-ngx-sdk"))
            args.AddRange(new[] { "--fetch-ngx-sdk", "--accept-nvidia-license" });
        // The SDK folders are handed to the runner only for the options in use.
        runner = new Runner(tools, args, workers, dlss ? Storage.NgxSdk : null,
                            args.Contains("--fetch-fsr-runtime") ? Storage.FfxSdk : null);
        // Each line and the end are queued onto the UI thread with BeginInvoke, which keeps their
        // order; both handlers are attached before Start, so no early line is missed.
        runner.Line += line => Dispatcher.BeginInvoke(() => Line(line));
        runner.Finished += failure => Dispatcher.BeginInvoke(() => Ended(failure));
        runner.Start();
    }

    void Line(string line)
    {
        // A stage line closes the previous row, begins the new one, restarts the matching clock
        // and moves the bar to the stage's start. An id without a row or weight still becomes
        // current.
        if (line.StartsWith("@@stage "))
        {
            var next = line.Split(' ')[1];
            if (current != null && rows.TryGetValue(current, out var done)) done.Done();
            current = next;
            if (rows.TryGetValue(next, out var row)) row.Begin();
            if (next == "compile") compileClock.Restart();
            if (next == "shaders")
            {
                shadersBegan = true;
                shadersClock.Restart();
                shadersFraction = -1;
            }
            if (Weight.TryGetValue(next, out var w)) SetProgress(w.start);
            return;
        }

        if (line.StartsWith("@@progress "))
        {
            if (double.TryParse(line[11..], NumberStyles.Float, CultureInfo.InvariantCulture, out var f)
                && current != null && Weight.TryGetValue(current, out var stage))
            {
                if (current == "compile") compiled = f;
                else if (current == "shaders") shadersFraction = f;
                // Progress is a fraction of the current stage, read with the invariant culture:
                // 0.5 during compile with shaders gives 0.22 + 0.68 × 0.5 = 0.56. The raw fraction
                // is also kept for compile and shaders, for the time estimates.
                SetProgress(stage.start + stage.span * Math.Clamp(f, 0.0, 1.0));
            }
            return;
        }

        // What the build reports about itself: which files change, its own estimate, how long it took.
        if (line.StartsWith("@@plan ") || line.StartsWith("@@file ") || line.StartsWith("@@eta ")
            || line.StartsWith("@@times "))
        {
            // These markers go to Number and are not logged.
            Number(line);
            return;
        }

        // @@done carries the finished game folder, which Ended takes as success.
        if (line.StartsWith("@@done ")) finished = line[7..];
        else
        {
            // Any other line may be a shader deferral reason, the summary giving the file total,
            // or a per-file line; a reason is kept for the ready page.
            var why = ShaderStep.Reason(line);
            if (why != null) shadersLater = why;
            else
            {
                var m = FilesLine.Match(line);
                if (m.Success) filesOf = int.Parse(m.Groups[1].Value);
                else if (FileLine.IsMatch(line)) filesDone++;
            }
        }
        // The plain count shows only until a @@plan arrives; after that ChangedFiles owns the
        // compile note.
        if (current == "compile" && filesChanged < 0 && filesOf > 0 && rows.TryGetValue("compile", out var r))
            r.Small($"{filesDone} of {filesOf} files");
        // Every non-marker line, @@done included, reaches the log.
        AddLog(line);
    }

    /// <summary>The figures the build reports about itself.</summary>
    void Number(string line)
    {
        var words = line.Split(' ');
        switch (words[0])
        {
            // @@plan changed total: @@plan 12 516, for example, means 12 of 516 files need
            // compiling, and it resets the compiled count.
            case "@@plan" when words.Length == 3 && int.TryParse(words[1], out var total)
                && int.TryParse(words[2], out var all):
                filesChanged = total; filesOf = all; filesCompiled = 0;
                ChangedFiles();
                return;
            // Only four-word @@file lines ending in new or again count as compiled.
            case "@@file" when words.Length == 4 && (words[3] == "new" || words[3] == "again"):
                filesCompiled++;
                ChangedFiles();
                return;
            // From the first @@eta on, its seconds replace the elapsed-based estimate in Tick.
            case "@@eta" when words.Length == 2 && double.TryParse(words[1],
                 NumberStyles.Float, CultureInfo.InvariantCulture, out var left):
                compileEta = left;
                return;
            // In @@times the second word is ignored, the third is this run's compile seconds and
            // the fourth the previous total. A word that does not parse leaves 0, which hides that
            // figure on the ready page.
            case "@@times" when words.Length == 4:
                builtIn = elapsed.Elapsed;
                long.TryParse(words[2], out thisCompile);
                long.TryParse(words[3], out previousTotal);
                return;
        }
    }

    void ChangedFiles()
    {
        // Examples: a plan of 0 shows Everything is already built; 3 compiled in a plan of 12 out
        // of 516 shows 3 of 12 changed files; a plan covering all 516 shows 3 of 516 files.
        if (filesChanged < 0 || !rows.TryGetValue("compile", out var row)) return;
        row.Small(filesChanged == 0 ? "Everything is already built"
            : filesChanged >= filesOf ? $"{filesCompiled} of {filesChanged} files"
            : $"{filesCompiled} of {filesChanged} changed files");
    }

    // Keeps the log text bounded: once it grows large, only its newest part is kept.
    void AddLog(string line)
    {
        log.AppendLine(line);
        // At 600,001 characters, for example, the oldest 200,001 are dropped, leaving the newest
        // 400,000.
        if (log.Length > 600_000) log.Remove(0, log.Length - 400_000);
        // The log box is appended live only while it shows; LogToggled copies the whole buffer
        // when it opens.
        if (Log.Visibility == Visibility.Visible) { Log.AppendText(line + "\n"); Log.ScrollToEnd(); }
    }

    void SetProgress(double f)
    {
        f = Math.Clamp(f, 0, 1);
        // The percentage is truncated, e.g. 0.567 shows 56%.
        RingText.Text = $"{(int)(f * 100)}%";
        UpdateBar.Value = f;
        // At 0.999 and above a full circle is drawn, since an arc whose end meets its start would
        // draw nothing.
        if (f >= 0.999) { RingArc.Data = new EllipseGeometry(new Point(60, 60), 55, 55); return; }
        // The arc starts at the top of the 55-pixel circle centred at (60,60) and runs clockwise,
        // so 0.25 gives an angle of π/2 and an end at (115,60). Past 0.5 the large-arc flag is
        // set, so the long way round is drawn.
        var angle = f * 2 * Math.PI;
        var end = new Point(60 + 55 * Math.Sin(angle), 60 - 55 * Math.Cos(angle));
        var figure = new PathFigure { StartPoint = new Point(60, 5), IsClosed = false };
        figure.Segments.Add(new ArcSegment(end, new Size(55, 55), 0, f > 0.5, SweepDirection.Clockwise, true));
        // Below 0.002 no arc is drawn at all.
        RingArc.Data = f < 0.002 ? null : new PathGeometry(new[] { figure });
    }

    void Tick()
    {
        // Rows tick even with no run going; the note is refreshed only while a runner exists.
        foreach (var r in rows.Values) r.Tick();
        if (runner == null) return;
        // Updates end the note by saying the current game stays as it is; fresh builds say the PC
        // stays usable.
        var tail = updating ? ". Your current game stays as it is until the new one is complete." : " · your PC stays usable";
        if (current == "compile")
        {
            // The tools' own estimate wins. Otherwise, past 3% done, it is elapsed ÷ done × (1 −
            // done) plus a minute: 600 s at 25% gives 1800 + 60 = 1860 s, shown as About 31
            // minutes left. Before that it reads Estimating.
            var left = compileEta >= 0 ? TimeLeft(compileEta)
                : compiled > 0.03 ? TimeLeft(compileClock.Elapsed.TotalSeconds / compiled * (1 - compiled) + 60)
                : "Estimating…";
            // Compile time so far shows as m:ss; outside compile, the shader stage gets
            // ShaderStep's note and other stages a general one.
            BuildNote.Text = $"Compiling {Clock(compileClock.Elapsed)} · {left}{tail}";
        }
        else if (current == "shaders" && shadersClock.IsRunning)
            BuildNote.Text = ShaderStep.Note(shadersClock.Elapsed.TotalSeconds, shadersFraction, tail);
        else
            BuildNote.Text = (updating ? "Working…" : "Usually about 45 minutes") + tail;
    }

    /// <summary>
    /// Minutes and zero-padded seconds, e.g. 125 seconds gives 2:05; minutes keep counting past an
    /// hour.
    /// </summary>
    static string Clock(TimeSpan t) => $"{(int)t.TotalMinutes}:{t.Seconds:00}";

    /// <summary>
    /// Examples: 30 s gives less than a minute, 60 s about a minute, 2000 s rounds to 33 minutes,
    /// and 4000 s rounds to 67 minutes, shown as 1 h 7 min.
    /// </summary>
    static string TimeLeft(double seconds)
    {
        if (seconds < 45) return "Less than a minute left";
        if (seconds < 90) return "About a minute left";
        var minutes = (int)Math.Round(seconds / 60);
        return minutes < 60 ? $"About {minutes} minutes left" : $"About {minutes / 60} h {minutes % 60} min left";
    }

    void Ended(string? failure)
    {
        // Stops the clocks and clears runner first, so the mode can be recomputed and drops are
        // accepted again.
        clock.Stop();
        elapsed.Stop();
        runner = null;
        // A reported game folder means success, whatever the failure text says.
        if (finished.Length > 0)
        {
            // Every row closes as done, except shaders, which ShaderStep.Skipped may mark as
            // skipped with its reason.
            foreach (var (id, row) in rows)
                if (id != "shaders") row.Done();
                else
                {
                    var why = ShaderStep.Skipped(shadersBegan, shadersLater);
                    if (why != null) { row.Skipped(); row.Small(why); }
                    else row.Done();
                }
            SetProgress(1);
            ShowReady();
        }
        else if (failure == "cancelled")
        {
            // A cancel goes back to the files page with nothing else shown.
            SetStep(0);
            ShowPage(FilesPage);
        }
        else
        {
            // Any other end marks the running row as stopped and opens the problem page, in its
            // repair form when the failure mentions antivirus; with no text at all, a general
            // message is shown.
            if (current != null && rows.TryGetValue(current, out var r)) r.Stopped();
            ShowProblem(failure ?? "The build tools stopped without saying why.",
                failure?.Contains("antivirus", StringComparison.OrdinalIgnoreCase) == true);
        }
    }

    void LogToggled(object sender, RoutedEventArgs e)
    {
        // The log box and the stage card share one grid cell, so showing one hides the other.
        var show = ShowLog.IsChecked == true;
        Log.Visibility = show ? Visibility.Visible : Visibility.Collapsed;
        StepCard.Visibility = show ? Visibility.Collapsed : Visibility.Visible;
        ShowLog.Content = T(show ? S.HideDetails : S.ShowDetails);
        if (show) { Log.Text = log.ToString(); Log.ScrollToEnd(); }
    }

    /// <summary>Stops the download or the build that is running.</summary>
    void CancelBuild(object sender, RoutedEventArgs e) { download?.Cancel(); runner?.Cancel(); }

    void ShowReady()
    {
        SetStep(2);
        ReadyTitle.Text = updating ? "Your game is updated" : "Your game is ready";
        // For example, 47 minutes overall, a 2280 s compile and a previous total of 3000 s give
        // Built in 47 minutes (compiled in 38 minutes) · last time 50 minutes (3 minutes faster) ·
        // folder.
        var compiled = thisCompile > 0 ? " (compiled in " + Span(TimeSpan.FromSeconds(thisCompile)) + ")" : "";
        ReadyNote.Text = $"{(updating ? "Updated" : "Built")} in {Span(elapsed.Elapsed)}{compiled}{Against(builtIn ?? elapsed.Elapsed)} · {finished}";
        // A new build makes the shortcuts as ticked; an update keeps the ones that are there
        // and points them at the folder again.
        if (!updating && Environment.GetEnvironmentVariable("HOOKSHOT_UI_PREVIEW") == null)
            Finder.Shortcuts(finished, DesktopTick.IsChecked == true, StartTick.IsChecked == true);
        else if (updating && Environment.GetEnvironmentVariable("HOOKSHOT_UI_PREVIEW") == null)
        {
            // An update first reads the ticks from the shortcuts actually present, then points
            // them at the folder again.
            DesktopTick.IsChecked = File.Exists(Finder.DesktopLink);
            StartTick.IsChecked = File.Exists(Finder.StartLink);
            Finder.RefreshShortcuts(finished);
        }
        // A shortcut failure only reaches the log.
        if (Finder.ShortcutError != null) AddLog("shortcut not made: " + Finder.ShortcutError);
        ShowPage(ReadyPage);
        // Clean-up of the build files runs in the background after the page shows and is not
        // awaited.
        _ = FreeAfterBuild();
    }

    /// <summary>How much the builder keeps on disk, and how much of it only speeds up the next
    /// update and can be freed.</summary>
    async Task ShowStorageUse()
    {
        // The row stays hidden while measuring, and it stays hidden when the total is under 100
        // MiB.
        StorageRow.Visibility = Visibility.Collapsed;
        var (total, reusable) = await Task.Run(Storage.Measure);
        if (total < 100 * 1048576L) return; // nothing a player would act on
        var where = Storage.WorkChosen ? Storage.Base + " and " + Storage.Work : Storage.Base;
        // The free-up note and button appear only when at least 100 MiB is reusable.
        StorageNote.Text = reusable >= 100 * 1048576L
            ? $"HeyListen Builder keeps {Storage.Gb(total)} on this PC ({where}). {Storage.Gb(reusable)} of it only makes the next "
              + "update quicker and can be freed: your game keeps playing, and the next update then takes about as long as this build."
            : $"HeyListen Builder keeps {Storage.Gb(total)} on this PC ({where}): the builder itself.";
        FreeButton.Visibility = reusable >= 100 * 1048576L ? Visibility.Visible : Visibility.Collapsed;
        // Re-enables the button that FreeSpace disabled.
        FreeButton.IsEnabled = true;
        FreeButton.Content = "Free up space";
        StorageRow.Visibility = Visibility.Visible;
    }

    /// <summary>After a build, its build folders go unless the settings say to keep them.</summary>
    async Task FreeAfterBuild()
    {
        if (!Storage.KeepBuildFiles)
        {
            var left = await Task.Run(() => Storage.Free(afterBuild: true));
            // Storage.Free returns the bytes it could not delete; 100 MiB or more of them is
            // logged.
            if (left >= 100 * 1048576L)
                AddLog("build files: " + Storage.Gb(left) + " could not be deleted (a file in use); they go after the next build");
        }
        await ShowStorageUse();
    }

    async void FreeSpace(object sender, RoutedEventArgs e)
    {
        FreeButton.IsEnabled = false;
        FreeButton.Content = "Freeing…";
        // Frees everything reusable, not only the build folders, then measures again. The leftover
        // note is appended after ShowStorageUse has rewritten the text, so it stays.
        var left = await Task.Run(() => Storage.Free(afterBuild: false));
        await ShowStorageUse();
        if (left >= 100 * 1048576L)
            StorageNote.Text += " (" + Storage.Gb(left) + " could not be deleted: a file is in use. Close the game and the builder, and delete the folder's contents by hand.)";
    }

    /// <summary>
    /// The path is quoted so a folder with spaces reaches explorer whole; explorer opens the chosen
    /// workspace if there is one, else the base folder.
    /// </summary>
    void ShowStorage(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + (Storage.WorkChosen ? Storage.Work : Storage.Base) + "\"") { UseShellExecute = true });

    /// <summary>Creates or removes the shortcuts as the ticks say.</summary>
    void ShortcutsChanged(object sender, RoutedEventArgs e)
    {
        // Before a finished build there is no folder to point at, so the ticks take effect only on
        // the ready page.
        if (finished.Length > 0)
            Finder.Shortcuts(finished, DesktopTick.IsChecked == true, StartTick.IsChecked == true);
    }

    /// <summary>
    /// Examples: 3725 s gives 1 h 2 min, 300 s gives 5 minutes and 45 s gives 45 seconds.
    /// </summary>
    static string Span(TimeSpan t) =>
        t.TotalHours >= 1 ? $"{(int)t.TotalHours} h {t.Minutes} min"
        : t.TotalMinutes >= 1 ? $"{(int)t.TotalMinutes} minutes" : $"{t.Seconds} seconds";

    /// <summary>A comparison with the previous build, only when the build reported one.</summary>
    string Against(TimeSpan now)
    {
        // 0 or -1 (not reported, or not parsed) gives no comparison.
        if (previousTotal <= 0) return "";
        var before = TimeSpan.FromSeconds(previousTotal);
        // A positive delta means faster than before, and within 30 seconds either way it counts as
        // about the same; 2400 s before and 2700 s now give last time 40 minutes (5 minutes
        // slower).
        var delta = before.TotalSeconds - now.TotalSeconds;
        var how = Math.Abs(delta) < 30 ? "about the same" : delta > 0 ? Span(TimeSpan.FromSeconds(delta)) + " faster" : Span(TimeSpan.FromSeconds(-delta)) + " slower";
        return $" · last time {Span(before)} ({how})";
    }

    /// <summary>Importing and exporting saves, from the ready screen and from the launcher.</summary>
    void ImportSavesDone(object sender, RoutedEventArgs e) => Saves.Run(this, finished, true);
    void ExportSavesDone(object sender, RoutedEventArgs e) => Saves.Run(this, finished, false);
    /// <summary>
    /// The launcher's pair acts on the launcher's folder instead of the built one; the flag picks
    /// import or export.
    /// </summary>
    void ImportSavesLaunch(object sender, RoutedEventArgs e) => Saves.Run(this, launchFolder, true);
    void ExportSavesLaunch(object sender, RoutedEventArgs e) => Saves.Run(this, launchFolder, false);

    /// <summary>
    /// Opens the folder the tools reported, quoted for explorer.
    /// </summary>
    void OpenFolder(object sender, RoutedEventArgs e)
        => Process.Start(new ProcessStartInfo("explorer.exe", "\"" + finished + "\"") { UseShellExecute = true });

    /// <summary>Starts the game and minimizes the builder.</summary>
    void Play(object sender, RoutedEventArgs e)
    {
        // Used by the ready page, and by the main button in up-to-date mode, which first sets
        // finished to the install folder.
        StartGame(finished);
        WindowState = WindowState.Minimized;
    }

    // --- problems: what failed, and what to do about it ---
    void ShowProblem(string why, bool tools)
    {
        // The failure and its kind are kept for the report before the page is built.
        lastFailure = why;
        problemIsTools = tools;
        ProblemSteps.Children.Clear();
        // The subtitle depends on whether an update was running.
        ProblemSub.Text = updating ? "Your current game is unchanged and still plays." : "Nothing was changed in your game folder.";
        // With a local build profile the repair form is never shown, and the failure text shows as
        // it is.
        if (BuildProfile.Local != null) tools = false;
        if (tools)
        {
            ProblemTitle.Text = "The build tools need repairing";
            ProblemHead.Text = "Your antivirus removed part of the build tools";
            ProblemText.Text = why + "\n\nAntivirus programs sometimes flag unsigned developer tools by mistake.";
            // The exclusion step names the builder's folder under the local application data
            // folder.
            var local = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                     "HeyListenBuilder");
            foreach (var (n, line) in new[]
                     {
                         (1, "Open Windows Security → Protection history, and restore the removed files."),
                         (2, "Or add " + local + " to its exclusions."),
                         (3, "Then press Repair: HeyListen downloads the tools again from their official releases and checks each one.")
                     })
                ProblemSteps.Children.Add(new TextBlock
                {
                    Text = $"{n}.  {line}", Style = (Style)FindResource("Note"), FontSize = 14, Margin = new Thickness(0, 6, 0, 0)
                });
        }
        else
        {
            ProblemTitle.Text = updating ? "The update stopped" : "The build stopped";
            ProblemHead.Text = "What went wrong";
            ProblemText.Text = why;
        }
        // Repair is offered only in the repair form.
        RepairButton.Visibility = tools ? Visibility.Visible : Visibility.Collapsed;
        ProblemDetails.Content = "Show details";
        // An update hides the step pill, so the step moves only for a fresh build.
        if (!updating) SetStep(1);
        ShowPage(ProblemPage);
    }

    /// <summary>The last lines the tools printed, shown in place of the steps.</summary>
    void ProblemShowDetails(object sender, RoutedEventArgs e)
    {
        // Replaces the steps with the last 80 lines of the log buffer in a read-only box; the
        // buffer's trimming still applies.
        var lines = log.ToString().Split('\n');
        ProblemSteps.Children.Clear();
        ProblemSteps.Children.Add(new TextBox
        {
            Text = string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 80))), IsReadOnly = true,
            FontFamily = (FontFamily)FindResource("Mono"), FontSize = 11,
            Foreground = (Brush)FindResource("InkSoft"), Background = new SolidColorBrush(Color.FromArgb(51, 0, 0, 0)),
            BorderThickness = new Thickness(0), Padding = new Thickness(8), TextWrapping = TextWrapping.NoWrap,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
        });
    }

    /// <summary>Puts a report on the clipboard: the builder's version and the system, the failure,
    /// and the last lines the tools printed.</summary>
    void CopyForReport(object sender, RoutedEventArgs e)
    {
        var lines = log.ToString().Split('\n');
        // The report has the tools' version, or (source) without tools, the Windows version, the
        // page title with the stored failure, and the last 200 log lines. A clipboard error leaves
        // the button text unchanged.
        var report = $"HeyListen Builder {Tools.Find()?.Version ?? "(source)"} on Windows {Environment.OSVersion.Version}\n"
                   + $"{ProblemTitle.Text}: {lastFailure}\n\n"
                   + string.Join("\n", lines.Skip(Math.Max(0, lines.Length - 200)));
        try { Clipboard.SetText(report); CopyReport.Content = "Copied"; }
        catch (Exception) { }
    }

    /// <summary>
    /// Back to the files page; the source and ticks stay as they were.
    /// </summary>
    void Back(object sender, RoutedEventArgs e) { SetStep(0); ShowPage(FilesPage); }

    /// <summary>Runs the setup program's repair, or opens the releases page when it is not there.</summary>
    void Repair(object sender, RoutedEventArgs e)
    {
        // The setup program under its current name, or under its older one.
        var setup = Path.Combine(AppContext.BaseDirectory, "HeyListenBuilder-Setup.exe");
        if (!File.Exists(setup))
            setup = Path.Combine(AppContext.BaseDirectory, "HookshotBuilder-Setup.exe");
        if (File.Exists(setup))
        {
            // If found, the setup runs with --repair from the builder's folder and the builder
            // exits; if not, the releases page opens in the default browser.
            Process.Start(new ProcessStartInfo(setup, "--repair") { UseShellExecute = false, WorkingDirectory = AppContext.BaseDirectory });
            Application.Current.Shutdown();
        }
        else
            Process.Start(new ProcessStartInfo("https://heylisten.example/releases/latest")
                { UseShellExecute = true });
    }

    // --- updating an existing folder: its own screen, driven by the updater ---
    public void BeginUpdate(string folder, string? tag)
    {
        // Puts the build page into update form: the version chip instead of the steps, a bar
        // instead of the ring, rows with a download stage, and that row started.
        updating = true;
        OutPath.Text = folder;
        finished = "";
        var to = tag ?? "the latest version";
        // The from version is the folder's own, else the build tools' version.
        var from = GameVersion(folder) ?? Tools.Find()?.Version;
        StepPill.Visibility = Visibility.Collapsed;
        VersionChip.Visibility = Visibility.Visible;
        // The chip shows from → to when both are known and differ, e.g. a → b; otherwise only the
        // target, which reads the latest version without a tag.
        VersionChipText.Text = from != null && from != to ? from + " → " + to : to;
        // Shader preparation follows the saved settings, since an update has no setup page ticks
        // to read.
        prepareNow = BuilderSettings.PrepareNow(SettingsPath);
        MakeRows(true, shaders: prepareNow);
        BuildTitle.Text = "Updating your game";
        BuildNote.Text = "Getting the update…";
        RingBox.Visibility = Visibility.Collapsed;
        UpdateBar.Visibility = Visibility.Visible;
        SetProgress(0);
        rows["download"].Begin();
        CancelButton.Visibility = Visibility.Visible;
        ShowPage(BuildPage);
    }

    /// <summary>
    /// Each read makes a new source and keeps it, so CancelBuild reaches the download started with
    /// the latest token.
    /// </summary>
    public CancellationToken DownloadToken => (download = new CancellationTokenSource()).Token;

    public void DownloadProgress(double f)
    {
        rows.GetValueOrDefault("download")?.Small($"{(int)(f * 100)}%");
        // The download fills only its 4% share of the bar: halfway shows 50% on the row and 0.02
        // on the bar.
        SetProgress(Weight["download"].span * f);
    }

    public void Note(string line)
    {
        // Updater messages go to the log and replace the download row's note.
        AddLog(line);
        rows.GetValueOrDefault("download")?.Small(line);
    }

    public void DownloadFailed(string why)
    {
        download = null;
        rows.GetValueOrDefault("download")?.Stopped();
        // ShowProblem runs before the title is set, so the download title replaces the generic
        // update one.
        ShowProblem(why, false);
        ProblemTitle.Text = "The update could not be downloaded";
    }

    internal void UpdateBuild(Tools tools, string folder, string? codeMods = null)
    {
        // Ends the download step: the cancellation source is dropped and the download row closed.
        download = null;
        if (rows.TryGetValue("download", out var row)) { row.Done(); row.Small("Build tools checked"); }
        // The options chosen for this run, else the saved ones when asked for, else what the
        // game folder already has.
        bool? chosenDlss = PendingDlss, chosenFsr = PendingFsr;
        if (chosenDlss == null && UseSavedTicks && BuilderSettings.Load(SettingsPath) is { } last)
            (chosenDlss, chosenFsr) = (last.Dlss, last.Fsr);
        // Cleared at once, so a later update does not reuse this run's choices.
        PendingDlss = PendingFsr = null;
        // With no choice, DLSS stays on only when the game already has it and the SDK license file
        // sits in the SDK folder.
        var dlss = chosenDlss ?? ((GameFeatures.HasDlss(folder) || File.Exists(Path.Combine(folder, "ngx", "nvngx_dlss.dll")))
                                && File.Exists(Path.Combine(Storage.NgxSdk, "LICENSE.txt")));
        var args = new List<string> { "--update", folder };
        // FSR chosen on gives FsrArgs and chosen off gives --no-fsr; with no choice, a game that
        // has the FSR license file keeps FSR by fetching the runtime again.
        if (chosenFsr == true) args.AddRange(FsrArgs);
        else if (chosenFsr == false) args.Add("--no-fsr");
        else if (File.Exists(Path.Combine(folder, "LICENSE-AMD-FSR-SDK.md")))
            args.AddRange(new[] { "--fetch-fsr-runtime", "--accept-amd-license" });
        // Code mods are passed only when the launcher's mods dialog asked for them.
        if (codeMods != null) args.AddRange(new[] { "--code-mods", codeMods });
        // keepRows keeps the update rows and the updating state, and Run does the rest of the
        // setup.
        Run(tools, ShaderStep.Args(args, prepareNow), keepRows: true, dlss: dlss);
    }

    // --- window chrome ---
    void Minimize(object sender, RoutedEventArgs e) => WindowState = WindowState.Minimized;

    void CloseWindow(object sender, RoutedEventArgs e)
    {
        // While a run is going, closing asks first, and a No leaves everything running.
        if (runner != null && MessageBox.Show(this, T(S.CloseQuestion), "KAIROS",
                MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
        // The runner is cancelled before the window closes.
        runner?.Cancel();
        Close();
    }
}
