/*
 * Newtonsoft.Json models for SpiGet's resource and category JSON, plus an adapter that presents a
 * resource as a store entry. SpigetResource and its nested id, author, file, rating and icon
 * objects hold the resource as received. SpigetEntry wraps one resource and computes each
 * IStoreEntry value from it on every read. The install fields (installed flag, version, date,
 * disabled and auto-update) start at their defaults and are only changed by whoever sets them.
 */
using Newtonsoft.Json;

namespace StorePlugin.Stores;

/// <summary>
/// SpiGet categories supply only an id and a name, so Description and IconUrl are always empty, and
/// IconName is left for the caller to set.
/// </summary>
internal class SpigetCategory : IStoreCategory
{
    [JsonProperty("id")]
    public string Id { get; set; } = "";

    [JsonProperty("name")]
    public string Name { get; set; } = "";

    public string Description => string.Empty;
    public string IconUrl => string.Empty;
    public string IconName { get; set; } = string.Empty;
}

internal class SpigetId
{
    [JsonProperty("id")]
    public int Id { get; set; }
}

internal class SpigetAuthor : SpigetId
{
    [JsonProperty("name")]
    public string Name { get; set; } = "";
}

internal class SpigetFile
{
    [JsonProperty("type")]
    public string Type { get; set; } = "";

    [JsonProperty("size")]
    public double Size { get; set; }

    [JsonProperty("sizeUnit")]
    public string SizeUnit { get; set; } = "";

    [JsonProperty("url")]
    public string Url { get; set; } = "";
}

internal class SpigetRating
{
    [JsonProperty("count")]
    public int Count { get; set; }

    [JsonProperty("average")]
    public double Average { get; set; }
}

internal class SpigetIcon
{
    [JsonProperty("url")]
    public string Url { get; set; } = "";
}

internal class SpigetResource
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; } = "";

    [JsonProperty("tag")]
    public string Tag { get; set; } = "";

    /// <summary>
    /// SpiGet gives the version only as an object with a numeric id, so the entry's Version is that
    /// id as text rather than a version name.
    /// </summary>
    [JsonProperty("version")]
    public SpigetId Version { get; set; } = new();

    [JsonProperty("category")]
    public SpigetId Category { get; set; } = new();

    [JsonProperty("file")]
    public SpigetFile File { get; set; } = new();

    [JsonProperty("downloads")]
    public int Downloads { get; set; }

    [JsonProperty("rating")]
    public SpigetRating Rating { get; set; } = new();

    [JsonProperty("icon")]
    public SpigetIcon Icon { get; set; } = new();

    [JsonProperty("author")]
    public SpigetAuthor Author { get; set; } = new();

    [JsonProperty("premium")]
    public bool Premium { get; set; }

    [JsonProperty("price")]
    public decimal Price { get; set; }

    [JsonProperty("currency")]
    public string Currency { get; set; } = "";

    [JsonProperty("external")]
    public bool External { get; set; }

    [JsonProperty("links")]
    public Dictionary<string, string> Links { get; set; } = [];
}

internal class SpigetEntry : IStoreEntry
{
    /// <summary>
    /// Keeps the raw resource out of the entry's JSON, so a serialized entry carries only the
    /// derived IStoreEntry values.
    /// </summary>
    [JsonIgnore]
    internal SpigetResource res;

    public SpigetEntry(SpigetResource res)
    {
        this.res = res;
    }

    public static SpigetEntry From(SpigetResource res) => new(res);

    public string Id => res.Id.ToString();
    /// <summary>
    /// The slug is the numeric id as well, so a lookup by slug or by id takes the same text.
    /// </summary>
    public string Slug => res.Id.ToString();
    public string Name => res.Name;
    public string Description => res.Tag;
    public string Version => res.Version.Id.ToString();
    public string AuthorName => res.Author.Name;
    public string AuthorId => res.Author.Id.ToString();
    /// <summary>
    /// The single-line tag is used twice: as the description and as the only tag.
    /// </summary>
    public string[] Tags => [res.Tag];
    /// <summary>
    /// Categories holds the category id, for example "4", and not the category name.
    /// </summary>
    public string[] Categories => [res.Category.Id.ToString()];
    public string[] Dependencies => [];
    public string[] Provides => [];
    public int DownloadCount => res.Downloads;
    /// <summary>
    /// The download link is built from the resource id against the SpiGet API, not taken from
    /// File.Url.
    /// </summary>
    public string DownloadUrl => $"{SpigetStore.ServerBaseURI}resources/{Id}/download";
    public string SourceUrl => res.Links.GetValueOrDefault("sourceCodeLink", "");
    /// <summary>
    /// SpiGet's icon URL is relative, so it is prefixed with ResourceBaseURI; a blank one gives ""
    /// and no bare prefix.
    /// </summary>
    public string IconUrl => string.IsNullOrWhiteSpace(res.Icon.Url) ? "" : SpigetStore.ResourceBaseURI + res.Icon.Url;
    public string DiscussionUrl => $"{SpigetStore.ResourceBaseURI}resources/{Id}";
    public string[] ScreenshotUrls => [];
    /// <summary>
    /// Math.Round rounds halves to even, so an average of 4.5 gives 4 stars and 3.5 gives 4.
    /// RatingStars is never null here.
    /// </summary>
    public int? RatingStars => (int)Math.Round(res.Rating.Average);
    public int? RatingCount => res.Rating.Count;
    /// <summary>
    /// The size is scaled by its unit and truncated, so 1.5 "MB" gives 1.5 × 1,048,576 = 1,572,864
    /// bytes. An unknown or empty unit takes Size as bytes.
    /// </summary>
    public long? SizeBytes => (long)(res.File.Size * res.File.SizeUnit switch { "KB" => 1024, "MB" => 1 << 20, "GB" => 1 << 30, _ => 1 });
    public bool RequiresManualInstall => res.External;
    public bool RequiresPayment => res.Premium;
    public string PaymentCurrency => res.Currency;
    public decimal PaymentAmount => res.Price;
    /// <summary>
    /// None of these comes from SpiGet; they keep these defaults until they are set.
    /// </summary>
    public bool IsInstalled { get; set; } = false;
    public string? InstalledVersion { get; set; } = null;
    public DateTime? InstalledDate { get; set; } = null;
    public bool Disabled { get; set; } = false;
    public bool AutoUpdate { get; set; } = false;
}
