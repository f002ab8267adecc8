using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Markup;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.XamlTypeInfo;

namespace Gartevan;

/// <summary>
/// What App.xaml would have generated: the WinUI control resources, the shared brushes and the
/// metadata provider the lifted controls need.
/// </summary>
public partial class App : IXamlMetadataProvider
{
    XamlControlsXamlMetaDataProvider? controlsMetadata;
    XamlControlsXamlMetaDataProvider ControlsMetadata => controlsMetadata ??= new();

    void InitializeComponent()
    {
        Resources.MergedDictionaries.Add(new XamlControlsResources());
        // The eight themed brushes start at their light values; ApplyDesktopAppearance changes
        // their Color in place, so every element using them follows the theme.
        foreach (var (key, color) in new[]
        {
            ("PriralorBackground", 0xF2F6FCu), ("PriralorSurface", 0xFFFFFFu), ("PriralorInk", 0x0E1B2Eu),
            ("PriralorSecondary", 0x5B6C86u), ("PriralorMuted", 0x64748Bu), ("PriralorPrimary", 0x2A6FF0u),
            ("PriralorTint", 0xF0F7FFu), ("PriralorLine", 0xE4ECF7u),
            // Not themed.
            ("PriralorGold", 0xE7CC94u), ("PriralorPromoInk", 0x0E1B2Eu), ("PriralorSuccess", 0x16A34Au),
            ("PriralorClark", 0x2A6FF0u), ("PriralorBorder", 0xE4ECF7u), ("PriralorLightBorder", 0xE4ECF7u),
        })
            Resources[key] = new SolidColorBrush(Windows.UI.Color.FromArgb(255, (byte)(color >> 16), (byte)(color >> 8), (byte)color));
        // The Byd keys are the same brush instances, so theme changes reach them too.
        foreach (var token in new[] { "Background", "Ink", "Secondary", "Primary", "Tint", "Line", "Gold" })
            Resources["Byd" + token] = Resources["Priralor" + token];
    }

    public IXamlType GetXamlType(Type type) => ControlsMetadata.GetXamlType(type);
    public IXamlType GetXamlType(string fullName) => ControlsMetadata.GetXamlType(fullName);
    public XmlnsDefinition[] GetXmlnsDefinitions() => ControlsMetadata.GetXmlnsDefinitions();
}
