/*
 * Holds the six interface languages the builder offers and turns English page text into the chosen
 * one. Default picks the first entry whose two-letter language code matches the Windows UI
 * language. For example, de-AT gives de-DE, while pt-BR finds no match and falls back to the first
 * entry, en-US. Text takes two strings: with de-DE it returns the first as given. With fr-FR,
 * es-ES, it-IT or ar it looks the second up in Copy. Any other tag, or a key that is not listed,
 * returns the English unchanged. Culture and RightToLeft are derived from Tag on every read.
 */
namespace HookshotBuilder;

/// <summary>
/// Everything the builder says outside the process output: the language list and a small
/// dictionary for the page text.
/// </summary>
internal sealed record SetupLocale(string Tag, string Name)
{
    /// <summary>
    /// The order here is the order Default searches, and the first entry is its fallback, so moving
    /// en-US changes the starting language when nothing matches. A tag added here also needs an arm
    /// in Text's switch and a slot in Copy's tuple, or Text returns English for it. Copy is filled
    /// with indexer assignments, so a repeated key silently replaces the earlier entry instead of
    /// failing. Its keys are the unformatted English, so text with {0} or {1:0.#} placeholders must
    /// be looked up before the values are filled in.
    /// </summary>
    public static readonly SetupLocale[] Choices =
    [
        new("en-US", "English"),
        new("de-DE", "Deutsch"),
        new("fr-FR", "Fran\u00e7ais"),
        new("es-ES", "Espa\u00f1ol"),
        new("it-IT", "Italiano"),
        new("ar", "\u0627\u0644\u0639\u0631\u0628\u064a\u0629"),
    ];

    /// <summary>
    /// Returning the native name means any list that shows the record through its string form, as
    /// WPF items controls do by default, displays Deutsch or Italiano rather than the record's
    /// generated printout of Tag and Name.
    /// </summary>
    public override string ToString() => Name;
    /// <summary>
    /// Computed anew on each read. GetCultureInfo returns a cached read-only instance and throws
    /// CultureNotFoundException for a tag it does not know. A bad tag in Choices would therefore
    /// surface here, and also inside Default, which reads Culture for each entry until one matches.
    /// </summary>
    public System.Globalization.CultureInfo Culture => System.Globalization.CultureInfo.GetCultureInfo(Tag);
    /// <summary>
    /// Comes from the .NET culture data rather than a list kept here; among the six choices it is
    /// true for ar, so layout direction follows whichever entry is selected.
    /// </summary>
    public bool RightToLeft => Culture.TextInfo.IsRightToLeft;

    /// <summary>The language to start in: the Windows UI language, otherwise English.</summary>
    public static SetupLocale Default() => Choices.FirstOrDefault(l => l.Culture.TwoLetterISOLanguageName
                                                                       == System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName)
                                         ?? Choices[0];

    /// <summary>German stays as it is; the other languages come from <see cref="Copy"/>; a string that is
    /// not listed falls back to its English source, so a missing entry never blanks the page.</summary>
    public string Text(string german, string english) => Tag == "de-DE"
        ? german
        : Copy.TryGetValue(english, out var copy)
            ? Tag switch { "fr-FR" => copy.fr, "es-ES" => copy.es, "it-IT" => copy.it, "ar" => copy.ar, _ => english }
            : english;

