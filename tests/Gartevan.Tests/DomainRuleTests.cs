/*
 * Unit tests pin down pure domain rules that do no I/O. They cover how hotkey chords and hotkey
 * preference sets validate and print, who may auto-connect, and how tier names, subscription days,
 * trial seconds and USDT amounts are derived. They also cover how the UI language is resolved and
 * how TunnelHealthState turns a stream of probe outcomes into verdicts. Each test builds values
 * directly, so the numbers asserted below are the rules a change has to keep.
 */
using System.Globalization;
using Gartevan.Domain.Entities;

namespace Gartevan.Tests;

/// <summary>
/// The expected strings give the modifier flags: 1 prints as Alt, 2 as Ctrl and 4 as Shift, so 7 is
/// all three. The key is a virtual-key number where 112 prints as F1, and letters and digits are
/// their uppercase character codes.
/// </summary>
public class DesktopHotkeyTests
{
    [Fact]
    public void ChordAllowsCtrlOrAltWithLetterDigitOrFunctionKey()
    {
        Assert.Equal("Ctrl + Alt + Shift + F1", new DesktopHotkeyChord(7, 112).ToString());
        Assert.Equal("Alt + 9", new DesktopHotkeyChord(1, '9').ToString());
    }

    /// <summary>
    /// Every row must throw. 4 is Shift with no Ctrl or Alt. 10 is Ctrl plus 8, the flag the test
    /// name calls the Win key. Lowercase 'a' is not accepted as a letter key. 123, eleven past F1's
    /// 112, is the F12 the name refuses.
    /// </summary>
    [Theory]
    [InlineData(4u, 'A')]
    [InlineData(10u, 'A')]
    [InlineData(2u, 'a')]
    [InlineData(2u, 123)]
    public void ChordRefusesShiftOnlyWinKeyOtherKeysAndF12(uint modifiers, uint key)
        => Assert.Throws<ArgumentException>(() => new DesktopHotkeyChord(modifiers, key));

    [Fact]
    public void PreferencesDefaultOnlyForNullAndRebindThroughTheSameChecks()
    {
        // Defaults bind two actions to Ctrl + Alt chords. Passing an explicit empty list keeps the
        // bindings empty instead of refilling the defaults.
        var defaults = new DesktopHotkeyPreferences();
        Assert.Equal(new DesktopHotkeyChord(3, 'B'), defaults.Bindings[DesktopHotkeyAction.ToggleWindow]);
        Assert.Equal(new DesktopHotkeyChord(3, 'V'), defaults.Bindings[DesktopHotkeyAction.ToggleConnection]);
        Assert.Empty(new DesktopHotkeyPreferences(true, []).Bindings);
        // A null chord removes the action's binding, so only two keys remain. Order sorts by enum
        // value, so this also expects ToggleConnection before Speedtest.
        var changed = defaults.WithBinding(DesktopHotkeyAction.Speedtest, new(2, 'S')).WithBinding(DesktopHotkeyAction.ToggleWindow, null);
        Assert.Equal([DesktopHotkeyAction.ToggleConnection, DesktopHotkeyAction.Speedtest], changed.Bindings.Keys.Order());
    }

    [Fact]
    public void PreferencesRefuseDuplicateChordUnknownActionAndDefaultChord()
    {
        var defaults = new DesktopHotkeyPreferences();
        // Ctrl + Alt + B already belongs to ToggleWindow by default, so binding it to Speedtest is
        // a duplicate. Casting 9 gives an action the rules reject. A default chord in the
        // constructor's list is also rejected, so both ways in are checked.
        Assert.Throws<ArgumentException>(() => defaults.WithBinding(DesktopHotkeyAction.Speedtest, new(3, 'B')));
        Assert.Throws<ArgumentException>(() => defaults.WithBinding((DesktopHotkeyAction)9, new(2, 'S')));
        Assert.Throws<ArgumentException>(() => new DesktopHotkeyPreferences(false, [new((DesktopHotkeyAction)9, new(2, 'S'))]));
        Assert.Throws<ArgumentException>(() => new DesktopHotkeyPreferences(false, [new(DesktopHotkeyAction.Speedtest, default)]));
    }
}

