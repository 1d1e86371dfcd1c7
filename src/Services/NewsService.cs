using System.Text.Json;

namespace GallaVan.Services;

/// <summary>One entry of the news feed; Category is bare ("notice", "patch", ...), Body markdown.</summary>
public sealed record NewsFeedItem(string Category, string Title, string Date, string? Url, string? Body);

public class NewsService
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    private readonly HttpClient _http;
    private readonly string _apiRoot;

    public NewsService()
        : this(new HttpClient { Timeout = TimeSpan.FromSeconds(15) }, ServerSettings.ApiRoot) { }

    public NewsService(HttpClient http, string apiRoot)
    {
        _http = http;
        _apiRoot = apiRoot.TrimEnd('/');
    }

    /// <summary>GET {ApiRoot}/api/v1/news; throws on a failed request or a malformed body.</summary>
    public async Task<IReadOnlyList<NewsFeedItem>> FetchAsync(CancellationToken ct = default)
    {
        using var response = await _http.GetAsync($"{_apiRoot}/api/v1/news", ct);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(ct);
        return await JsonSerializer.DeserializeAsync<List<NewsFeedItem>>(stream, Json, ct) ?? [];
    }
}
