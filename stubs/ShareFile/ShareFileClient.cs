// Stand-in for the ShareFile client library (ShareFile.Api.Client), which no registry here serves.
// The account is a folder on this machine: an item's url is a file: URI of a file or folder.
// Only the members that ShareFileService calls.
using ShareFile.Api.Client.Models;
using ShareFile.Api.Client.Security.Authentication.OAuth2;
using ShareFile.Api.Client.Transfers;
using ShareFile.Api.Client.Transfers.Downloaders;

namespace ShareFile.Api.Client;

public class ShareFileClient
{
    public ShareFileClient(string baseUri)
    {
        BaseUri = new Uri(baseUri);
    }

    public Uri BaseUri { get; set; }

    public ItemsEntity Items { get; } = new();

    /// <summary>Sign-in is not rebuilt: the token is accepted as it is.</summary>
    public void AddOAuthCredentials(OAuthToken token)
    {
    }

    public AsyncFileUploader GetAsyncFileUploader(UploadSpecificationRequest uploadSpecificationRequest, Stream stream) =>
        new(uploadSpecificationRequest, stream);

    public AsyncFileDownloader GetAsyncFileDownloader(Item item) => new(item);
}

public class ItemsEntity
{
    /// <summary>The file or folder at the URI; a missing one throws, as a failed request would.</summary>
    public Query<Item> Get(Uri url) => new(() => Item.FromPath(url.LocalPath));

    public Query<ODataFeed<Item>> GetChildren(Uri url) => new(() => new ODataFeed<Item>
    {
        Feed = Directory.GetFileSystemEntries(url.LocalPath).Select(Item.FromPath).ToList()
    });
}

public class Query<T>
{
    private readonly Func<T> _request;

    public Query(Func<T> request)
    {
        _request = request;
    }

    public Task<T> ExecuteAsync() => Task.Run(_request);
}
