/*
 * Runs a local redirect-based authorization flow. GenerateVerifier and ComputeChallenge produce a
 * random secret and its SHA-256 digest, and BuildAuthorizeUrl embeds that challenge, a redirect
 * URI and a state value in an authorize URL. StartListener opens an HttpListener on a port found
 * free on the loopback address, and WaitForCallbackAsync waits on it for the redirect and returns
 * the code and state it carries. The listener from StartListener is handed to
 * WaitForCallbackAsync, which closes it on every exit, so each listener serves a single callback.
 */
namespace Licensing;

public static class LoopbackFlow
{

    private const string LogoPngBase64 = "iVBORw0KGgoAAAANSUhEUgAAAIAAAACACAYAAADDPmHLAAAPLUlEQVR4nOydCWxU1RrHvy60UkrBQum4wTOA4FMQEBXBiIry5AkEg4QniqgEoiS+oEYlLGHRp4jLixuCIAHRuIAGHvu+r4HwIBBAljz2lgIFWii0Bd73v/QMp7d3pndm7sw9d+b8ksld5l5o5vvOd875vu98J5WiwM0339wwLS2tB582TUpK8vExF59r1675+DqLNAHh3+gc/0b5fIpPHl/juO/KlSszT506dZwcJokcAkJPT0//B5/24k9b0jgKK8I1Pmzgz4zS0tI/CgsLD5MDRKwAPp/vMf7b/sVa2540MYN/8/X8GXny5MmlFAFhK0BOTk6rlJSUf/PpY6RxDVaCpdw9DOHuYSuFQcgKwC3+r3wYzf9xT271jnUhmvCp6B5msCKMYEX4M5R3QxJgbm5uf5b5eD5NI42KlF69evWf3C1MtPtCis3narDwJ7LwR4Xwjib2pLCMumZmZvqKi4sX8PW16l6o1gJkZWVl16xZcx7/w+1I4xkwNigpKel9/vz5M8GeC6oADRo0aJmcnPwfPm1EGi/yv/Ly8qd5XLA30APJQV5OrejvtfC9y19SU1Mn8zE10AMB+3Pu88ezAjxLGq/TsFatWrkXLlyYa/WlpQKw8Aez8IeRJi5gWbbNyMjIZyXYUuU78w3u9zvzCwv4k0yauIEHhWU8RexeUFCwUL5vFjKmEVO18OMPlmkNHtBPIZPVryRo9vL15QdvIU1cAtlCxvI9WQFS2Ezofj/OYRkPJckK+BWgovU3IU1cwzJuKlsBoQC69ScQFVbAwFCAevXqNdWtP3GAFWCZN8e5oQDsLepBGldp1aoVTZo0icaMGUOxQMhcuAi1ArhEnTp16MMPP8QYjDieTwMGDKAYAZmPTcrJyfHx/PC4Tu6IPUOHDqUHH3yQ2EGDfpneeOMNOn7c8bxPS5BEUlZWVhcBnx5a+LGlX79+9Oyz18MsED5+fliBWAkfQOY1atT4OxSgFWliwsMPP0zvvPMOpaSkGC3+eiYX0ebNm2nLli3kAu0wBqhLmqjSqFEjGjVqFNWvX7+S4EFpaSl99NFH5BK+1IqFG5ooMXr0aGrbtm0VwQu+/fZbcgvIHhZAK0AUeOqpp2jw4MH+ayF8+cjhWVq1ahW5iC+1YrkWaZyBw+k0btw45FT4W72V8MHEibaTd6MCZI8uoA5pHOHtt9+mzp07BzT3aGji/qVLl2jNmjXkJpB9Kmki5r777qP333+fbrrpJkvBC+TvfvrpJ1IBrQAR8sUXX9A999xjzOdBIHMvHy9fvkxz584lFdCZP2GCQd6SJUvo3nvvNeb1wI7wwYwZM0gVtAUIg6+++soI3rAL3RAq+va0tDRi16pxzh42/7No7cXFxca5GGzPnDmTVEFbgBDAfH758uVGnw/MZh+C5yib/3kIHOMCKIp47sCBA6QS2gLY5JtvvqEWLVoY56Ili1G9bAmsEMEe8P3335NKaAtQDYjWodWjrxfIfbpQAivh4z5CvPLUb9euXaQS2gIEAZ68Hj16VBGuuIa5FyYffb3Vc/D1C1asWEGqoRXAgtq1axteultvvbXKdxjxY8CH/l707eXl5ZWekS1DSUmJcQ/XEyZMINXQCmDiueeeo0GDBlVqzRA0BJ6enu6f8snAzMsI4YsuAJw8eZJURCtABfXq1aMvv/zS3+ph2kVLl0f2VggLYB4ToM/HEYNAVRw/ZrQCMI888ogRthVCx9TNqqVbIbdyWfg4QgHE9axZs0hFEn4W8N5779H48eNR9Qy1DqlWrVqWwj9z5gz9/vvv1KVLF8MRJJBH+fJsAPeFnyCWqV6hkrAWACb/008/pfvvvz/gM5iyrVu3zojabd++3X9ffgfm38ofgFkBwPXSpRGV8osqCakATz75pJGilZVVuWrt+fPnacOGDYbA165da7R6M5mZmdS+/Y2amFAAK38AFEAohUquXzMJpwDIyEXcXrB//35D2KtXr7aVmNmhQ4dK11AA0fLFUXQLUIaCggJSmYRRALRctHpk5i5evJi2bdtGK1eupGPHjoX073Ts2NF/DkGbB35AzP1x7XLKV7Uk+Xy+amvJxQNPPPGEMbqfP38+RQKUJjs72ziHmYewzbGAs2fP+vP9u3XrRiqTMBYA/vxIufvuu/3CB/IAUL4nlKGoqIhURweDQgCBIRk5yicQzh/c37FjB6mOdgSFwEMPPeQ/lx1AMsICAPgNVEcrgE1q1qxpeAwF5gAQkBUCSrBv3z5SHa0ANjGbf6vWL5w/4PBhRzb0iDpaAWwit34g3LwyyAkU5h+zBS+gFcAm7dpVLpYuK4B5BRDwQv8P4nIW8MADD5CTIFCEFb4ysgLIvn8gn6tOXCnAbbfdRt99913QAE84yL5/gTwFxBHmX3Do0CHyCnGjAK+//jotWLCAmjRpQlOnTiUnMVsUYe7FfN+sDAgoeQXPjwHQ6rEaV6RsT5kyxXDGOAniB1bImT/iGixcuJC8gqcVoGfPnkbJlYyMDP+92bNnk5PceeedxhjACuH7l30COBcrgbyAJxUAkT2kcGF9ngwSL5z2v1sNKOUVQWZX8NGjR8lLeE4B0McjJQum38y8efPIaawUQAgeUUCz+Xep2FPYeGoQ+Pjjj9OPP/5oKXy0/GXLlpHTWM0oRKgXQjdnBIku6IUXXqBPPvmEVMczFuC1114z8vUDEY1VN+j/UdnLCrP5F8oAJk+ebOQcogaQ6iivAEji+OCDD4zSK8FAlo/TYDWwFWIMYJ5tIK18+vTp/mlhfn4+qY7SCoDki6+//rrSwsxAIMXLadq0aWN5H+Ze5P2Ziz/IA8Ro/E1Oo6wCoJ/HUmqr9Xlmjhw5EpXsG3MEUADhY9GneT2ALHxcz5kzh1RHSQWA0OHQueUWe9sXRaPoAhQw0PxfrPiRka8hfIwHzp07R6qjnAKgfDrq5tsVPigsLCSnCRZPkP3+VkAZ8vLyyAsopwCff/453XHHHSG9gyxcpxFlYMzAzMtpX4GOKADtBZTyA8CtG04oNxr9f8uWLS3vixU/cjaw+RrnP/zwA3kBZRQAfv2+fftSODhd6hb5f82aNbP8DnN7cyq4eVmYF/p+gRJdACJ5I0eOpHDBkm4n6dSpk+V99P3CAsiYzb+XooFKWIARI0bYfvb06dP0zDPPGKVZBVjW7RRo/fA6WoGuprq+H/z888/kFVxXgF69elHz5s1tP49kD8z7UW1z/fr1xr1QB43BGDZsGDVs2LDKfbEMDAQbA3jB+SPjqgKg5k4w/74VcsQPmy6h+ELdus5setKnTx/q3r17lfsY+WOqaa4PaFUvMFbbvjmFq2MAlGBD0MQu8K2fOnXKf431+1jufdddd1GkIO9vyJAhlt+JxZ7BzD+UYOzYseQ1XFWAl156KaTnYfrNQCkiDbo0bdrU8D+YEWXeYKkw95fz/s3C/+yzzzyVCyhwTQHQ4kLtu1G/z2mwswcCTnJaGYBgL1686Hf6YKYhVgOLfAAcYfax5ZsXhQ9cUwAkd4SKk4M9gJgDYvdmtzMEC+GL4I7o41EyTi79Bt59913avXs3eRXXBoGBYu3BQCutLi/ALgj2wFt3++23V7qPSB+cPVZ9vlz1G89huuhl4QNXFACj9saNG1M4vPLKKxQpEP60adOMDZ5kYOIhfHPev3m0j3HBiy++qHT5N7u4ogCtW7emcMH2LF27dqVwgeIFEj4EazXVk5M9MAuB78JLqd/BcEUBAgVa7DJ8+PCA0bpgII0cmzWZhY/RvZWTR1YGgFqBL7/8MsUTrihApPN2jAWwBrB37962nsfKXlT/xlTNPNpHy5cXc1q1fIAycm+++SbFG65UCUOwxE6qlx327t1rFHmGC1Y2yzD1WNKFKGOw8QZavrncqwyu4X5WbacPp3BFAVQqniQifMBKCVBbUOVSr5GS8FXCrLZ8E30+9gmKZ+GDmDuCnE7eiBTM7ZHPL6/wwflbb71FW7dupXgn5gpg7mNVAL5+TPHwQTYPMpPkoFM8owtF0nWrhESQgwcPGvsBJIrwgSsKoNrmiQB7AMO7l2i4ogB79uwhlcCuIViIkoi4ogDYhUMFENkbOHCgUVsoUXFFAbCDltvbqCHo8+qrr9LGjRspkXFtEIgkDLdAKhmykXbu3EmJjmsKgG3U3BAA4vfPP/+8Jwo5xwJXp4HI6o0lIoB04sQJ0lwnJTMzcxS5BLJtsdDj0UcfpWiCgFH//v2jUkXE67iqAAB78yHhMlA1jkhByRbsAh6NFcTxgOsKADZt2mTs2WcuyR4J8OZB8L/99htpApOUm5t7ll2hdUgBUAvo448/jjj799dffzVqCUKpNIHhuMw55APALdeMFAGBGdTYQ/InqoXYBckgmFn88ssvntmtw21YAbZDAVbyeUdSEHQJGCDiY5VBhHAtKnHgkwih2yiwCAowlU/6keLAMog6AAgpi/RtTURMS+UYeJ5Y8KAySNvy0k4cXgCyT+UB4H9Jk5BA9knZ2dlZbFoRmUknTSJRWl5eXj+ZAyOYKyV2SCwxWcG+kiKj8+fBlHeqGmkcQcjcUAA2BbNIk1CwzG8oAAdk4AzaS5pEYW+FzG+Eg3lKMIQ0CYEs60qrNNgptIYPzkVkNMrBff/6/Pz8DuLa7AGyX7FR40l47j9Mvq6kAHl5eSv5sIg08cqiChn7qeIDZnfrQDYTOnsizkDot7S0dID5fhUFKCwsRCy1L79wlTRxAWTJpr8PO/2qFFpMsXqBI21/1q5dG8rxGGk8Dwt/DJv+SZbfBXsvNzd3Nr/cjTSehVv/PB71Q4aWsfNgceBr3GdgB4dDpPEqh8vKyvpQAOGDoIkAPB44d/HixTaYO5LGU0BmLLvWFcG+gKRQNfCsoITHBNMzMzOxh1ro5T01bjCBzX5vll21e9dWqwAVXC0uLp6XkZGBvdC68LhAF5ZQEG71V/gziIU/mi9tzeLsKoABW4KtbAn+4NOGrASRF+nXOAYLfi7LpCcLP6TQftgVmxo0aNCe/8Nx/OlAGjdZycIfwoLfRGEQccmunJycp5OTk4drRYgtLPR1/JsPN7t2Q8Wxmm3sOKrPY4RO/Ed14T/ub3z0kcYx+DfN5990ITJ5eHS/tKioyJFKVlEr2seWoRX/wS3YOjTmPxq1WhvzdRN8RZqAQNB8OMC/FSppHeDY/QG+t7OgoCAq2dv/BwAA//8MDbhYAAAABklEQVQDAHndxlozGuo5AAAAAElFTkSuQmCC";

