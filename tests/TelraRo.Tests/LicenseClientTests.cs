using Licensing;
using Localization;
using Stubs;
using TelraRo.App;
using TelraRo.Core.Licensing;
using Xunit;

namespace TelraRo.Tests;

// The licence client through its own requests, against the stand-in server (whose licence check always refuses).
public class LicenseClientTests : IDisposable
{
    const string Email = "player@example.com", Password = "password1";
    readonly LicenseServer _server = new();
    /// <summary>
    /// xUnit creates a class instance per test, so each test gets its own store folder.
    /// </summary>
    readonly string _dir = Path.Combine(Path.GetTempPath(), "telraro-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// Every client reads the same license.json, so a second client sees what an earlier one saved,
    /// as after a restart.
    /// </summary>
    LicenseClient Client(LicenseConfig? config = null) =>
        new(config ?? _server.Config, "1.0.0", new LicenseStore(Path.Combine(_dir, "license.json")));

    [Fact]
    public async Task Sign_in_keeps_the_session_and_the_licence_check_then_reports_the_refusal()
    {
        _server.AddAccount(Email, Password);
        using var client = Client();

        // Activation answers false even with the right password because the licence is refused;
        // the session is still kept.
        Assert.False(await client.ActivateLicenseAsync(Email, Password));

        Assert.Equal(LicenseStatus.Denied, client.Status);
        Assert.Equal(StringTable.GetString308(), client.GetStatusDetail());
        Assert.True(client.HasRefreshToken());
        Assert.Equal(Email, client.LastSignInEmail());
        // This computer is registered under its machine hash.
        Assert.Equal(MachineFingerprint.ComputeMachineHash(), Assert.Single(client.Devices).Id);
        using var restarted = Client();
        Assert.True(restarted.HasRefreshToken() && restarted.HasStoredLicense);
    }

    [Fact]
    public async Task A_refused_licence_for_a_cancelled_plan_shows_the_lock_screen()
    {
        _server.AddAccount(Email, Password, state: ServerAccountState.Cancelled);
        using var client = Client();

        Assert.False(await client.ActivateLicenseAsync(Email, Password));

        // The account is checked as of the current time.
        AccountState state = AccountStateMapper.StateFromLicense(client, DateTimeOffset.Now, Email);
        Assert.Equal(AccountKind.PlanEnded, state.Kind);
        Assert.Equal(AccessScreen.LockScreen, AccountStateMapper.ScreenFor(client.Status, client.HasStoredLicense, state));
    }

    [Fact]
    public async Task Wrong_password_and_unconfirmed_account_stay_signed_out_with_their_reason()
    {
        _server.AddAccount(Email, Password);
        _server.AddAccount("new@example.com", Password, confirmed: false);
        using var client = Client();

        Assert.False(await client.ActivateLicenseAsync(Email, "wrong-password"));
        // A wrong password leaves no token and a client that is not busy.
        Assert.Equal((LicenseStatus.SignedOut, StringTable.GetString343(), false), (client.Status, client.GetStatusDetail(), client.IsBusy));
        Assert.False(client.HasRefreshToken());

        Assert.False(await client.ActivateLicenseAsync("new@example.com", Password));
        // Unlike a wrong password, an unconfirmed account leaves IsBusy true.
        Assert.Equal((StringTable.GetString332(), true), (client.GetStatusDetail(), client.IsBusy));
    }

    [Fact]
    public async Task Sign_up_and_the_emailed_code_open_the_account()
    {
        using var client = Client();

        Assert.Equal(SignUpOutcome.NeedsConfirmation, await client.BeginSignUpAsync(Email, Password));
        // The sign-up mail starts a cooldown for that address and kind.
        Assert.True(client.Throttle.GetRemainingCooldown(EmailKind.SignUpCode, Email) > TimeSpan.Zero);
        // A resend within the cooldown is held back and sends nothing.
        string? code = _server.LastCode(Email);
        Assert.False(await client.ResendVerificationAsync(Email));
        Assert.Equal(code, _server.LastCode(Email));

        // A wrong code neither signs in nor stores a token.
        Assert.False(await client.ActivateAsync(Email, "000000"));
        Assert.Equal(StringTable.GetString346(), client.GetStatusDetail());
        Assert.False(client.HasRefreshToken());

        // The right code signs in, yet the call still answers false because the licence is
        // refused.
        Assert.False(await client.ActivateAsync(Email, code!));
        Assert.True(client.HasRefreshToken());
        Assert.Equal(LicenseStatus.Denied, client.Status);

        // Signing up again with a registered address signs in with the password given.
        using var other = Client();
        // The outcome is Failed, yet Denied rather than SignedOut shows the password signed in.
        Assert.Equal(SignUpOutcome.Failed, await other.BeginSignUpAsync(Email, Password));
        Assert.Equal(LicenseStatus.Denied, other.Status);
    }

    [Fact]
    public async Task Forgotten_password_is_reset_with_the_emailed_code_and_a_password_is_changed()
    {
        _server.AddAccount(Email, Password);
        using var client = Client();

        Assert.True(await client.SendPasswordResetAsync(Email));
        // The "short" password is refused. The valid one resets and signs in, and the call answers
        // false only because of the licence.
        Assert.False(await client.ResetPasswordAsync(Email, _server.LastCode(Email)!, "short"));
        Assert.False(await client.ResetPasswordAsync(Email, _server.LastCode(Email)!, "another-pass1"));
        Assert.True(client.HasRefreshToken());

        Assert.True(await client.HasPasswordAsync());
        // After the reset, changing from the old password and from the reset password give
        // different answers.
        Assert.Equal(StringTable.GetString869(), await client.UpdatePasswordAsync(Password, "third-pass1", "third-pass1"));
        Assert.Equal(StringTable.GetString26(), await client.UpdatePasswordAsync("another-pass1", "third-pass1", "third-pass1"));

        using var again = Client();
        // Denied rather than SignedOut proves the third password was accepted.
        Assert.False(await again.ActivateLicenseAsync(Email, "third-pass1"));
        Assert.Equal(LicenseStatus.Denied, again.Status);
    }

    [Fact]
    public async Task Computers_are_listed_with_this_one_first_and_one_may_be_removed_a_month()
    {
        _server.AddAccount(Email, Password);
        using var client = Client();
        await client.ActivateLicenseAsync(Email, Password);
        _server.AddDevice(Email, "laptop", "Laptop");
        _server.AddDevice(Email, "desk", "Desk");

        ComputerListing listing = await client.LoadDevicesAsync();
        Assert.True(listing.GetComputers()[0].IsCurrent);
        // Three computers are listed, with one removal allowed.
        Assert.Equal((3, 1), (listing.GetComputers().Count, listing.GetMaxComputers()));

        // The current computer cannot be removed. Laptop uses the one removal, so desk is refused
        // and the allowance drops to 0.
        Assert.Equal(StringTable.im(), await client.RemoveDeviceAsync(MachineFingerprint.ComputeMachineHash()));
        Assert.Equal(StringTable.GetString26(), await client.RemoveDeviceAsync("laptop"));
        Assert.Equal(StringTable.iO(), await client.RemoveDeviceAsync("desk"));
        listing = await client.LoadDevicesAsync();
        Assert.Equal((2, 0), (listing.GetComputers().Count, listing.GetMaxComputers()));
    }

    [Fact]
    public async Task The_refresh_token_rotates_and_the_old_one_signs_out()
    {
        _server.AddAccount(Email, Password);
        using (var first = Client())
            await first.ActivateLicenseAsync(Email, Password);
        // The store is snapshotted before the token rotates, so the old token can be replayed.
        string stale = File.ReadAllText(Path.Combine(_dir, "license.json"));

        using var client = Client();
        string? before = client.Record().RefreshToken;
        await client.RefreshInBackgroundAsync();
        Assert.NotEqual(before, client.Record().RefreshToken);
        Assert.Equal(LicenseStatus.Denied, client.Status);

        // Restoring the snapshot makes the next client present the rotated-out token.
        File.WriteAllText(Path.Combine(_dir, "license.json"), stale);
        using var replayed = Client();
        await replayed.RefreshInBackgroundAsync();
        // Replaying a used token signs out and clears the stored token.
        Assert.Equal(LicenseStatus.SignedOut, replayed.Status);
        Assert.False(replayed.HasRefreshToken());
    }

    [Fact]
    public async Task Consent_is_asked_until_accepted_and_declining_signs_out()
    {
        _server.AddAccount(Email, Password);
        using var client = Client();
        await client.ActivateLicenseAsync(Email, Password);

        Assert.True(await client.NeedsConsentAsync());
        Assert.True(await client.AcceptConsentAsync());
        Assert.False(await client.NeedsConsentAsync());

        var link = await client.GetPlanLinkAsync(false, StringTable.GetString26());
        Assert.StartsWith("https://" + StringTable.GetString247() + "/", link.Link);

        client.ClearAgreement();
        Assert.Equal(LicenseStatus.SignedOut, client.Status);
        // Once signed out there is no session to ask, so the answer is null.
        Assert.Null(await client.NeedsConsentAsync());
    }

    [Fact]
    public async Task Offline_with_no_stored_pass_keeps_the_session_without_access()
    {
        // The stored session has a token but no licence data.
        new LicenseStore(Path.Combine(_dir, "license.json")).Save(new LicenseData { RefreshToken = "session" });
        LicenseConfig down = _server.Config;
        // The config is captured before the server is disposed, so the client points at a server
        // that no longer answers.
        _server.Dispose();

        using var client = Client(down);
        await client.RefreshInBackgroundAsync();

        // Unreachable leaves the client Offline, and the token is kept for a later retry.
        Assert.Equal(LicenseStatus.Offline, client.Status);
        Assert.True(client.HasRefreshToken());
    }
}
