/*
 * Newtonsoft.Json models for the project, version and paging data of the Paper Hangar plugin
 * repository, each property bound to its JSON field name by JsonProperty. HangarResult<T> wraps
 * one page of results together with its Pagination counts. PaperHangarEntry pairs one
 * HangarProject with one HangarVersion and exposes them as an IStoreEntry. It computes each field
 * on read, with fallbacks for missing data.
 */
using ModuleShared;
using Newtonsoft.Json;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using static System.Net.WebRequestMethods;
using File = System.IO.File;

namespace StorePlugin.Stores;

/// <summary>
/// Defaults to an empty list and a zeroed Pagination, so a response missing either field still
/// deserializes to usable values.
/// </summary>
internal class HangarResult<T>
{
    [JsonProperty("result")]
    public List<T> Result { get; set; } = [];
    [JsonProperty("pagination")]
    public Pagination Pagination { get; set; } = new();
}

internal class Pagination
{
    [JsonProperty("count")]
    public int Count { get; set; }
    [JsonProperty("limit")]
    public int Limit { get; set; }
    [JsonProperty("offset")]
    public int Offset { get; set; }
}
/// <summary>
/// Id and ProjectId are separate string fields; PaperHangarEntry.Id and the fallback icon URL both
/// use Id.
/// </summary>
internal class HangarProject
{
    [JsonProperty("id")]
    public string Id { get; set; } = "";

    [JsonProperty("projectId")]
    public string ProjectId { get; set; } = "";

    [JsonProperty("name")]
    public string Name { get; set; } = "";

    [JsonProperty("description")]
    public string Description { get; set; } = "";

    [JsonProperty("author")]
    public string Author { get; set; } = string.Empty;

    [JsonProperty("stats")]
    public HangarStats Stats { get; set; } = new();

    [JsonProperty("keywords")]
    public List<string> Keywords { get; set; } = [];

    [JsonProperty("avatarUrl")]
    public string AvatarUrl { get; set; } = "";

    [JsonProperty("slug")]
    public string Slug { get; set; } = "";

    [JsonProperty("links")]
    public HangarLinks Links { get; set; } = new();
}

internal class HangarStats
{
    [JsonProperty("downloads")]
    public int Downloads { get; set; }

    [JsonProperty("stars")]
    public int Stars { get; set; }
}

internal class HangarFileInfo
{
    [JsonProperty("sizeBytes")]
    public long SizeBytes { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; } = string.Empty;

    [JsonProperty("sha256Hash")]
    public string HashSHA256 { get; set; } = string.Empty;
}

internal class HangarDownloadInfo
{
    [JsonProperty("fileInfo")]
    public HangarFileInfo FileInfo { get; set; } = new();

    [JsonProperty("downloadUrl")]
    public string DownloadUrl { get; set; } = string.Empty;

    [JsonProperty("externalUrl")]
    public string ExternalUrl { get; set; } = string.Empty;
}

internal class HangarLinks
{
    [JsonProperty("source")]
    public string? Source { get; set; }
    [JsonProperty("discord")]
    public string? Discord { get; set; }
}

internal class HangarVersion
{
    [JsonProperty("id")]
    public int Id { get; set; }

    [JsonProperty("name")]
    public string Name { get; set; } = "";

    [JsonProperty("description")]
    public string Description { get; set; } = "";

    /// <summary>
    /// Keyed by whatever strings the JSON uses. PaperHangarEntry reads the first entry for its
    /// download URL and sums all entries for its size.
    /// </summary>
    [JsonProperty("downloads")]
    public Dictionary<string, HangarDownloadInfo> Downloads { get; set; } = [];
}

internal class PaperHangarEntry : IStoreEntry
{
    /// <summary>
    /// Both source objects are marked JsonIgnore, so Newtonsoft serialization of an entry leaves
    /// them out and emits only the flattened properties.
    /// </summary>
    [JsonIgnore]
    internal HangarProject Project;

    [JsonIgnore]
    internal HangarVersion VersionInfo;

    public PaperHangarEntry(HangarProject project, HangarVersion version)
    {
        Project = project;
        VersionInfo = version;
    }

    public string Id => Project.Id;
    public string Slug => Project.Slug;
    public string Name => Project.Name;
    public string Description => Project.Description;
    public string Version => VersionInfo?.Name ?? string.Empty;
    public string AuthorName => Project.Author;
    public string AuthorId => Project.Author;
    public string[] Tags => Project.Keywords?.ToArray() ?? [];
    public string[] Categories => [];
    public string[] Dependencies => [];
    public string[] Provides => [];
    public int DownloadCount => Project.Stats.Downloads;
    /// <summary>
    /// Reads the DownloadUrl of the first entry the dictionary enumerates and never ExternalUrl. An
    /// empty dictionary yields a default pair with a null Value, which gives "".
    /// </summary>
    public string DownloadUrl => VersionInfo?.Downloads.FirstOrDefault().Value?.DownloadUrl ?? "";
    public string SourceUrl => Project.Links.Source ?? "";
    /// <summary>
    /// A blank or whitespace AvatarUrl falls back to a CDN address built from Id.
    /// </summary>
    public string IconUrl => !string.IsNullOrWhiteSpace(Project.AvatarUrl) ? Project.AvatarUrl : $"https://hangarcdn.papermc.io/avatars/project/{Id}.webp?v=1";
    public string DiscussionUrl => Project.Links?.Discord ?? "";
    public string[] ScreenshotUrls => [];
    /// <summary>
    /// Carries Stats.Stars; RatingCount stays null.
    /// </summary>
    public int? RatingStars => Project.Stats.Stars;
    public int? RatingCount => null;
    /// <summary>
    /// Adds the file sizes of every download: two entries of 1000 and 2500 bytes give 3500. A
    /// missing FileInfo counts as 0, and a null VersionInfo gives null.
    /// </summary>
    public long? SizeBytes => VersionInfo?.Downloads.Values.Sum(v => v.FileInfo?.SizeBytes ?? 0);
    public bool IsInstalled { get; set; } = false;
    public string? InstalledVersion { get; set; } = null;
    public DateTime? InstalledDate { get; set; } = null;
    public bool Disabled { get; set; } = false;
    public bool AutoUpdate { get; set; } = false;
}
