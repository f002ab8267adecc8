namespace Gartevan.Domain.Entities;

/// <summary>
/// 全局熱鍵動作。對齊 <c>HOTKEY_KEYS</c> 在 <c>ui/src-ui/desktop-extensions.js</c>
/// 的鍵名：toggleConnection / toggleWindow / autoFastest / openSearch / newPrivateTab / speedtest。
/// </summary>
public enum DesktopHotkeyAction
{
    /// <summary>
    /// Member order and names mirror the hotkey keys used by the front end; renaming or reordering
    /// breaks that alignment.
    /// </summary>
    ToggleConnection,
    ToggleWindow,
    AutoFastest,
    OpenSearch,
    NewPrivateTab,
    Speedtest,
}
