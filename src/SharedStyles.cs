using System.Windows.Media;

namespace MassLynxSampleMonitor;

/// <summary>
/// Keys of shared resources that XAML names through x:Static.
/// </summary>
public static class SharedStyles
{
    public static readonly string RoundButtonShadowEffectKey = "RoundButtonShadowEffect";
}

/// <summary>
/// 共享尺寸，declared once in the application resources and bound by MainWindow's styles.
/// </summary>
public class SharedDimensions
{
    public double ControlHeight { get; set; }
    public double ButtonWidth { get; set; }
    public double ComboBoxWidth { get; set; }
    public double StatusDotSize { get; set; }
}

/// <summary>
/// 共享画刷，declared once in the application resources and bound by MainWindow's styles.
/// </summary>
public class SharedBrushes
{
    public Brush? AccentBrush { get; set; }
    public Brush? AccentLightBrush { get; set; }
    public Brush? AccentDarkBrush { get; set; }
}
