using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace CruiseControlMigrationUI.Utils;

/// <summary>
/// Wraps the admin service's v1 REST API. Each instance owns its own HttpClient, so create one per
/// use site rather than per call.
/// </summary>
public class AdminServiceV1
{
    // ReSharper disable once InconsistentNaming
    static readonly ILogger _log = Logging.ClassLogger<AdminServiceV1>();

    private readonly HttpClient _client;
    private readonly IConfiguration _configuration;
    
    public AdminServiceV1(IConfiguration configuration)
    {
        _configuration = configuration;

        _client = new HttpClient();
        // Thirty minutes is long enough for slow posts; a hung request will block the caller that
        // long.
        _client.Timeout = TimeSpan.FromMinutes(30); // Because of long-running posts

        var baseAddr = _configuration["AdminServiceUrl"];
        // Relative request paths resolve under this base; the trailing slash keeps "api/v1" in the
        // path instead of replacing its last segment.
        _client.BaseAddress = new Uri(baseAddr + "/api/v1/");
    }

    public string BaseAddress => _client.BaseAddress.ToString();

    #region HTTP response object translations

    /// <summary>
    /// Pulls the Content out of an HttpResponseMessage and desearilizes it into a list of objects of type T (generic).
    /// </summary>
    /// <param name="response">The HttpResponseMessage from the call</param>
    /// <typeparam name="T">The type of entity that will be found in the response message content.</typeparam>
    /// <returns></returns>
    static async Task<List<T>> GetList<T>(HttpResponseMessage response)
    {
        // Throws HttpRequestException on any non-2xx status before reading the body.
        response.EnsureSuccessStatusCode();

        // A JSON null body turns into a NullReferenceException at ToList rather than an empty
        // list.
        var data = (await response.Content.ReadFromJsonAsync<T[]>())!.ToList();

        return data;
    }

    /// <summary>
    /// Pulls the Content out of an HttpResponseMessage and desearilizes it into an object of type T (generic).
    /// </summary>
    /// <param name="response">The HttpResponseMessage from the call</param>
    /// <typeparam name="T">The type of entity that will be found in the response message content.</typeparam>
    /// <returns></returns>
    private static async Task<T> GetObject<T>(HttpResponseMessage response)
    {
        response.EnsureSuccessStatusCode();

        // A JSON null body is passed through as null despite the non-null return type.
        var data = (await response.Content.ReadFromJsonAsync<T>())!;

        return data;
    }

    #endregion

    #region Policy API calls
    /// <summary>
    /// Returns the latest <see cref="Version"/> for the given organization, for the current platform
    /// </summary>
    /// <param name="dto">Contains the name of the organization in which to search</param>
    /// <returns>The very latest <see cref="Version"/> for the given organization, for the current platform</returns>
    public async Task<Version> GetLatestVersionForOrganizationAsync(OrgVersionCheck dto)
    {
        using (Logging.MethodContext(_log, "GetLatestVersionForOrganization"))
        {
            try
            {
                var response = await _client.PostAsJsonAsync("Versions/latest-for-organization", dto);

                // Checked here so the error message carries the server's response body, which
                // EnsureSuccessStatusCode would drop.
                if (!response.IsSuccessStatusCode)
                {
                    var content = await response.Content.ReadAsStringAsync();

                    throw new Exception($"{response.StatusCode}: {content}");
                }

                var version = await GetObject<Version>(response);

                return version;
            }
            catch (Exception e)
            {
                // Every failure, including non-success statuses, is logged once here and then
                // rethrown unchanged to the caller.
                _log.Error(e, "Cannot retrieve latest version for organization");

                throw;
            }
        }
    }
    #endregion
}
