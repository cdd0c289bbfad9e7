/*
 * One stage row on the build page: a numbered badge with a line down to the next row, the title,
 * a small line under it and the stage's running time at the right. Begin starts the row's own
 * timer, Tick shows it as m:ss, and Done, Skipped and Stopped show how the stage ended. Colours
 * come from the theme in App.xaml.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace HookshotBuilder;

internal sealed class StepRow
{
    public FrameworkElement Root { get; }

    readonly Ellipse badge = new() { Width = 26, Height = 26, StrokeThickness = 1.5 };
    readonly TextBlock number = new() { FontSize = 12, FontWeight = FontWeights.SemiBold,
        HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    readonly TextBlock title = new() { FontSize = 14, FontWeight = FontWeights.Medium, TextWrapping = TextWrapping.Wrap };
    readonly TextBlock small = new() { FontSize = 12, TextWrapping = TextWrapping.Wrap, Visibility = Visibility.Collapsed };
    readonly TextBlock time = new() { FontSize = 12, Margin = new Thickness(12, 2, 0, 0) };
    readonly Stopwatch clock = new();

    public StepRow(int number, string title, bool last)
    {
        this.number.Text = number.ToString();
        this.title.Text = title;
        small.SetResourceReference(TextBlock.ForegroundProperty, "InkFaint");
        time.SetResourceReference(TextBlock.ForegroundProperty, "InkSoft");

        var marker = new Grid { Width = 26, Height = 26, VerticalAlignment = VerticalAlignment.Top };
        marker.Children.Add(badge);
        marker.Children.Add(this.number);
        var side = new Grid { Margin = new Thickness(0, 0, 14, 0) };
        side.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        side.RowDefinitions.Add(new RowDefinition());
        side.Children.Add(marker);
        if (!last)
        {
            // The line down to the next row's badge.
            var line = new Rectangle { Width = 1.5, MinHeight = 14, Margin = new Thickness(0, 4, 0, 4) };
            line.SetResourceReference(Shape.FillProperty, "GlassLine");
            Grid.SetRow(line, 1);
            side.Children.Add(line);
        }
        var text = new StackPanel { Margin = new Thickness(0, 3, 0, last ? 0 : 14) };
        text.Children.Add(this.title);
        text.Children.Add(small);

        var row = new Grid();
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.ColumnDefinitions.Add(new ColumnDefinition());
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        Grid.SetColumn(text, 1);
        Grid.SetColumn(time, 2);
        row.Children.Add(side);
        row.Children.Add(text);
        row.Children.Add(time);
        Root = row;
        Show("GlassLine", null, "InkFaint", "InkSoft");
    }

    /// <summary>The badge's ring and fill, the number's and the title's colours.</summary>
    void Show(string ring, string? fill, string numberInk, string titleInk)
    {
        badge.SetResourceReference(Shape.StrokeProperty, ring);
        if (fill != null) badge.SetResourceReference(Shape.FillProperty, fill);
        else badge.Fill = Brushes.Transparent;
        number.SetResourceReference(TextBlock.ForegroundProperty, numberInk);
        title.SetResourceReference(TextBlock.ForegroundProperty, titleInk);
    }

    public void Begin()
    {
        clock.Restart();
        Show("Brand", null, "BrandInk", "Ink");
        Tick();
    }

    /// <summary>The running time, m:ss, while the stage runs.</summary>
    public void Tick()
    {
        if (clock.IsRunning) time.Text = $"{(int)clock.Elapsed.TotalMinutes}:{clock.Elapsed.Seconds:00}";
    }

    public void Done()
    {
        Tick();
        clock.Stop();
        number.Text = "✓";
        Show("Go", "GoSoft", "Go", "Ink");
    }

    public void Skipped()
    {
        clock.Stop();
        number.Text = "–";
        time.Text = "skipped";
        Show("GlassLine", null, "InkFaint", "InkSoft");
    }

    public void Stopped()
    {
        Tick();
        clock.Stop();
        number.Text = "!";
        Show("Bad", null, "Bad", "Bad");
    }

    public void Small(string text)
    {
        small.Text = text;
        small.Visibility = Visibility.Visible;
    }
}
