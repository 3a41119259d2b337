// Stands in for the account, licence and update-file server that Licensing.LicenseClient and Licensing.UpdateClient
// talk to: password sign-in, token refresh, the browser sign-in's code exchange, sign-up and e-mailed codes, passwords,
// the licence check, the account's computers, consent, account links and update-file links. It listens on 127.0.0.1
// under a base path and speaks the client's own vocabulary (the same StringTable paths and field names, the same
// request bodies). Its licence check always refuses; it issues no pass.
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using Licensing;
using Localization;
using TelraRo.Core.Licensing;

namespace Stubs;

public sealed class LicenseServer : IDisposable
{
    private sealed class Account
    {
        public string? Password;
        public bool Confirmed;
        public bool ConsentAccepted;
        public ServerAccountState State;
        public string? Code;
        public string? CodeType;
        public readonly Dictionary<string, (string Name, DateTimeOffset LastSeen)> Devices = new();
        public readonly List<DateTimeOffset> Removals = new();
    }

    private readonly HttpListener _listener = new();
    private readonly string _basePath;
    private readonly object _sync = new();
    private readonly Dictionary<string, Account> _accounts = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> _refreshTokens = new();
    private readonly Dictionary<string, string> _accessTokens = new();
    private readonly Dictionary<string, (string Email, string Challenge)> _authCodes = new();
    private readonly ConcurrentDictionary<string, string> _files = new();
    private static readonly JsonSerializerOptions AccountJson = new() { Converters = { new JsonStringEnumConverter() } };