public class AccountRuleTests
{
    /// <summary>
    /// A fixed instant makes every time-based expectation below repeatable instead of depending on
    /// the clock.
    /// </summary>
    static readonly DateTimeOffset Now = new(2025, 1, 1, 0, 0, 0, TimeSpan.Zero);

    /// <summary>
    /// Only the account status, tier, trial status and trial seconds vary. The trial has no expiry,
    /// so its remaining time comes from the seconds value.
    /// </summary>
    static UserProfile User(string status, Tier tier, string trial, long seconds = 0)
        => new("u", "1", null, false, status, new Subscription(tier), new TrialState(trial, null, seconds, null));

    [Fact]
    public void AutoConnectAllowsActiveMembersOrActiveTrialsWithTimeLeft()
    {
        // Vip with an ended trial qualifies through membership. Free qualifies only through an
        // active trial with 60 seconds left.
        Assert.True(DesktopAutoConnectPolicy.Allows(User("active", Tier.Vip, "ended"), Now));
        Assert.True(DesktopAutoConnectPolicy.Allows(User("active", Tier.Free, "active", 60), Now));
    }

    [Fact]
    public void AutoConnectRefusesInactiveAccountsAndSpentOrEndedTrials()
    {
        // Each case is refused: a null profile, a non-active status even at Platinum, an active
        // trial at zero seconds, and an Unknown tier whose 60 leftover seconds don't count because
        // the trial has ended.
        Assert.False(DesktopAutoConnectPolicy.Allows(null!, Now));
        Assert.False(DesktopAutoConnectPolicy.Allows(User("banned", Tier.Platinum, "active", 60), Now));
        Assert.False(DesktopAutoConnectPolicy.Allows(User("active", Tier.Free, "active", 0), Now));
        Assert.False(DesktopAutoConnectPolicy.Allows(User("active", Tier.Unknown, "ended", 60), Now));
    }

    [Fact]
    public void TierComesFromExactWireNamesWithUnknownFallback()
    {
        // Matching is case-sensitive: "VIP" falls back to Unknown while "vip" maps to Vip.
        Assert.Equal(Tier.Platinum, TierValues.FromWire("platinum"));
        Assert.Equal(Tier.Unknown, TierValues.FromWire("VIP"));
        Assert.Equal("普通会员", TierValues.FromWire("vip").DisplayName());
        Assert.Equal("未知等级", Tier.Unknown.DisplayName());
    }

    [Fact]
    public void RemainingDaysRoundsUpClampsAtZeroAndIsNullWithoutExpiry()
    {
        // 1.2 days left rounds up to 2. An expiry 3 days in the past clamps to 0 instead of going
        // negative. No expiry at all gives null, not 0.
        Assert.Equal(2, new Subscription(Tier.Vip, ExpireAt: Now.AddDays(1.2)).RemainingDays(Now));
        Assert.Equal(0, new Subscription(Tier.Vip, ExpireAt: Now.AddDays(-3)).RemainingDays(Now));
        Assert.Null(new Subscription(Tier.Free).RemainingDays(Now));
    }

    [Fact]
    public void TrialRemainingPrefersExpiryAndCountsNothingUnlessActive()
    {
        // With an expiry, the stored 5 seconds are ignored and 90.4 seconds rounds up to 91.
        // Without one, the 5 seconds are used. A past expiry gives 0, and a trial that isn't
        // active gives 0 even with a day left.
        Assert.Equal(91, new TrialState("active", Now.AddSeconds(90.4), 5, null).Remaining(Now));
        Assert.Equal(5, new TrialState("active", null, 5, null).Remaining(Now));
        Assert.Equal(0, new TrialState("active", Now.AddSeconds(-10), 5, null).Remaining(Now));
        Assert.Equal(0, new TrialState("ended", Now.AddDays(1), 5, null).Remaining(Now));
    }

