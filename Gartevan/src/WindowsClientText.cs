/*
 * Keeps localized text on XAML controls in step with the active language by storing, per control,
 * a dictionary of named slots, each holding a catalog key, optional arguments and the setter that
 * writes the rendered text. Bind renders a slot once, stores it in an attached property and hooks
 * Loaded. Use switches the language and walks every live registered root. Refresh recurses through
 * visual children, items, content and flyouts, calling each stored setter again with freshly
 * rendered text. Loaded also triggers a walk, so trees that are out of view during a switch catch
 * up when shown.
 */
using System.Runtime.CompilerServices;
using Gartevan.Data.Local;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;

namespace Gartevan;

/// <summary>Renders catalog keys in the active language and refreshes bound controls without rebuilds.</summary>
internal static class WindowsClientText
{
    private static readonly ClientTextCatalog catalog = new();
    /// <summary>
    /// Holds a Dictionary of Binding keyed by slot name; the default is null, so the first Bind on
    /// a control creates the dictionary.
    /// </summary>
    private static readonly DependencyProperty TextBindingProperty = DependencyProperty.RegisterAttached(
        "LocalTextBinding",
        typeof(object),
        typeof(WindowsClientText),
        new PropertyMetadata(null));
    /// <summary>
    /// Weak references let closed trees be collected; RegisterRoot and Use prune dead entries.
    /// </summary>
    private static readonly List<WeakReference<FrameworkElement>> roots = [];
    internal static string Language { get; private set; } = "zh-CN";

    /// <summary>Returns one catalog value for the active language.</summary>
    internal static string Get(string key) => catalog.Text(Language, key);

    /// <summary>Returns one catalog value for the active language, for text set once.</summary>
    internal static string Copy(string key) => Get(key);

    /// <summary>Binds a text block's text to a key, so it follows language changes.</summary>
    internal static void SetText(TextBlock target, string key) => Bind(target, key, (element, value) => ((TextBlock)element).Text = value);

    /// <summary>Keeps a loaded visual tree refreshable after language changes.</summary>
    internal static void RegisterRoot(FrameworkElement root)
    {
        // Drops dead entries and any earlier entry for the same root, so a root is listed once
        // however often it registers.
        roots.RemoveAll(x => !x.TryGetTarget(out var existing) || ReferenceEquals(existing, root));
        roots.Add(new WeakReference<FrameworkElement>(root));
        // Removing before adding keeps exactly one handler after repeated registration.
        root.Loaded -= RefreshLoaded;
        root.Loaded += RefreshLoaded;
    }

    private static string Render(Binding binding)
    {
        // With no arguments of either kind the text is a plain lookup and is not formatted.
        if (binding.Arguments is null && binding.LocalizedArguments is null) return Get(binding.Key);
        var values = binding.Arguments is null
            ? new Dictionary<string, string>(StringComparer.Ordinal)
            : new Dictionary<string, string>(binding.Arguments, StringComparer.Ordinal);
        foreach (var localized in binding.LocalizedArguments ?? new Dictionary<string, string>())
        {
            // Throws if a localized argument's name repeats a plain argument or its key is not in
            // the catalog. For example, arguments {count: "3"} with localized {unit: k} give
            // values {count: "3", unit: Get(k)}.
            if (values.ContainsKey(localized.Key) || !catalog.ContainsKey(localized.Value)) throw new ArgumentException("Invalid localized argument.");
            values.Add(localized.Key, Get(localized.Value));
        }
        return catalog.Format(Language, binding.Key, values);
    }

    /// <summary>Stores this setter and renders immediately; later language changes call it again.</summary>
    internal static void Bind(DependencyObject target, string key, Action<object, string> set, string slot = "text", IReadOnlyDictionary<string, string>? arguments = null, IReadOnlyDictionary<string, string>? localizedArguments = null)
    {
        // Argument dictionaries are copied with ordinal keys, so later changes to the caller's
        // dictionaries do not affect refreshes.
        var bindings = target.GetValue(TextBindingProperty) as Dictionary<string, Binding> ?? new Dictionary<string, Binding>(StringComparer.Ordinal);
        var binding = new Binding(key, set, arguments is null ? null : new Dictionary<string, string>(arguments, StringComparer.Ordinal), localizedArguments is null ? null : new Dictionary<string, string>(localizedArguments, StringComparer.Ordinal));
        // Rendering before storing means a failing Render throws without replacing the slot's
        // earlier binding.
        var rendered = Render(binding);
        // Binding the same slot again replaces it; different slots on one control coexist.
        bindings[slot] = binding;
        target.SetValue(TextBindingProperty, bindings);
        if (target is FrameworkElement element)
        {
            element.Loaded -= RefreshLoaded;
            element.Loaded += RefreshLoaded;
        }
        set(target, rendered);
    }

