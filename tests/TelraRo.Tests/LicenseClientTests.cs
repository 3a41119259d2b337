using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Licensing;
using Localization;
using Stubs;
using TelraRo.Core.Licensing;
using Xunit;

namespace TelraRo.Tests;

// The licence client through its own requests, against the stand-in server (whose licence check always refuses).
public class LicenseClientTests : IDisposable
{
    const string Email = "player@example.com", Password = "password1";
    readonly LicenseServer _server = new();
    readonly string _dir = Path.Combine(Path.GetTempPath(), "telraro-test-" + Guid.NewGuid().ToString("N"));

    public void Dispose() => _server.Dispose();

    LicenseClient Client(LicenseConfig? config = null, IReadOnlyList<LicenseKey>? keys = null) =>
        new(config ?? _server.Config, "1.0.0", new LicenseStore(Path.Combine(_dir, "license.json")), keys);

    [Fact]
    public async Task Sign_in_keeps_the_session_and_the_licence_check_then_reports_the_refusal()
    {
        _server.AddAccount(Email, Password);
        using var client = Client();

        Assert.False(await client.ActivateLicenseAsync(Email, Password));

        Assert.Equal(LicenseStatus.Denied, client.Status);
        Assert.Equal(StringTable.GetString308(), client.GetStatusDetail());
        Assert.True(client.HasRefreshToken());
        Assert.Equal(Email, client.LastSignInEmail());
        Assert.Equal(MachineFingerprint.ComputeMachineHash(), Assert.Single(client.Devices).Id);
        using var restarted = Client();
        Assert.True(restarted.HasRefreshToken() && restarted.HasStoredLicense);
    }

    [Fact]
    public async Task Wrong_password_and_unconfirmed_account_stay_signed_out_with_their_reason()
    {
        _server.AddAccount(Email, Password);
        _server.AddAccount("new@example.com", Password, confirmed: false);
        using var client = Client();

        Assert.False(await client.ActivateLicenseAsync(Email, "wrong-password"));
        Assert.Equal((LicenseStatus.SignedOut, StringTable.GetString343(), false), (client.Status, client.GetStatusDetail(), client.IsBusy));
        Assert.False(client.HasRefreshToken());

        Assert.False(await client.ActivateLicenseAsync("new@example.com", Password));
        Assert.Equal((StringTable.GetString332(), true), (client.GetStatusDetail(), client.IsBusy));
    }

    [Fact]
    public async Task Sign_up_and_the_emailed_code_open_the_account()
    {
        using var client = Client();

        Assert.Equal(SignUpOutcome.NeedsConfirmation, await client.BeginSignUpAsync(Email, Password));
        Assert.True(client.Throttle.GetRemainingCooldown(EmailKind.SignUpCode, Email) > TimeSpan.Zero);
        // A resend within the cooldown is held back and sends nothing.
        string? code = _server.LastCode(Email);
        Assert.False(await client.ResendVerificationAsync(Email));
        Assert.Equal(code, _server.LastCode(Email));

        Assert.False(await client.ActivateAsync(Email, "000000"));
        Assert.Equal(StringTable.GetString346(), client.GetStatusDetail());
        Assert.False(client.HasRefreshToken());

        Assert.False(await client.ActivateAsync(Email, code!));
        Assert.True(client.HasRefreshToken());
        Assert.Equal(LicenseStatus.Denied, client.Status);

        // Signing up again with a registered address signs in with the password given.
        using var other = Client();
        Assert.Equal(SignUpOutcome.Failed, await other.BeginSignUpAsync(Email, Password));
        Assert.Equal(LicenseStatus.Denied, other.Status);
    }

