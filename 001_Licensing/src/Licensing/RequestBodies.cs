using System.Net.Http.Headers;
using System.Text;

namespace Licensing;

// The JSON bodies of the licence and update requests. Their property names are the field names the server reads.
public sealed record CredentialsBody<TEmail, TPassword>(TEmail email, TPassword password);

public sealed record CodeExchangeRequest<TCode, TVerifier>(TCode auth_code, TVerifier code_verifier);

public sealed record VerifyBody<T>(T refresh_token);

public sealed record CodeBody<TEmail, TCode>(TEmail email, TCode token);

public sealed record FormBody<TType, TEmail>(TType type, TEmail email);

public sealed record EmailBody<T>(T email);

public sealed record PasswordBody<T>(T password);

public sealed record FieldBody<T>(T name);

public sealed record FieldPairBody<TName, TValue>(TName name, TValue value);

public sealed record DeviceIdBody<T>(T device_id);

public sealed record FileNameBody<T>(T file);

public sealed record EmptyBody;

internal static class RequestContent
{
    /// <summary>
    /// UTF-8 text sent with the media type as the string table gives it; a type the header parser does not know
    /// is still sent as it stands.
    /// </summary>
    public static StringContent Create(string text, string mediaType)
    {
        var content = new StringContent(text, Encoding.UTF8);
        if (MediaTypeHeaderValue.TryParse(mediaType, out MediaTypeHeaderValue? parsed))
        {
            parsed.CharSet = Encoding.UTF8.WebName;
            content.Headers.ContentType = parsed;
        }
        else
        {
            content.Headers.ContentType = null;
            content.Headers.TryAddWithoutValidation("Content-Type", mediaType);
        }
        return content;
    }
}