    public LicenseServer(string basePath = "/api")
    {
        _basePath = basePath;
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _listener.Prefixes.Add($"http://127.0.0.1:{Port}/");
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    public int Port { get; }

    public string BaseUrl => $"http://127.0.0.1:{Port}{_basePath}";

    public string ApiKey { get; } = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));

    public LicenseConfig Config => new(BaseUrl, ApiKey, BaseUrl);

    /// <summary>The account the browser is signed in to, for the browser sign-in.</summary>
    public string? BrowserAccount { get; set; }

    public void AddAccount(string email, string? password, bool confirmed = true, ServerAccountState state = ServerAccountState.Active)
    {
        lock (_sync) _accounts[email] = new Account { Password = password, Confirmed = confirmed, State = state };
    }

    public void AddDevice(string email, string id, string name)
    {
        lock (_sync) _accounts[email].Devices[id] = (name, DateTimeOffset.UtcNow);
    }

    public void AddFile(string name, string content) => _files[name] = content;

    /// <summary>The code last e-mailed to the address.</summary>
    public string? LastCode(string email)
    {
        lock (_sync) return _accounts.TryGetValue(email, out Account? account) ? account.Code : null;
    }

    public IReadOnlyCollection<string> Devices(string email)
    {
        lock (_sync) return _accounts[email].Devices.Keys.ToList();
    }

    public void Dispose() => _listener.Close();

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try
            {
                context = await _listener.GetContextAsync();
            }
            catch
            {
                return;
            }

            try
            {
                string body = await new StreamReader(context.Request.InputStream, Encoding.UTF8).ReadToEndAsync();
                (int status, string? reply, string? location) = Answer(context.Request, body);
                context.Response.StatusCode = status;
                if (location != null) context.Response.RedirectLocation = location;
                byte[] bytes = Encoding.UTF8.GetBytes(reply ?? "");
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
            }
            catch
            {
                context.Response.StatusCode = 500;
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    private (int, string?, string?) Answer(HttpListenerRequest request, string body)
    {
        string raw = request.RawUrl ?? "";
        if (!raw.StartsWith(_basePath, StringComparison.Ordinal)) return (404, null, null);
        string rest = raw[_basePath.Length..];

        // Update files are fetched with their link alone.
        string filePrefix = "/" + StringTable.GetString952() + "/";
        if (request.HttpMethod == "GET" && rest.StartsWith(filePrefix, StringComparison.Ordinal))
        {
            return _files.TryGetValue(Uri.UnescapeDataString(rest[filePrefix.Length..]), out string? file) ? (200, file, null) : (404, null, null);
        }

        string authorize = StringTable.iQ() + StringTable.AuthorizePath() + StringTable.StringSlot387();
        if (request.HttpMethod == "GET" && rest.StartsWith(authorize, StringComparison.Ordinal))
        {
            return Authorize(rest[authorize.Length..]);
        }

        if (rest == StringTable.GetString951())
        {
            return UpdateLink(request, body);
        }

        if (request.Headers[StringTable.GetString475()] != ApiKey && request.Headers[StringTable.id()] != ApiKey)
        {
            return (401, null, null);
        }

        lock (_sync)
        {
            if (Cut(ref rest, StringTable.GetString484())) return Token(rest, body);
            string? email = Bearer(request);
            if (Cut(ref rest, StringTable.iQ())) return Auth(request.HttpMethod, rest, body, email, request);
            if (email == null || !_accounts.TryGetValue(email, out Account? account)) return (401, Error(StringTable.GetString340()), null);
            if (Cut(ref rest, StringTable.GetString485())) return Rpc(rest, body, email, account);
            if (Cut(ref rest, StringTable.GetString486()) && rest == StringTable.GetString483()) return (200, Json(account.Password != null), null);
            if (Cut(ref rest, StringTable.ig())) return Listing(rest, account);
            return (404, null, null);
        }
    }

    // Sign-in, token refresh, code exchange and e-mailed codes: each answers with a rotated token pair.
    private (int, string?, string?) Token(string path, string body)
    {
        if (path == StringTable.LoginPath() || path == StringTable.GetString867())
        {
            var request = JsonSerializer.Deserialize<CredentialsBody<string, string>>(body)!;
            if (!_accounts.TryGetValue(request.email, out Account? account) || account.Password != request.password)
                return (400, Error(StringTable.GetString340()), null);
            return account.Confirmed ? (200, Issue(request.email, true), null) : (400, Error(StringTable.GetString325()), null);
        }

        if (path == StringTable.GetString357())
        {
            string token = JsonSerializer.Deserialize<VerifyBody<string>>(body)!.refresh_token;
            // A refresh token is good once: the reply carries its successor.
            return _refreshTokens.Remove(token, out string? owner) ? (200, Issue(owner, false), null) : (400, Error(StringTable.GetString341()), null);
        }

        if (path == StringTable.TokenExchangePath())
        {
            var exchange = JsonSerializer.Deserialize<CodeExchangeRequest<string, string>>(body)!;
            return _authCodes.Remove(exchange.auth_code, out var grant) && grant.Challenge == LoopbackFlow.ComputeChallenge(exchange.code_verifier)
                ? (200, Issue(grant.Email, false), null)
                : (400, Error(StringTable.GetString344()), null);
        }

        if (path == StringTable.GetString322() || path == StringTable.GetString323())
        {
            var check = JsonSerializer.Deserialize<CodeBody<string, string>>(body)!;
            if (!_accounts.TryGetValue(check.email, out Account? account) || account.Code != check.token || account.CodeType != path)
                return (400, Error(StringTable.GetString344()), null);
            account.Code = null;
            account.Confirmed = true;
            return (200, Issue(check.email, false), null);
        }

        return (404, null, null);
    }

    // Sign-up, code e-mails, password change and sign-out.
    private (int, string?, string?) Auth(string method, string path, string body, string? email, HttpListenerRequest request)
    {
        if (method == "POST" && path == StringTable.GetString322())
        {
            var signUp = JsonSerializer.Deserialize<CredentialsBody<string, string>>(body)!;
            if (_accounts.ContainsKey(signUp.email)) return (400, Error(StringTable.GetString318()), null);
            _accounts[signUp.email] = new Account { Password = signUp.password };
            SendCode(_accounts[signUp.email], StringTable.GetString322());
            return (200, "{}", null);
        }

        if (method == "POST" && path == StringTable.iP())
        {
            var resend = JsonSerializer.Deserialize<FormBody<string, string>>(body)!;
            if (_accounts.TryGetValue(resend.email, out Account? account) && !account.Confirmed) SendCode(account, resend.type);
            return (200, "{}", null);
        }

        if (method == "POST" && path == StringTable.iR())
        {
            string address = JsonSerializer.Deserialize<EmailBody<string>>(body)!.email;
            if (_accounts.TryGetValue(address, out Account? account)) SendCode(account, StringTable.GetString323());
            return (200, "{}", null);
        }

        if (email == null) return (401, Error(StringTable.GetString340()), null);
        if (method == "PUT" && (path == StringTable.GetString870() || path == StringTable.PasswordPath()))
        {
            _accounts[email].Password = JsonSerializer.Deserialize<PasswordBody<string>>(body)!.password;
            return (200, "{}", null);
        }

        if (method == "POST" && (path == StringTable.GetString871() || path == StringTable.SignOutPath() || path == StringTable.It()))
        {
            _accessTokens.Remove(BearerToken(request)!);
            return (204, null, null);
        }

        return (404, null, null);
    }

    // The licence check (always refused, listing the account's computers and its state), consent, computer removal and links.
    private (int, string?, string?) Rpc(string path, string body, string email, Account account)
    {
        if (path == StringTable.GetString490())
        {
            using JsonDocument check = JsonDocument.Parse(body);
            string id = check.RootElement.GetProperty(StringTable.GetString470()).GetString()!;
            account.Devices[id] = (check.RootElement.GetProperty(StringTable.GetString487()).GetString()!, DateTimeOffset.UtcNow);
            var devices = account.Devices.Select(d => new Dictionary<string, string>
            {
                [StringTable.GetString296()] = d.Key,
                [StringTable.GetString297()] = d.Value.Name,
                [StringTable.GetString298()] = d.Value.LastSeen.ToString("O"),
            });
            return (403, JsonSerializer.Serialize(new Dictionary<string, object> { [StringTable.GetString292()] = StringTable.GetString303(), [StringTable.GetString295()] = devices,
                [nameof(Account)] = new AccountStatus { State = account.State } }, AccountJson), null);
        }

        if (path == StringTable.GetString872())
        {
            using JsonDocument consent = JsonDocument.Parse(body);
            if (consent.RootElement.TryGetProperty(nameof(FieldPairBody<string, string>.value), out _))
            {
                account.ConsentAccepted = true;
                return (200, JsonSerializer.Serialize(new Dictionary<string, bool> { [StringTable.GetString88()] = true }), null);
            }
            return (200, JsonSerializer.Serialize(new Dictionary<string, bool> { [StringTable.GetString875()] = !account.ConsentAccepted }), null);
        }

        if (path == StringTable.iN())
        {
            string id = JsonSerializer.Deserialize<DeviceIdBody<string>>(body)!.device_id;
            // One computer may be removed in 30 days.
            if (RecentRemovals(account).Any()) return (403, Error(StringTable.@in()), null);
            if (account.Devices.Remove(id)) account.Removals.Add(DateTimeOffset.UtcNow);
            return (200, "{}", null);
        }

        if (path == StringTable.Iy())
        {
            return (200, JsonSerializer.Serialize(new Dictionary<string, string> { [StringTable.GetString106()] = "https://" + StringTable.GetString247() + "/" + Uri.EscapeDataString(email) }), null);
        }

        return (404, null, null);
    }

    private (int, string?, string?) Listing(string path, Account account)
    {
        if (path == StringTable.iA())
        {
            return (200, JsonSerializer.Serialize(account.Devices.Select(d => new Dictionary<string, string>
            {
                [StringTable.iB()] = d.Key,
                [StringTable.GetString297()] = d.Value.Name,
                [StringTable.GetString298()] = d.Value.LastSeen.ToString("O"),
            })), null);
        }

        return path.StartsWith(StringTable.iM(), StringComparison.Ordinal)
            ? (200, JsonSerializer.Serialize(RecentRemovals(account).Select(r => r.ToString("O"))), null)
            : (404, null, null);
    }

    // The authorize page: the browser's account gets a code tied to the challenge, and is sent back to the loopback address.
    private (int, string?, string?) Authorize(string query)
    {
        string[] parts = query.Split([StringTable.StringSlot388(), StringTable.StringSlot389()], StringSplitOptions.None);
        if (parts.Length < 3 || BrowserAccount == null) return (400, null, null);
        string code = Convert.ToHexString(RandomNumberGenerator.GetBytes(8));
        lock (_sync) _authCodes[code] = (BrowserAccount, Uri.UnescapeDataString(parts[1]));
        return (302, null, Uri.UnescapeDataString(parts[0]) + "?" + StringTable.LookupString945() + "=" + code);
    }

    private (int, string?, string?) UpdateLink(HttpListenerRequest request, string body)
    {
        string? pass = request.Headers[StringTable.GetString392()] ?? request.Headers[StringTable.GetString393()];
        if (string.IsNullOrEmpty(pass) || request.Headers[StringTable.GetString891()] != ApiKey) return (401, null, null);
        string name = JsonSerializer.Deserialize<FileNameBody<string>>(body)!.file;
        return _files.ContainsKey(name)
            ? (200, JsonSerializer.Serialize(new Dictionary<string, string> { [StringTable.GetString106()] = StringTable.GetString952() + "/" + Uri.EscapeDataString(name) }), null)
            : (404, null, null);
    }

    private static IEnumerable<DateTimeOffset> RecentRemovals(Account account) => account.Removals.Where(r => r > DateTimeOffset.UtcNow.AddDays(-30));

    private static void SendCode(Account account, string type)
    {
        account.Code = RandomNumberGenerator.GetInt32(100000, 1000000).ToString();
        account.CodeType = type;
    }

    // A token pair: the access token names the account (and a password sign-in), the refresh token is opaque.
    private string Issue(string email, bool password)
    {
        var claims = new Dictionary<string, object> { [StringTable.GetString262()] = email };
        if (password) claims[StringTable.GetString867()] = true;
        string access = "e30." + Base64Url.EncodeToString(JsonSerializer.SerializeToUtf8Bytes(claims)) + "." + Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(16));
        string refresh = Base64Url.EncodeToString(RandomNumberGenerator.GetBytes(24));
        _accessTokens[access] = email;
        _refreshTokens[refresh] = email;
        return JsonSerializer.Serialize(new Dictionary<string, string> { [StringTable.GetString356()] = access, [StringTable.GetString357()] = refresh });
    }

    private string? Bearer(HttpListenerRequest request)
    {
        string? token = BearerToken(request);
        return token != null && _accessTokens.TryGetValue(token, out string? email) ? email : null;
    }

    private static string? BearerToken(HttpListenerRequest request)
    {
        string? header = request.Headers["Authorization"];
        int space = header?.IndexOf(' ') ?? -1;
        return space > 0 ? header![(space + 1)..] : null;
    }

    private static bool Cut(ref string path, string prefix)
    {
        if (!path.StartsWith(prefix, StringComparison.Ordinal)) return false;
        path = path[prefix.Length..];
        return true;
    }

    private static string Error(string code) => JsonSerializer.Serialize(new Dictionary<string, string> { [StringTable.GetString327()] = code });

    private static string Json(bool value) => value ? "true" : "false";
}
