/*
 * Checks two tray helpers that need no service: parsing of the sign-in callback link and the texts
 * and toggle visibility derived from a StatusDto.
 */
using BelroRix.Ipc;

namespace BelroRix.Tests;

public class TrayRulesTests
{
    [Fact]
    public void DeepLink_accepts_only_the_auth_callback_and_decodes_its_values()
    {
        // The %2B escape must decode to a plus sign in the handoff value.
        Assert.True(DeepLink.TryParse("cz.nic.hedgehog://auth/?handoff=a%2Bb&x=1", out var handoff, out var error));
        Assert.Equal(("a+b", null), (handoff, error));

        // The scheme and host match case-insensitively, and the slash before the query is
        // optional.
        Assert.True(DeepLink.TryParse("CZ.NIC.HEDGEHOG://AUTH?error=provider", out handoff, out error));
        Assert.Equal((null, "provider"), (handoff, error));

        // Null, blank, a missing scheme, a different scheme and a different host are all rejected,
        // and both outputs come back null.
        foreach (var bad in new[] { null, " ", "auth?handoff=1", "https://auth/?handoff=1", "cz.nic.hedgehog://other/?handoff=1" })
        {
            Assert.False(DeepLink.TryParse(bad, out handoff, out error));
            Assert.Equal((null, null), (handoff, error));
        }
    }

    [Fact]
    public void Policy_view_explains_a_locked_toggle_and_hides_it()
    {
        var locked = new StatusDto("Inactive", null, null, true, Array.Empty<string>(), ProtectionEnabled: false, ToggleLocked: true);
        Assert.False(AppPolicyView.ShowToggle(locked));
        Assert.Equal("Turned off by administrator", AppPolicyView.Headline(locked));
        Assert.Equal("BelroRix was turned off by your administrator.", AppPolicyView.SubText(locked));

        // The copy changes only the lock, so any difference in the view comes from ToggleLocked
        // alone.
        var paused = locked with { ToggleLocked = false };
        Assert.True(AppPolicyView.ShowToggle(paused));
        Assert.Equal("Paused", AppPolicyView.Headline(paused));
        Assert.StartsWith("DNS handed back to your network.", AppPolicyView.SubText(paused));
    }
}
