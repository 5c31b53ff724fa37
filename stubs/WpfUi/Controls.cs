// Replacement for WPF-UI (Wpf.Ui.Controls, not served here): plain WPF controls with the members the app's windows use.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Markup;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

/// <summary>The windows' base class: a plain WPF window.</summary>
public class FluentWindow : Window;

/// <summary>Icons by name; each value is the Unicode symbol shown for it.</summary>
public enum SymbolRegular
{
    Add24 = '+',
    Delete24 = 0x1F5D1,
    Dismiss24 = '✕',
    Play24 = '▶',
    Pause24 = '⏸',
    Search24 = 0x1F50D,
    Stop24 = '⏹',
    FolderOpen24 = 0x1F4C2,
    History24 = 0x1F558,
    TextBulletListLtr24 = '☰',
    ArrowSync24 = 0x1F504,
    Warning24 = '⚠',
    ArrowSwap24 = '⇄',
    Wand24 = 0x2728,
    ArrowReset24 = '↺',
    Save24 = 0x1F4BE,
    MusicNote224 = '♫',
    MoreHorizontal24 = '⋯',
    QuestionCircle24 = '❔',
}

public enum ControlAppearance
{
    Secondary,
    Primary,
}

/// <summary>A symbol shown as text.</summary>
public class SymbolIcon : TextBlock
{
    private SymbolRegular _symbol;

    public SymbolRegular Symbol
    {
        get => _symbol;
        set
        {
            _symbol = value;
            Text = char.ConvertFromUtf32((int)value);
        }
    }
}

/// <summary>The <c>{ui:SymbolIcon Name}</c> markup extension.</summary>
public class SymbolIconExtension(SymbolRegular symbol) : MarkupExtension
{
    public override object ProvideValue(IServiceProvider serviceProvider) => new SymbolIcon { Symbol = symbol };
}

/// <summary>A WPF button that shows its icon before its content.</summary>
public class Button : System.Windows.Controls.Button
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(SymbolIcon),
        typeof(Button), new PropertyMetadata(null, (d, _) => ((Button)d).ContentTemplate = IconTemplate));

    private static readonly DataTemplate IconTemplate = CreateIconTemplate();

    private ControlAppearance _appearance;

    public SymbolIcon? Icon
    {
        get => (SymbolIcon?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    /// <summary>Primary: the accent colours.</summary>
    public ControlAppearance Appearance
    {
        get => _appearance;
        set
        {
            _appearance = value;
            // Only Primary changes the look here, and setting Secondary afterwards keeps the
            // accent brushes; in WPF-UI each appearance has its own style, and its enum has more
            // values, such as Danger and Success.
            if (value == ControlAppearance.Primary)
            {
                Background = SystemColors.HighlightBrush;
                Foreground = SystemColors.HighlightTextBrush;
            }
        }
    }

    private static DataTemplate CreateIconTemplate()
    {
        var icon = new FrameworkElementFactory(typeof(ContentPresenter));
        icon.SetBinding(ContentPresenter.ContentProperty, new Binding(nameof(Icon))
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1),
        });
        var content = new FrameworkElementFactory(typeof(ContentPresenter));
        content.SetBinding(ContentPresenter.ContentProperty, new Binding());
        content.SetValue(MarginProperty, new Thickness(4, 0, 0, 0));
        var panel = new FrameworkElementFactory(typeof(StackPanel));
        panel.SetValue(StackPanel.OrientationProperty, Orientation.Horizontal);
        panel.AppendChild(icon);
        panel.AppendChild(content);
        return new DataTemplate { VisualTree = panel };
    }
}

/// <summary>A WPF text box that shows its icon before the text.</summary>
public class TextBox : System.Windows.Controls.TextBox
{
    public static readonly DependencyProperty IconProperty = DependencyProperty.Register(nameof(Icon), typeof(SymbolIcon),
        typeof(TextBox), new PropertyMetadata(null, (d, _) => ((TextBox)d).Template = IconTemplate));

    private static readonly ControlTemplate IconTemplate = CreateIconTemplate();

    /// <summary>
    /// This class adds only the icon to the WPF text box, whereas WPF-UI's TextBox also offers
    /// placeholder text and a clear button.
    /// </summary>
    public SymbolIcon? Icon
    {
        get => (SymbolIcon?)GetValue(IconProperty);
        set => SetValue(IconProperty, value);
    }

    private static ControlTemplate CreateIconTemplate()
    {
        var icon = new FrameworkElementFactory(typeof(ContentPresenter));
        icon.SetValue(ContentPresenter.ContentProperty, new TemplateBindingExtension(IconProperty));
        icon.SetValue(MarginProperty, new Thickness(4, 0, 4, 0));
        icon.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
        var host = new FrameworkElementFactory(typeof(ScrollViewer), "PART_ContentHost");
        var panel = new FrameworkElementFactory(typeof(DockPanel));
        panel.AppendChild(icon);
        panel.AppendChild(host);
        var border = new FrameworkElementFactory(typeof(Border));
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
        border.SetValue(Border.BorderBrushProperty, new TemplateBindingExtension(BorderBrushProperty));
        border.SetValue(Border.BorderThicknessProperty, new TemplateBindingExtension(BorderThicknessProperty));
        border.AppendChild(panel);
        return new ControlTemplate(typeof(TextBox)) { VisualTree = border };
    }
}