    [Fact]
    public async Task Forgotten_password_is_reset_with_the_emailed_code_and_a_password_is_changed()
    {
        _server.AddAccount(Email, Password);
        using var client = Client();

        Assert.True(await client.SendPasswordResetAsync(Email));
        Assert.False(await client.ResetPasswordAsync(Email, _server.LastCode(Email)!, "short"));
        Assert.False(await client.ResetPasswordAsync(Email, _server.LastCode(Email)!, "another-pass1"));
        Assert.True(client.HasRefreshToken());

        Assert.True(await client.CheckLicenseAsync());
        Assert.Equal(StringTable.GetString869(), await client.UpdatePasswordAsync(Password, "third-pass1", "third-pass1"));
        Assert.Equal(StringTable.GetString26(), await client.UpdatePasswordAsync("another-pass1", "third-pass1", "third-pass1"));

        using var again = Client();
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
        Assert.Equal((3, 1), (listing.GetComputers().Count, listing.GetMaxComputers()));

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
        string stale = File.ReadAllText(Path.Combine(_dir, "license.json"));

        using var client = Client();
        string? before = client.Record().RefreshToken;
        await client.RefreshInBackgroundAsync();
        Assert.NotEqual(before, client.Record().RefreshToken);
        Assert.Equal(LicenseStatus.Denied, client.Status);

        File.WriteAllText(Path.Combine(_dir, "license.json"), stale);
        using var replayed = Client();
        await replayed.RefreshInBackgroundAsync();
        Assert.Equal(LicenseStatus.SignedOut, replayed.Status);
        Assert.False(replayed.HasRefreshToken());
    }

    [Fact]
    public async Task Consent_is_asked_until_accepted_and_declining_signs_out()
    {
        _server.AddAccount(Email, Password);
        using var client = Client();
        await client.ActivateLicenseAsync(Email, Password);

        Assert.True(await client.CheckSubscriptionAsync());
        Assert.True(await client.AcceptConsentAsync());
        Assert.False(await client.CheckSubscriptionAsync());

        var link = await client.SignInAsync(false, StringTable.GetString26());
        Assert.StartsWith("https://" + StringTable.GetString247() + "/", link.Email);

        client.ClearAgreement();
        Assert.Equal(LicenseStatus.SignedOut, client.Status);
        Assert.Null(await client.CheckSubscriptionAsync());
    }

    public enum PassCase { Good, Tampered, WrongKey, Expired, OtherComputer, None }

    [Theory]
    [InlineData(PassCase.Good, LicenseStatus.Valid)]
    [InlineData(PassCase.Tampered, LicenseStatus.Offline)]
    [InlineData(PassCase.WrongKey, LicenseStatus.Offline)]
    [InlineData(PassCase.Expired, LicenseStatus.Offline)]
    [InlineData(PassCase.OtherComputer, LicenseStatus.Offline)]
    [InlineData(PassCase.None, LicenseStatus.Offline)]
    public async Task Offline_the_stored_pass_keeps_access_only_while_it_is_signed_for_this_computer_and_unexpired(PassCase pass, LicenseStatus expected)
    {
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        using var otherKey = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        string device = pass == PassCase.OtherComputer ? "another-computer" : MachineFingerprint.ComputeMachineHash();
        DateTimeOffset expires = DateTimeOffset.UtcNow.AddMinutes(pass == PassCase.Expired ? -1 : 60);
        string signed = SignPass(pass == PassCase.WrongKey ? otherKey : key, device, expires);
        if (pass == PassCase.Tampered) signed = SignPass(key, device, expires.AddDays(30)).Split('.')[0] + "." + signed.Split('.')[1];
        new LicenseStore(Path.Combine(_dir, "license.json")).Save(new LicenseData { RefreshToken = "session", Pass = pass == PassCase.None ? null : signed });
        LicenseConfig down = _server.Config;
        _server.Dispose();

        using var client = Client(down, [new LicenseKey(null!, key.ExportSubjectPublicKeyInfo())]);
        await client.RefreshInBackgroundAsync();

        Assert.Equal(expected, client.Status);
        Assert.True(client.HasRefreshToken());
    }

    internal static string SignPass(ECDsa key, string device, DateTimeOffset expires)
    {
        var payload = new Dictionary<string, object>
        {
            [StringTable.GetString260()] = "pass-1", [StringTable.GetString261()] = device, [StringTable.GetString262()] = Email,
            [StringTable.GetString263()] = "plan", [StringTable.GetString264()] = expires.AddHours(-6).ToUnixTimeSeconds(),
            [StringTable.GetString265()] = expires.ToUnixTimeSeconds(),
        };
        string head = B64(JsonSerializer.SerializeToUtf8Bytes(payload));
        return head + "." + B64(key.SignData(Encoding.ASCII.GetBytes(head), HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation));
    }

    internal static string B64(byte[] data) => Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
