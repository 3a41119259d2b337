using System.Threading.Tasks;
using TelraRo.Core.Licensing;

namespace Licensing;

/// <summary>
/// The launch path, between "the user asked for the main window" and the window actually opening: sign them in
/// if they are not, ask the site whether this build has to stop, otherwise show the window.
/// </summary>
public sealed class LaunchGate
{
    private readonly ILaunchScreens _screens;
    /// <summary>
    /// StartAsync and the sign-in callback share this one cached task, so the site is asked at most
    /// once per instance.
    /// </summary>
    private Task<MinimumGate>? _minimumGateCheck;

    /// <summary>Creates the flow over the host's screens.</summary>
    public LaunchGate(ILaunchScreens screens)
    {
        _screens = screens;
    }

    /// <summary>Kicks off the denylist check once; later calls join it.</summary>
    public Task<MinimumGate> GetMinimumGate() => _minimumGateCheck ??= CheckMinimumGateAsync();

    private async Task<MinimumGate> CheckMinimumGateAsync()
    {
        try
        {
            return await _screens.CheckRequiredAsync();
        }
        catch
        {
            // A denylist question with no answer is treated as allow.
            return MinimumGate.Allow;
        }
    }

    /// <summary>
    /// Signs the user in when needed, then joins the denylist check: a failed sign-in quits, a refused build shows the
    /// required-update screen and quits, otherwise the main window opens - true on the main window, false otherwise.
    /// </summary>
    public async Task<bool> StartAsync()
    {
        if (_screens.NeedsSignIn)
        {
            bool signedIn;
            try
            {
                // An exception from sign-in is handled the same way as a refused sign-in.
                signedIn = await _screens.SignInAsync(SignInSeenAsync);
            }
            catch
            {
                signedIn = false;
            }

            if (!signedIn)
            {
                _screens.CloseLeftovers();
                _screens.Quit();
                return false;
            }
        }

        // This joins the check that may already be running from sign-in. A check that threw has
        // already become Allow.
        if (await GetMinimumGate() == MinimumGate.UpdateRequired)
        {
            _screens.CloseLeftovers();
            // The finally block makes Quit run even when showing the update screen throws.
            try
            {
                _screens.ShowRequiredUpdate();
            }
            finally
            {
                _screens.Quit();
            }

            return false;
        }

        _screens.ShowMain();
        return true;
    }

    private async Task<bool> SignInSeenAsync()
    {
        // This gives the sign-in screen false once the build is refused, so it can stop early.
        return await GetMinimumGate() != MinimumGate.UpdateRequired;
    }
}
