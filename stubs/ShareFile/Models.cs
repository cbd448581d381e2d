// Stand-in for the ShareFile client library's models (see ShareFileClient.cs).
namespace ShareFile.Api.Client.Models;

public class Item
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public Uri url { get; set; } = null!;

    internal static Item FromPath(string path)
    {
        var isFolder = Directory.Exists(path);
        if (!isFolder && !File.Exists(path))
        {
            throw new FileNotFoundException("Item not found: " + path);
        }

        var fullPath = Path.GetFullPath(path).TrimEnd('/');
        return new Item
        {
            Id = fullPath,
            Name = Path.GetFileName(fullPath),
            url = new Uri(isFolder ? fullPath + "/" : fullPath)
        };
    }
}

public class ODataFeed<T>
{
    public List<T> Feed { get; set; } = new();
}

public class UploadSpecificationRequest
{
    public string FileName { get; set; } = "";
    public long FileSize { get; set; }
    public string Details { get; set; } = "";
    public Uri Parent { get; set; } = null!;
}
