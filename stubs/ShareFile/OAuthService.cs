// Stand-in for the ShareFile client library's sign-in (see ShareFileClient.cs). Sign-in is not
// rebuilt: the password grant is accepted and gives the account's API address.
namespace ShareFile.Api.Client.Security.Authentication.OAuth2;

public class OAuthService
{
    public OAuthService(ShareFileClient client, string? clientId, string? clientSecret)
    {
    }

    public Task<OAuthToken> PasswordGrantAsync(string? username, string? password, string? subdomain, string? applicationControlPlane) =>
        Task.FromResult(new OAuthToken($"https://{subdomain}.sf-api.{applicationControlPlane}/sf/v3/"));
}

public class OAuthToken
{
    private readonly string _uri;

    public OAuthToken(string uri)
    {
        _uri = uri;
    }

    public Uri GetUri() => new(_uri);
}
