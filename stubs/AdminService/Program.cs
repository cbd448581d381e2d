// Stand-in for the admin service, which can't be had here: answers
// POST api/v1/Versions/latest-for-organization on loopback with the newest version (as a version
// number) of the request's ApplicationId released to its OrganizationName, read from the versions
// file, and with 404 and a short message when there is none.
// Usage: AdminService <port> <versions.json>
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

var listener = new HttpListener();
listener.Prefixes.Add($"http://127.0.0.1:{args[0]}/");
listener.Start();
Console.WriteLine($"Admin service stand-in on http://127.0.0.1:{args[0]}, versions from {args[1]}");

while (true)
{
    var context = await listener.GetContextAsync();
    var (status, body) = (404, "Not found");
    if (context.Request.HttpMethod == "POST" && context.Request.Url!.AbsolutePath == "/api/v1/Versions/latest-for-organization")
    {
        // The app posts camelCase names (web defaults).
        var check = JsonNode.Parse(context.Request.InputStream, new JsonNodeOptions { PropertyNameCaseInsensitive = true })!;
        var organization = (string?)check["OrganizationName"];
        var applicationId = (int?)check["ApplicationId"];
        var latest = JsonNode.Parse(File.ReadAllText(args[1]))!.AsArray()
            .Where(v => (int?)v!["ApplicationId"] == applicationId &&
                        v!["Organizations"]!.AsArray().Any(o => (string?)o == organization))
            .MaxBy(v => Version.Parse((string)v!["VersionNumber"]!));
        (status, body) = latest is null
            ? (404, $"No version of application {applicationId} is released to organization {organization}")
            : (200, latest.ToJsonString());
    }

    context.Response.StatusCode = status;
    context.Response.ContentType = status == 200 ? "application/json" : "text/plain";
    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes(body));
    context.Response.Close();
}
