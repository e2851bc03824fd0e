using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace FtpBuilder;

/// <summary>The dark palette around the zone colours, and the button styles the pages look up.</summary>
public static class Theme
{
    public static Brush Bg { get; } = B("#0F1115");
    public static Brush Card { get; } = B("#181B21");
    public static Brush Panel { get; } = B("#22262E");
    public static Brush Line { get; } = B("#2E333D");
    public static Brush Text { get; } = B("#E6E8EB");
    public static Brush Muted { get; } = B("#9AA0A8");
    public static Brush Accent { get; } = B("#3B8FF0");
    public static Brush Good { get; } = B("#3FB950");
    public static Brush Warn { get; } = B("#E3B341");
    public static Brush Off { get; } = B("#F0883E");
    public static Brush Error { get; } = B("#F85149");
    public static Brush Strava { get; } = B("#FC4C02");

    /// <summary>"#RRGGBB" or "#AARRGGBB" as a frozen brush.</summary>
    public static Brush B(string hex)
    {
        var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
        brush.Freeze();
        return brush;
    }

    /// <summary>The power zone colour of a share of FTP. Zones is read only here, never while Theme initialises:
    /// Zones' own colours are made with B.</summary>
    public static Brush Zone(double share)
    {
        var z = Array.FindIndex(Zones.PowerLimits, limit => share <= limit);
        return Zones.Colors[z < 0 ? Zones.PowerLimits.Length : z];
    }

    private static readonly Dictionary<string, Brush> Categories = new()
    {
        [WorkoutLibrary.Tests] = B("#D2A8FF"),
        [WorkoutLibrary.Recovery] = B("#8A8F98"),
        [WorkoutLibrary.Endurance] = B("#3B8FF0"),
        [WorkoutLibrary.Tempo] = B("#3FB950"),
        [WorkoutLibrary.SweetSpot] = B("#C9D14A"),
        [WorkoutLibrary.Threshold] = B("#E3B341"),
        [WorkoutLibrary.Vo2Max] = B("#F0883E"),
        [WorkoutLibrary.Anaerobic] = B("#F85149"),
        [WorkoutLibrary.Sprint] = B("#B15DFF"),
    };

    /// <summary>The colour of a workout category; imported and unknown ones are muted.</summary>
    public static Brush Category(string category) => Categories.GetValueOrDefault(category, Muted);

    /// <summary>Registers the "Primary" and "Nav" button styles (Ui.Btn, DevicesPage) and dark defaults for
    /// buttons and check boxes in the application's resources.</summary>
    public static void Register()
    {
        var resources = Application.Current.Resources;
        if (resources.Contains("Primary")) return;
        resources[typeof(Button)] = ButtonStyle(Line, Text, FontWeights.Normal, HorizontalAlignment.Center);
        resources["Primary"] = ButtonStyle(Accent, B("#FFFFFF"), FontWeights.Bold, HorizontalAlignment.Center);
        resources["Nav"] = ButtonStyle(Brushes.Transparent, Text, FontWeights.Normal, HorizontalAlignment.Left);
        var check = new Style(typeof(CheckBox));
        check.Setters.Add(new Setter(Control.ForegroundProperty, Text));
        resources[typeof(CheckBox)] = check;
    }

    /// <summary>A flat rounded button. The template binds Background, so a local Background (a selected
    /// chip, the highlighted nav entry) shows through.</summary>
    private static Style ButtonStyle(Brush background, Brush foreground, FontWeight weight, HorizontalAlignment content)
    {
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(8));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, new TemplateBindingExtension(Control.HorizontalContentAlignmentProperty));
        presenter.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
        border.AppendChild(presenter);
        var template = new ControlTemplate(typeof(Button)) { VisualTree = border };
        template.Triggers.Add(new Trigger { Property = UIElement.IsMouseOverProperty, Value = true, Setters = { new Setter(UIElement.OpacityProperty, 0.85) } });
        template.Triggers.Add(new Trigger { Property = UIElement.IsEnabledProperty, Value = false, Setters = { new Setter(UIElement.OpacityProperty, 0.45) } });

        var style = new Style(typeof(Button));
        style.Setters.Add(new Setter(Control.BackgroundProperty, background));
        style.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
        style.Setters.Add(new Setter(Control.FontWeightProperty, weight));
        style.Setters.Add(new Setter(Control.FontSizeProperty, 14.0));
        style.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(16, 8, 16, 8)));
        style.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty, content));
        style.Setters.Add(new Setter(FrameworkElement.CursorProperty, Cursors.Hand));
        style.Setters.Add(new Setter(Control.TemplateProperty, template));
        return style;
    }
}