    /// <summary>
    /// Returns null when the control has no bindings or none in that slot.
    /// </summary>
    internal static string? BoundKey(DependencyObject target, string slot = "text") =>
        target.GetValue(TextBindingProperty) is Dictionary<string, Binding> bindings && bindings.TryGetValue(slot, out var binding) ? binding.Key : null;

    internal sealed record BindingSpecification(string Key, IReadOnlyDictionary<string, string>? Arguments, IReadOnlyDictionary<string, string>? LocalizedArguments);

    /// <summary>Copies the retained binding of a slot so it can be applied to another control.</summary>
    internal static BindingSpecification? CopyBinding(DependencyObject target, string slot = "text") =>
        target.GetValue(TextBindingProperty) is Dictionary<string, Binding> bindings && bindings.TryGetValue(slot, out var binding) ? new(binding.Key, binding.Arguments is null ? null : new Dictionary<string, string>(binding.Arguments, StringComparer.Ordinal), binding.LocalizedArguments is null ? null : new Dictionary<string, string>(binding.LocalizedArguments, StringComparer.Ordinal)) : null;

    /// <summary>
    /// Only stops future refreshes for the slot; the text already shown stays as it is.
    /// </summary>
    internal static void Unbind(DependencyObject target, string slot = "text") { if (target.GetValue(TextBindingProperty) is Dictionary<string, Binding> bindings) bindings.Remove(slot); }

    /// <summary>Switches the active language and refreshes every retained visual root.</summary>
    internal static void Use(string language)
    {
        Language = language;
        roots.RemoveAll(x => !x.TryGetTarget(out _));
        // Each root gets a fresh visited set, and the loop runs over a snapshot of the list.
        foreach (var weak in roots.ToArray()) if (weak.TryGetTarget(out var root)) Refresh(root, []);
    }

    /// <summary>
    /// Refreshes a tree that loads after a language switch, so it does not show stale text.
    /// </summary>
    private static void RefreshLoaded(object sender, RoutedEventArgs args) => Refresh((DependencyObject)sender, []);

    /// <summary>Re-renders every bound slot in the tree without recreating it.</summary>
    private static void Refresh(DependencyObject target, HashSet<DependencyObject> visited)
    {
        // Stops at objects already reached by another path, for example a control found both as a
        // visual child and as an item.
        if (!visited.Add(target)) return;
        if (target is UIElement)
            for (var index = 0; index < VisualTreeHelper.GetChildrenCount(target); index++) Refresh(VisualTreeHelper.GetChild(target, index), visited);
        if (target is ItemsControl itemsControl) foreach (var item in itemsControl.Items.OfType<DependencyObject>()) Refresh(item, visited);
        if (target is ContentControl content && content.Content is DependencyObject contentObject) Refresh(contentObject, visited);
        if (target is Button { Flyout: DependencyObject flyout }) Refresh(flyout, visited);
        if (target is FrameworkElement { ContextFlyout: DependencyObject contextFlyout }) Refresh(contextFlyout, visited);
        if (target is Microsoft.UI.Xaml.Controls.Flyout { Content: UIElement flyoutContent }) Refresh(flyoutContent, visited);
        if (target is Microsoft.UI.Xaml.Controls.MenuFlyout menu) foreach (var item in menu.Items) Refresh(item, visited);
        // Bound slots are re-rendered after the children; the snapshot lets a setter bind or
        // unbind slots without breaking the loop.
        if (target.GetValue(TextBindingProperty) is Dictionary<string, Binding> bindings) foreach (var binding in bindings.Values.ToArray()) binding.Set(target, Render(binding));
    }

    private sealed record Binding(string Key, Action<object, string> Set, IReadOnlyDictionary<string, string>? Arguments, IReadOnlyDictionary<string, string>? LocalizedArguments);
}