    /// <summary>The page copy: the page titles, labels and notes, keyed by their English text.</summary>
    private static readonly System.Collections.Generic.Dictionary<string, (string fr, string es, string it, string ar)> Copy = new()
    {
        ["Set up KAIROS"] = ("Installer KAIROS", "Instalar KAIROS", "Configura KAIROS", "\u0625\u0639\u062f\u0627\u062f KAIROS"),
        ["Choose your own .nup and a destination. KAIROS builds the port here on this PC."]
            = ("Choisissez votre fichier .nup et le dossier où créer KAIROS.", "Selecciona tu archivo .nup y la carpeta de instalación.",
               "Scegli il tuo file .nup e la cartella di installazione.", "\u0627\u062e\u062a\u0631 \u0645\u0644\u0641 .nup \u0627\u0644\u062e\u0627\u0635 \u0628\u0643 \u0648\u0645\u062c\u0644\u062f \u0627\u0644\u062a\u062b\u0628\u064a\u062a."),
        ["Source file"] = ("Fichier source", "Archivo de origen", "File di origine", "\u0627\u0644\u0645\u0644\u0641 \u0627\u0644\u0645\u0635\u062f\u0631"),
        ["Choose .nup"] = ("Choisir un fichier .nup", "Elegir .nup", "Scegli .nup", "\u0627\u062e\u062a\u064a\u0627\u0631 \u0645\u0644\u0641 .nup"),
        ["Drag a file here"] = ("Déposez un fichier ici", "Arrastra un archivo aquí", "Trascina un file qui", "\u0627\u0633\u062d\u0628 \u0627\u0644\u0645\u0644\u0641 \u0625\u0644\u0649 \u0647\u0646\u0627"),
        ["Choose your .nup"] = ("Choisir votre fichier .nup", "Seleccionar tu archivo .nup", "Scegli il tuo file .nup", "\u0627\u062e\u062a\u064a\u0627\u0631 \u0645\u0644\u0641 .nup \u0627\u0644\u062e\u0627\u0635 \u0628\u0643"),
        ["Game file (*.nup)|*.nup"] = ("Fichier du jeu (*.nup)|*.nup", "Archivo del juego (*.nup)|*.nup", "File di gioco (*.nup)|*.nup", "\u0645\u0644\u0641 \u0627\u0644\u0644\u0639\u0628\u0629 (*.nup)|*.nup"),
        ["Select your own .nup to check its version and continue."]
            = ("Choisissez votre fichier .nup pour en vérifier la version.", "Selecciona tu archivo .nup para comprobar la versión.",
               "Scegli il tuo file .nup per verificarne la versione.", "\u0627\u062e\u062a\u0631 \u0645\u0644\u0641 .nup \u0644\u0644\u062a\u062d\u0642\u0642 \u0645\u0646 \u0625\u0635\u062f\u0627\u0631\u0647."),
        ["Install folder"] = ("Dossier d’installation", "Carpeta de instalación", "Cartella di installazione", "\u0645\u062c\u0644\u062f \u0627\u0644\u062a\u062b\u0628\u064a\u062a"),
        ["Choose the game folder"] = ("Choisir le dossier du jeu", "Seleccionar la carpeta del juego", "Scegli la cartella del gioco", "\u0627\u062e\u062a\u064a\u0627\u0631 \u0645\u062c\u0644\u062f \u0627\u0644\u0644\u0639\u0628\u0629"),
        ["Choose the build workspace"] = ("Choisir le dossier de travail", "Seleccionar la carpeta de trabajo", "Scegli la cartella di lavoro", "\u0627\u062e\u062a\u064a\u0627\u0631 \u0645\u062c\u0644\u062f \u0627\u0644\u0639\u0645\u0644"),
        ["Change"] = ("Modifier", "Cambiar", "Modifica", "\u062a\u063a\u064a\u064a\u0631"),

        ["Game language"] = ("Langue du jeu", "Idioma del juego", "Lingua del gioco", "\u0644\u063a\u0629 \u0627\u0644\u0644\u0639\u0628\u0629"),
        ["Build options"] = ("Options de compilation", "Opciones de compilación", "Opzioni di compilazione", "\u062e\u064a\u0627\u0631\u0627\u062a \u0627\u0644\u0628\u0646\u0627\u0621"),
        ["Change workspace"] = ("Changer de dossier de travail", "Cambiar carpeta de trabajo", "Cambia cartella di lavoro", "\u062a\u063a\u064a\u064a\u0631 \u0645\u062c\u0644\u062f \u0627\u0644\u0639\u0645\u0644"),
        ["Use automatic"] = ("Choix automatique", "Elegir automáticamente", "Scelta automatica", "\u0627\u062e\u062a\u064a\u0627\u0631 \u062a\u0644\u0642\u0627\u0626\u064a"),
        ["Parallel compilers"] = ("Compilations simultanées", "Compilaciones simultáneas", "Compilazioni simultanee", "\u0645\u0647\u0627\u0645 \u0627\u0644\u062a\u0631\u062c\u0645\u0629 \u0627\u0644\u0645\u062a\u0648\u0627\u0632\u064a\u0629"),
        ["Prepare shaders during setup"] = ("Préparer les shaders pendant l’installation", "Preparar los shaders durante la instalación", "Prepara gli shader durante l’installazione", "\u062a\u062d\u0636\u064a\u0631 \u0627\u0644\u0645\u0638\u0644\u0644\u0627\u062a \u0623\u062b\u0646\u0627\u0621 \u0627\u0644\u062a\u062b\u0628\u064a\u062a"),
        ["Include NVIDIA DLSS"] = ("Inclure NVIDIA DLSS", "Incluir NVIDIA DLSS", "Includi NVIDIA DLSS", "\u0625\u0636\u0627\u0641\u0629 NVIDIA DLSS"),
        ["Include AMD FSR 4"] = ("Inclure AMD FSR 4", "Incluir AMD FSR 4", "Includi AMD FSR 4", "\u0625\u0636\u0627\u0641\u0629 AMD FSR 4"),
        ["Optional downloads. KAIROS asks for your consent before downloading either."]
            = ("Téléchargements facultatifs, soumis à votre accord.", "Descargas opcionales. Se requiere tu autorización.",
               "Download facoltativi. Ti sarà chiesto il consenso.", "تنزيلات اختيارية بعد موافقتك."),
        ["Apply code patches from the mods folder"]
            = ("Appliquer les correctifs du dossier des mods", "Aplicar parches de la carpeta de mods",
               "Applica le patch dalla cartella delle mod", "\u062a\u0637\u0628\u064a\u0642 \u062a\u0635\u062d\u064a\u062d\u0627\u062a \u0645\u062c\u0644\u062f \u0627\u0644\u062a\u0639\u062f\u064a\u0644\u0627\u062a"),
        ["View patches"] = ("Voir les correctifs", "Ver parches", "Mostra patch", "\u0639\u0631\u0636 \u0627\u0644\u062a\u0635\u062d\u064a\u062d\u0627\u062a"),
        ["Use romfs / exefs folders"] = ("Utiliser les dossiers romfs et exefs", "Usar carpetas romfs y exefs",
                                         "Usa le cartelle romfs ed exefs", "\u0627\u0633\u062a\u062e\u062f\u0627\u0645 \u0645\u062c\u0644\u062f\u064a romfs \u0648 exefs"),

        ["This PC"] = ("Ce PC", "Este PC", "Questo PC", "\u0647\u0630\u0627 \u0627\u0644\u0643\u0645\u0628\u064a\u0648\u062a\u0631"),
        ["Build environment found"] = ("Outils disponibles", "Herramientas disponibles", "Strumenti disponibili", "\u0623\u062f\u0648\u0627\u062a \u0627\u0644\u0628\u0646\u0627\u0621 \u0645\u062a\u0648\u0641\u0631\u0629"),
        ["Open the builder from its setup folder to find its build tools."]
            = ("Ouvrez l’application depuis son dossier d’installation.", "Abre el instalador desde su carpeta de instalación.",
               "Apri il programma dalla sua cartella di installazione.", "\u0627\u0641\u062a\u062d \u0628\u0631\u0646\u0627\u0645\u062c \u0627\u0644\u0628\u0646\u0627\u0621 \u0645\u0646 \u0645\u062c\u0644\u062f \u0627\u0644\u0625\u0639\u062f\u0627\u062f."),
        ["Detecting hardware…"] = ("Détection du matériel…", "Detectando el hardware…", "Rilevamento dell’hardware…", "\u062c\u0627\u0631\u064d \u0627\u0644\u062a\u0639\u0631\u0641 \u0639\u0644\u0649 \u0627\u0644\u0623\u062c\u0647\u0632\u0629…"),
        ["Graphics adapter unavailable"] = ("Carte graphique non détectée", "Tarjeta gráfica no detectada", "Scheda grafica non rilevata",
                                            "\u0644\u0645 \u062a\u064f\u0643\u062a\u0634\u0641 \u0628\u0637\u0627\u0642\u0629 \u0627\u0644\u0631\u0633\u0648\u0645\u0627\u062a"),
        ["Shared or unknown graphics memory"] = ("Mémoire graphique partagée ou inconnue", "Memoria gráfica compartida o desconocida",
                                                 "Memoria grafica condivisa o sconosciuta", "\u0630\u0627\u0643\u0631\u0629 \u0631\u0633\u0648\u0645\u0627\u062a \u0645\u0634\u062a\u0631\u0643\u0629 \u0623\u0648 \u063a\u064a\u0631 \u0645\u0639\u0631\u0648\u0641\u0629"),
        ["{0} CPU threads and {1:0.#} GiB RAM"] = ("{0} threads CPU et {1:0.#} Gio de RAM", "{0} hilos de CPU y {1:0.#} GiB de RAM",
                                                   "{0} thread CPU e {1:0.#} GiB di RAM", "{0} \u0645\u0633\u0627\u0631\u0627\u062a \u0644\u0644\u0645\u0639\u0627\u0644\u062c \u0648{1:0.#} \u063a\u064a\u063a\u0627\u0628\u0627\u064a\u062a RAM"),
        ["Automatically up to {0} compilers at once"] = ("Jusqu’à {0} compilations simultanées", "Hasta {0} compilaciones simultáneas",
                                                         "Fino a {0} compilazioni simultanee", "\u062d\u062a\u0649 {0} \u0645\u0647\u0627\u0645 \u062a\u0631\u062c\u0645\u0629 \u0645\u062a\u0648\u0627\u0632\u064a\u0629 \u062a\u0644\u0642\u0627\u0626\u064a\u0627\u064b"),
        ["{0} compilers selected manually"] = ("{0} compilations choisies manuellement", "{0} compilaciones elegidas manualmente",
                                               "{0} compilazioni scelte manualmente", "\u062a\u0645 \u0627\u062e\u062a\u064a\u0627\u0631 {0} \u0645\u0647\u0627\u0645 \u062a\u0631\u062c\u0645\u0629 \u064a\u062f\u0648\u064a\u0627\u064b"),
        ["Compiler count from the build environment"] = ("Parallélisme défini par l’environnement", "Paralelismo definido por el entorno",
                                                          "Parallelismo impostato dall’ambiente", "\u0639\u062f\u062f \u0627\u0644\u0645\u0647\u0627\u0645 \u0645\u0636\u0628\u0648\u0637 \u0641\u064a \u0628\u064a\u0626\u0629 \u0627\u0644\u0628\u0646\u0627\u0621"),
        ["This KAIROS build requires a CPU with AVX2."] = ("Cette version de KAIROS nécessite un processeur AVX2.", "Esta versión de KAIROS requiere una CPU con AVX2.",
                                                           "Questa versione di KAIROS richiede una CPU con AVX2.", "\u062a\u062a\u0637\u0644\u0628 \u0647\u0630\u0647 \u0627\u0644\u0646\u0633\u062e\u0629 \u0645\u0646 KAIROS \u0645\u0639\u0627\u0644\u062c\u0627\u064b \u064a\u062f\u0639\u0645 AVX2."),

        ["RTX detected. DLSS is available in Build options."] = ("Carte RTX détectée. DLSS est proposé dans les options.", "RTX detectada. DLSS está en las opciones de compilación.",
                                                                 "RTX rilevata. DLSS è nelle opzioni di compilazione.", "\u0627\u0643\u062a\u064f\u0634\u0641\u062a \u0628\u0637\u0627\u0642\u0629 RTX. \u064a\u062a\u0648\u0641\u0631 DLSS \u0636\u0645\u0646 \u062e\u064a\u0627\u0631\u0627\u062a \u0627\u0644\u0628\u0646\u0627\u0621."),
        ["AMD detected. FSR 4 can be included. The driver reports support when KAIROS starts."]
            = ("Carte AMD détectée. FSR 4 est facultatif. Le pilote signale sa compatibilité au lancement.",
               "AMD detectada. FSR 4 es opcional. El controlador indica la compatibilidad al iniciar.",
               "AMD rilevata. FSR 4 è facoltativo. Il driver segnala la compatibilità all’avvio.",
               "\u0627\u0643\u062a\u064f\u0634\u0641\u062a \u0628\u0637\u0627\u0642\u0629 AMD. \u064a\u0645\u0643\u0646 \u0625\u0636\u0627\u0641\u0629 FSR 4\u060c \u0648\u064a\u062d\u062f\u062f \u0628\u0631\u0646\u0627\u0645\u062c \u0627\u0644\u062a\u0634\u063a\u064a\u0644 \u062f\u0639\u0645\u0647 \u0639\u0646\u062f \u0627\u0644\u0628\u062f\u0621."),
        ["Vulkan compatibility is checked during shader preparation."] = ("La compatibilité Vulkan est vérifiée pendant la préparation des shaders.",
                                                                          "La compatibilidad con Vulkan se comprueba al preparar los shaders.",
                                                                          "La compatibilità Vulkan viene verificata preparando gli shader.",
                                                                          "\u064a\u064f\u062a\u062d\u0642\u0642 \u0645\u0646 \u062a\u0648\u0627\u0641\u0642 Vulkan \u0623\u062b\u0646\u0627\u0621 \u062a\u062d\u0636\u064a\u0631 \u0627\u0644\u0645\u0638\u0644\u0644\u0627\u062a."),

        ["Build KAIROS"] = ("Créer KAIROS", "Compilar KAIROS", "Crea KAIROS", "\u0628\u0646\u0627\u0621 KAIROS"),
        ["Checking…"] = ("Vérification…", "Comprobando…", "Verifica…", "\u062c\u0627\u0631\u064d \u0627\u0644\u062a\u062d\u0642\u0642…"),
        ["Compatible"] = ("Compatible", "Compatible", "Compatibile", "\u0645\u062a\u0648\u0627\u0641\u0642"),
        ["Different version"] = ("Version différente", "Versión distinta", "Versione diversa", "\u0625\u0635\u062f\u0627\u0631 \u0645\u062e\u062a\u0644\u0641"),
        ["File unreadable"] = ("Fichier illisible", "Archivo ilegible", "File illeggibile", "\u062a\u0639\u0630\u0631\u062a \u0642\u0631\u0627\u0621\u0629 \u0627\u0644\u0645\u0644\u0641"),
        ["{0:0.#} GiB free on {1}. Allow 45 GiB for setup."] = ("{0:0.#} Gio libres sur {1}. Prévoyez 45 Gio.", "{0:0.#} GiB libres en {1}. Reserva 45 GiB.",
                                                                "{0:0.#} GiB liberi su {1}. Prevedi 45 GiB.", "{0:0.#} \u063a\u064a\u063a\u0627\u0628\u0627\u064a\u062a \u0645\u062a\u0627\u062d\u0629 \u0639\u0644\u0649 {1}. \u064a\u064f\u0646\u0635\u062d \u0628\u062a\u0648\u0641\u064a\u0631 45 \u063a\u064a\u063a\u0627\u0628\u0627\u064a\u062a."),
        ["Build workspace on {0} with {1:0.#} GiB free."] = ("Dossier de travail sur {0}, {1:0.#} Gio libres.", "Carpeta de trabajo en {0}, {1:0.#} GiB libres.",
                                                             "Cartella di lavoro su {0}, {1:0.#} GiB liberi.", "\u0645\u062c\u0644\u062f \u0627\u0644\u0639\u0645\u0644 \u0639\u0644\u0649 {0}\u060c \u0648\u0627\u0644\u0645\u062a\u0627\u062d {1:0.#} \u063a\u064a\u063a\u0627\u0628\u0627\u064a\u062a."),
        ["Destination space unavailable."] = ("Espace libre inconnu.", "Espacio libre desconocido.", "Spazio libero sconosciuto.", "\u0627\u0644\u0645\u0633\u0627\u062d\u0629 \u0627\u0644\u0645\u062a\u0627\u062d\u0629 \u063a\u064a\u0631 \u0645\u0639\u0631\u0648\u0641\u0629."),
        ["Workspace {0}. Allow about 4 GiB for build files."] = ("Dossier de travail {0}. Prévoyez environ 4 Gio.", "Carpeta de trabajo {0}. Reserva unos 4 GiB.",
                                                                  "Cartella di lavoro {0}. Prevedi circa 4 GiB.", "\u0645\u062c\u0644\u062f \u0627\u0644\u0639\u0645\u0644 {0}. \u064a\u064f\u0646\u0635\u062d \u0628\u062a\u0648\u0641\u064a\u0631 \u0646\u062d\u0648 4 \u063a\u064a\u063a\u0627\u0628\u0627\u064a\u062a."),

        ["Files"] = ("Fichiers", "Archivos", "File", "\u0627\u0644\u0645\u0644\u0641\u0627\u062a"),
        ["Build"] = ("Création", "Compilar", "Crea", "\u0627\u0644\u0628\u0646\u0627\u0621"),
        ["Play"] = ("Jouer", "Jugar", "Gioca", "\u0627\u0644\u0644\u0639\u0628"),
    };
}
