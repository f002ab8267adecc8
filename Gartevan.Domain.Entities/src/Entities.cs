/*
 * Defines immutable desktop settings and account records. A hotkey chord checks its modifier bits
 * and key when built. Hotkey preferences copy and check action-to-chord bindings, and each change
 * builds a new instance through the same checks. A static policy decides auto-connect from a
 * user's status, membership and trial.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Gartevan.Domain.Entities
{
    public readonly record struct DesktopHotkeyChord : IEquatable<DesktopHotkeyChord>
    {
        public DesktopHotkeyChord(uint modifiers, uint key)
        {
            // Modifier bits are 1 Alt, 2 Ctrl and 4 Shift; any other bit, or neither Ctrl nor Alt,
            // is rejected. Keys 112 to 135 print as F1 to F24, so 123 is F12, which is excluded.
            if ((modifiers & ~7u) != 0 || (modifiers & 3u) == 0
                || key is not ((>= (uint)'A' and <= (uint)'Z') or (>= (uint)'0' and <= (uint)'9') or (>= 112 and <= 135))
                || key == 123)
            {
                throw new ArgumentException("Use Ctrl or Alt, with a letter, digit or function key other than F12.");
            }
            Modifiers = modifiers;
            Key = key;
        }
        public uint Modifiers { get; }
        public uint Key { get; }
        /// <summary>
        /// Prints Ctrl, Alt and Shift in that fixed order; for example, modifiers 6 with key 113
        /// gives "Ctrl + Shift + F2".
        /// </summary>
        public override string ToString() =>
            ((Modifiers & 2) != 0 ? "Ctrl + " : "") + ((Modifiers & 1) != 0 ? "Alt + " : "")
            + ((Modifiers & 4) != 0 ? "Shift + " : "") + (Key >= 112 ? "F" + (Key - 111) : ((char)Key).ToString());
    }
    public sealed partial class DesktopHotkeyPreferences
    {
        public DesktopHotkeyPreferences(bool enabled = false, IEnumerable<KeyValuePair<DesktopHotkeyAction, DesktopHotkeyChord>>? bindings = null)
        {
            // Null bindings yield two defaults, Ctrl + Alt + B and Ctrl + Alt + V; supplied
            // bindings are copied, so later changes to the source do not reach this instance.
            var copy = bindings?.ToDictionary(x => x.Key, x => x.Value) ?? new() { [DesktopHotkeyAction.ToggleWindow] = new(3, 'B'), [DesktopHotkeyAction.ToggleConnection] = new(3, 'V') };
            if (copy.Count > 6 || copy.Keys.Any(x => !Enum.IsDefined(x)) || copy.Values.Distinct().Count() != copy.Count) throw new ArgumentException("Unknown action or duplicate shortcut.");
            // Rebuilding each chord reruns the constructor checks, which catches default struct
            // values because those skip the constructor.
            foreach (var chord in copy.Values) _ = new DesktopHotkeyChord(chord.Modifiers, chord.Key);
            Enabled = enabled; Bindings = new System.Collections.ObjectModel.ReadOnlyDictionary<DesktopHotkeyAction, DesktopHotkeyChord>(copy);
        }
        public bool Enabled { get; }
        public IReadOnlyDictionary<DesktopHotkeyAction, DesktopHotkeyChord> Bindings { get; }
        public DesktopHotkeyPreferences WithEnabled(bool enabled) => new(enabled, Bindings);
        public DesktopHotkeyPreferences WithBinding(DesktopHotkeyAction action, DesktopHotkeyChord? chord)
        {
            if (!Enum.IsDefined(action)) throw new ArgumentException("Unknown action.");
            var copy = Bindings.ToDictionary(x => x.Key, x => x.Value);
            // A null chord removes the binding, and the new instance rejects a chord that another
            // action already uses.
            if (chord is { } value) copy[action] = value; else copy.Remove(action);
            return new(Enabled, copy);
        }
    }
    public sealed record DesktopPreferences(bool AutoConnect = false, bool CloseToTray = true, string Language = "zh-CN", string Theme = "light");
    public static class DesktopAutoConnectPolicy
    {
        /// <summary>
        /// Null users are refused; otherwise the account must be active and either a member or on
        /// an active trial with time remaining.
        /// </summary>
        public static bool Allows(UserProfile user, DateTimeOffset now) => user is not null && user.Status is "active"
            && (user.Subscription.IsMember || (user.Trial.Status is "active" && user.Trial.Remaining(now) > 0));
    }
    public sealed record AccountDevice(string Id, string Platform, string Model, string OsVersion, string AppVersion, DateTimeOffset LastActiveAt, DateTimeOffset CreatedAt, bool IsCurrent);
    public sealed record AccountDevices(IReadOnlyList<AccountDevice> Devices, int DeviceLimit);
    public sealed record OperationsContent(string Id, string Title, string Body, DateTimeOffset UpdatedAt, bool Read, string Link, string Category = "system", string? ImageUrl = null)
    {
        /// <summary>
        /// Unrecognized categories fall back to system, so CategoryLabel only sees the six known
        /// values.
        /// </summary>
        public string NoticeCategory => Category is "membership" or "activity" or "node" or "security" or "update" ? Category : "system";
        public string CategoryLabel => NoticeCategory switch { "membership" => "会员", "activity" => "活动", "node" => "线路", "security" => "账号安全", "update" => "更新", _ => "系统" };
    }
}
