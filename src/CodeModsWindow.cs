/*
 * The code mods window: the list CodeMods.List made, the mods' risk and, from the launcher, the
 * switch and the rebuild behind a confirmation box.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace HookshotBuilder;

internal static partial class CodeMods
{
    /// <summary>
    /// The off check comes first, and any State other than "ok" reads as REFUSED. Example: an on
    /// mod, State "ok", Module "main", 3 records, 40 bytes, empty note gives "for main: 3
    /// record(s), 40 byte(s)".
    /// </summary>
    static string State(Mod m, Patch p) => !m.On ? "off (its folder's name starts with - or _)"
        : p.State == "ok" ? $"for {p.Module}: {p.Records} record(s), {p.Bytes} byte(s)"
                            + (p.Note.Length > 0 ? $" ({p.Note})" : "")
        : "REFUSED (the build stops until it is turned off): " + p.Note;

    /// <summary>
    /// A missing key or a resource that is not a Brush yields the fallback, so the window still
    /// draws without the theme.
    /// </summary>
    static Brush Res(Window w, string key, Brush fallback) =>
        w.TryFindResource(key) as Brush ?? fallback;

    /// <summary>Opens the code-mod window. Null when it was closed without building; otherwise
    /// whether the code mods are to be applied (the folder's switch after the click: ticked applies
    /// them, which costs the time in RebuildAbout), and whether the game should be built now.</summary>
    public static (bool CodeMods, bool Build)? Show(Window owner, List<Mod>? mods, string folder, bool canRebuild)
    {
        Brush soft = Res(owner, "InkSoft", Brushes.LightGray), warn = Res(owner, "Warn", Brushes.Orange);
        var win = new Window
        {
            Title = "Code mods (exeFS)", Owner = owner, WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Width = 640, SizeToContent = SizeToContent.Height, MaxHeight = 720, ResizeMode = ResizeMode.NoResize,
            Background = Res(owner, "Page", Brushes.Black), Foreground = Res(owner, "Ink", Brushes.White),
        };
        // Local helper for every line of text: soft colour, wrapping, and a top margin that sets
        // the spacing.
        TextBlock Text(string s, Brush? b = null, double size = 13, double top = 8, FontWeight? weight = null) =>
            new() { Text = s, Foreground = b ?? soft, FontSize = size, TextWrapping = TextWrapping.Wrap,
                    Margin = new Thickness(0, top, 0, 0), FontWeight = weight ?? FontWeights.Normal };
        var stack = new StackPanel { Margin = new Thickness(24) };
        stack.Children.Add(Text("Code mods (exeFS)", Res(owner, "Ink", Brushes.White), 20, 0, FontWeights.Bold));
        stack.Children.Add(Text("Put a mod in the mods folder of the game folder, in its own folder with an " +
            "exefs folder inside: mods\\<name>\\exefs\\<build id>.ips, or any name ending in .pchtxt. " +
            ModsFolder(folder)));
        stack.Children.Add(Text(Risk, warn, 12.5, 12));

        var listHost = new StackPanel { Margin = new Thickness(0, 14, 0, 0) };
        // Null and empty are shown apart, which is why List returns null rather than an empty list
        // on failure.
        if (mods == null)
            listHost.Children.Add(Text("The mods could not be listed (the build tools did not answer).", warn));
        else if (mods.Count == 0)
            listHost.Children.Add(Text("No mod with exefs files (code patches .ips or .pchtxt) was found."));
        else foreach (var m in mods)
        {
            listHost.Children.Add(Text(m.Name + (m.On ? "" : "  (off)"), Res(owner, "Ink", Brushes.White), 14, 10, FontWeights.SemiBold));
            foreach (var p in m.Patches)
                listHost.Children.Add(Text($"{p.File}: {State(m, p)}", p.State == "ok" || !m.On ? soft : warn, 12.5, 2));
            foreach (var s in m.Skipped)
                listHost.Children.Add(Text($"{s.File}: NOT USED. {s.Reason}", warn, 12.5, 2));
            // Raised only for on mods; the subsdk prefix is matched case-insensitively, while
            // "sdk" and "rtld" must match exactly.
            if (m.On && m.Skipped.Any(s => s.File.StartsWith("subsdk", StringComparison.OrdinalIgnoreCase)
                                        || s.File == "sdk" || s.File == "rtld"))
                listHost.Children.Add(Text("This mod needs a run-time code module, which a recompiled game cannot run: its patches may do nothing, or not what the mod promises.", warn, 12.5, 2));
        }
        // Caps the list at 280 so that the window, sized to its content, stays within its
        // MaxHeight of 720.
        stack.Children.Add(new ScrollViewer { Content = listHost, MaxHeight = 280, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });

        bool on = IsOn(folder);
        var tick = new CheckBox { Content = "Apply the code mods of this folder when the game is built", IsChecked = on,
            Foreground = Res(owner, "Ink", Brushes.White), Margin = new Thickness(0, 16, 0, 0) };
        (bool CodeMods, bool Build)? result = null;
        // Without canRebuild the checkbox and the rebuild button are never added, so result can
        // only stay null.
        if (canRebuild)
        {
            stack.Children.Add(tick);
            stack.Children.Add(Text(RebuildAbout, soft, 12.5, 8));
            var row = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right,
                Margin = new Thickness(0, 18, 0, 0) };
            var rebuild = new Button { Content = "Rebuild the game now", Padding = new Thickness(18, 8, 18, 8), Margin = new Thickness(0, 0, 10, 0) };
            var close = new Button { Content = "Close", Padding = new Thickness(18, 8, 18, 8) };
            rebuild.Click += (_, _) =>
            {
                var what = tick.IsChecked == true
                    ? "The game will be rebuilt with these code mods. " + RebuildAbout
                    : "The game will be rebuilt without code mods. " + RebuildAbout;
                // Owned by win, so the box stays over this window; any answer but Yes returns with
                // the window still open and result unchanged.
                if (MessageBox.Show(win, what + "\n\nContinue?", "HeyListen",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
                result = (tick.IsChecked == true, true);
                win.Close();
            };
            // Close, like the title bar's close button, leaves result null.
            close.Click += (_, _) => win.Close();
            row.Children.Add(rebuild); row.Children.Add(close);
            stack.Children.Add(row);
        }
        else
        {
            stack.Children.Add(Text("Tick \"Apply code mods\" on the options page to build with them. " + RebuildAbout, soft, 12.5, 12));
            var close = new Button { Content = "Close", Padding = new Thickness(18, 8, 18, 8),
                HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 18, 0, 0) };
            close.Click += (_, _) => win.Close();
            stack.Children.Add(close);
        }
        win.Content = stack;
        // ShowDialog blocks until the window closes; the click handler sets result before calling
        // Close, so it is read here afterwards.
        win.ShowDialog();
        return result;
    }
}