    [Fact]
    public void UsdtAmountsFormatInvariantlyInMillionths()
    {
        // de-DE uses a comma as its decimal separator, so the dot in the expected text proves the
        // formatting ignores the current culture. The finally block restores the culture for other
        // tests.
        var culture = CultureInfo.CurrentCulture;
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            // Amounts are in millionths: 1,500,000 prints as 1.500000. With 250,000 received,
            // 1,250,000 remain and print as 1.250000.
            var payment = new UsdtPayment("T", 1_500_000, "7.1", Now, null, 0, 250_000);
            Assert.Equal("1.500000", payment.AmountText);
            Assert.Equal("1.250000", payment.RemainingText);
            // Once the received amount equals the full amount, RemainingText is null rather than
            // zero text.
            Assert.Null((payment with { ReceivedMicro = 1_500_000 }).RemainingText);
        }
        finally { CultureInfo.CurrentCulture = culture; }
    }
}

public class DesktopAppearanceTests
{
    /// <summary>
    /// A supported preference such as ja wins, while an unsupported one such as fr falls back to
    /// the system tag. Hant, HK and Hans map to the two Chinese variants whether the tag uses
    /// underscores or hyphens. Case is lowered and the region dropped ("ES" gives "es"). "kok" is
    /// not taken for "ko", so matching is on the whole language subtag. Null gives en.
    /// </summary>
    [Theory]
    [InlineData("ja", "zh-CN", "ja")]
    [InlineData("system", "zh_Hant_TW", "zh-TW")]
    [InlineData("system", "zh-HK", "zh-TW")]
    [InlineData("system", "zh-Hans-CN", "zh-CN")]
    [InlineData("fr", "ko-KR", "ko")]
    [InlineData("system", "ES", "es")]
    [InlineData("system", "kok-IN", "en")]
    [InlineData("system", null, "en")]
    public void ResolveLanguageKeepsAValidChoiceElseMapsTheSystemTag(string preference, string? system, string expected)
        => Assert.Equal(expected, DesktopAppearance.ResolveLanguage(preference, system!));
}

public class TunnelHealthStateTests
{
    /// <summary>
    /// Once the threshold is reached, each further rejection reports CredentialInvalid again
    /// instead of starting a new count.
    /// </summary>
    [Fact]
    public void RejectionsReachThresholdAndKeepReporting()
    {
        // The 2 is the rejection count that first yields CredentialInvalid. The 3 governs the
        // unreachable streak in the next test.
        var state = new TunnelHealthState(2, 3);
        Assert.Equal(TunnelHealthVerdict.KeepConnected, state.Observe("rejected", "ok"));
        Assert.Equal(TunnelHealthVerdict.CredentialInvalid, state.Observe("rejected", "ok"));
        Assert.Equal(TunnelHealthVerdict.CredentialInvalid, state.Observe("rejected", "ok"));
    }

    [Fact]
    public void HandshakeFailuresAndUnreachableShareOneStreakThatOtherKindsClear()
    {
        var state = new TunnelHealthState(2, 3);
        // unreachable and handshake_failed build one streak that reaches NodeUnreachable at the
        // unreachable observed next after "mystery". The unknown kind "mystery" only returns
        // KeepConnected. The rejection observed after NodeUnreachable still gives KeepConnected
        // even though an earlier rejection happened, so the failures in between cleared it.
        state.Observe("unreachable", "");
        state.Observe("rejected", "");
        state.Observe("unreachable", "");
        state.Observe("handshake_failed", "");
        Assert.Equal(TunnelHealthVerdict.KeepConnected, state.Observe("mystery", ""));
        Assert.Equal(TunnelHealthVerdict.NodeUnreachable, state.Observe("unreachable", ""));
        Assert.Equal(TunnelHealthVerdict.KeepConnected, state.Observe("rejected", ""));
    }

    [Fact]
    public void SuccessClearsEvidenceAndReportsRetiredNodes()
    {
        var state = new TunnelHealthState(2, 3);
        state.Observe("rejected", "");
        // A success with "online" clears the earlier rejection, so the next rejection is again
        // only the first. A success with "retired" reports NodeRetired.
        Assert.Equal(TunnelHealthVerdict.KeepConnected, state.Observe("success", "online"));
        Assert.Equal(TunnelHealthVerdict.KeepConnected, state.Observe("rejected", ""));
        Assert.Equal(TunnelHealthVerdict.NodeRetired, state.Observe("success", "retired"));
    }
}