    public static string GenerateVerifier()
    {
        // 32 random bytes encode to 44 Base64 characters with one '=' pad, so the verifier is
        // always 43 URL-safe characters.
        return Base64UrlEncode(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));
    }

    public static string ComputeChallenge(string verifier)
    {
        // Hashes the verifier's ASCII bytes, and the 32-byte digest likewise becomes a
        // 43-character URL-safe string, so the same verifier always yields the same challenge.
        return Base64UrlEncode(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.ASCII.GetBytes(verifier)));
    }

    public static string BuildLoopbackUrl(int port)
    {
        // The port sits between two string-table pieces. The suffix is the same string
        // WaitForCallbackAsync compares with the request path, so both must stay in step.
        return (Localization.StringTable.GetString385() + port) + Localization.StringTable.StringSlot386();
    }

    public static System.Uri BuildAuthorizeUrl(string baseUrl, string redirectUri, string challenge, string state)
    {
        // Trailing slashes are trimmed from baseUrl so the fixed segment that follows is not
        // preceded by a doubled slash. Each caller-supplied value is percent-escaped, while the
        // string-table pieces are inserted as they are.
        return new System.Uri(baseUrl.TrimEnd('/') + Localization.StringTable.StringSlot387() + System.Uri.EscapeDataString(redirectUri) + Localization.StringTable.StringSlot388() + System.Uri.EscapeDataString(challenge) + Localization.StringTable.StringSlot389() + System.Uri.EscapeDataString(state) + Localization.StringTable.StringSlot390());
    }

    public static (System.Net.HttpListener, int) StartListener()
    {
        // Counts failed starts. The exception filter below allows five retries, so a sixth failure
        // propagates to the caller.
        var attempts = 0;
        while (true)
        {
            // Binding to port 0 lets the OS pick a free loopback port. The probe is stopped at
            // once so the HttpListener can claim that port.
            var probe = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            probe.Start();

            var port = ((System.Net.IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            var listener = new System.Net.HttpListener();
            listener.Prefixes.Add(Localization.StringTable.GetString385() + port + Localization.StringTable.StringSlot391());

            try
            {
                // Another process may take the port between probe.Stop and this call, which is why
                // a start failure loops back for a fresh port.
                listener.Start();
                return (listener, port);
            }
            catch (System.Net.HttpListenerException)
            when (attempts < 5)
            {
                // The listener that failed to start is closed, and the next attempt creates a new
                // instance.
                listener.Close();
                attempts++;
            }
        }
    }

    public static async System.Threading.Tasks.Task<AuthorizationResult?> WaitForCallbackAsync(System.Net.HttpListener listener, System.TimeSpan timeout, System.Threading.CancellationToken cancellationToken)
    {
        // The holder gives the cancellation callback and the loop one shared listener reference.
        var holder = new ListenerHolder
        {
            listener = listener
        };

        // The linked source is cancelled by either the caller's token or the timeout, whichever
        // comes first.
        using var timeoutSource = System.Threading.CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        timeoutSource.CancelAfter(timeout);
        using var registration = timeoutSource.Token.Register(holder.CloseListener); // Needed to unblock if canceled.

        try
        {
            while (true)
            {
                // Waits until a request arrives. Closing the listener from the registration makes
                // this throw, and the catch below turns that into null.
                var context = await holder.listener.GetContextAsync().ConfigureAwait(false);

                // Requests to any other path are answered with 404 and do not end the wait.
                if (context.Request.Url?.AbsolutePath != Localization.StringTable.StringSlot386())
                {
                    context.Response.StatusCode = 404;
                    context.Response.Close();
                    continue;
                }

                var query = context.Request.QueryString;
                var code = query[Localization.StringTable.LookupString945()];
                // The state is read from one query key, falling back to a second key if the first
                // is absent. Either lookup may still leave it null.
                var state = query[Localization.StringTable.GetString329()] ?? query[Localization.StringTable.GetString292()];

                var result = new AuthorizationResult(code, state);
                // A result is returned even when the code is missing or empty. Success only
                // selects which of two string-table messages goes into the response body.
                var success = !string.IsNullOrEmpty(result.Code);
                var body = System.Text.Encoding.UTF8.GetBytes(Localization.StringTable.LookupString946() + (success ? Localization.StringTable.LookupString948() : Localization.StringTable.LookupString947()) + Localization.StringTable.LookupString949());
                context.Response.ContentType = Localization.StringTable.LookupString950();
                // The length is the UTF-8 byte count, which differs from the character count for
                // non-ASCII text.
                context.Response.ContentLength64 = body.Length;
                await context.Response.OutputStream.WriteAsync(body).ConfigureAwait(false);
                context.Response.Close();
                return result;
            }
        }
        catch (System.Exception ex)
        when (ex is System.Net.HttpListenerException or System.ObjectDisposedException or System.OperationCanceledException)
        {
            // Timeout, caller cancellation and listener closure all end here, so the null result
            // does not tell them apart.
            return null;
        }
        finally
        {
            try
            {
                // Runs on every exit, so the caller's listener is always closed once this method
                // returns.
                holder.listener.Close();
            }
            catch
            {
                // Listener may already have been closed on cancellation.
            }
        }
    }

    private static string Base64UrlEncode(byte[] data)
    {
        // Example: bytes FB FF give "+/8=", which becomes "-_8" after the pad is trimmed and '+'
        // and '/' are swapped for '-' and '_'.
        return System.Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
    }

    /// <summary>
    /// Both values come straight from the query string, so either may be null. Nothing here checks
    /// State against the value sent in the authorize URL.
    /// </summary>
    public sealed record AuthorizationResult(
        string? Code,
        string? State);

    /// <summary>
    /// A mutable wrapper that lets CloseListener be registered as a parameterless cancellation
    /// callback.
    /// </summary>
    private sealed class ListenerHolder
    {
        public System.Net.HttpListener listener = null!;

        /// <summary>
        /// Swallows any error from Close, because this can run on the cancellation thread at the
        /// same time as the Close in WaitForCallbackAsync's finally block.
        /// </summary>
        internal void CloseListener()
        {
            try
            {
                listener.Close();
            }
            catch
            {
                // Closing the listener will abort the pending GetContextAsync call.
            }
        }
    }
}
