/*
 * Presents a read-only catalogue of UI themes taken from a local git checkout under
 * WebRoot/Themes/AMPThemes, a path resolved against the process working directory.
 * LoadAvailableThemes first clones or pulls that checkout through UpdateRepository. It then turns
 * each subfolder into a ThemeStoreItem, using the folder's info.json and an optional preview.png.
 * The resulting list is held in availableThemesCache, which Init populates, and every query method
 * reads availableThemesCache.Value instead of the disk. Theme tags double as category ids, and
 * TagDescriptions and TagIconNames supply their labels and icons.
 */
using System.Collections.Concurrent;
using ModuleShared;
using Newtonsoft.Json;

namespace StorePlugin.Stores;

public partial class AmpThemesStore : StoreBase
{
    public override string Name => "AMP Themes";
    public override string Description => "Update AMPs look and feel with additional themes.";
    public override string LogoUrl => "/Images/AppIcon.png";
    public override string BrandColor1 => "#9C84DF";
    public override string BrandColor2 => "#658647";
    public override string BrandColor3 => "#ffffff";

    public override bool Unavailable => false;

    public override bool CanInstall => true;
    public override bool CanUninstall => false;
    public override bool CanUpdate => false;
    public override bool CanEnableDisable => false;
    public override bool CanPreview => true;

    /// <summary>
    /// Lookup is case-sensitive and keyed by tag text exactly as it appears in a theme's Tags. A
    /// tag with no key gets a generated description in GetCategories.
    /// </summary>
    private readonly Dictionary<string, string> TagDescriptions = new()
    {
        { "Dark", "Themes with dark color schemes." },
        { "Light", "Themes with light color schemes." },
        { "Modern", "Modern and sleek themes." },
        { "Classic", "Classic and traditional themes." },
        { "Minimal", "Minimalistic themes with clean designs." },
        { "Contributor", "Themes contributed by the community." },
        { "Official", "Themes developed by CaldaNix." },
        { "Untagged", "Themes without specific tags that have not yet been categorised." },
        { "Featured", "Best community themes handpicked by CaldaNix." },
    };

    /// <summary>
    /// Built in the constructor with LoadAvailableThemes as its loader and a one-hour TimeSpan.
    /// </summary>
    private readonly CachedValue<List<ThemeStoreItem>> availableThemesCache;

    /// <summary>
    /// The keys overlap TagDescriptions but do not match it: "Retro" has an icon and no
    /// description. A tag missing here gets an empty IconName.
    /// </summary>
    private readonly Dictionary<string, string> TagIconNames = new Dictionary<string, string>
    {
        { "Featured", "star" },
        { "Dark", "moon_stars" },
        { "Light", "wb_sunny" },
        { "Modern", "ev_station" },
        { "Classic", "deskphone" },
        { "Retro", "fax" },
        { "Minimal", "crop_square" },
        { "Contributor", "group" },
        { "Official", "verified" },
        { "Untagged", "label" },
    };
    private readonly ILogger log;

    public AmpThemesStore(IApplicationWrapper app, IRunningTasksManager tasks, IDataStoreProvider datastore, ILogger log) : base(app, tasks, datastore)
    {
        availableThemesCache = new CachedValue<List<ThemeStoreItem>>(LoadAvailableThemes, false, TimeSpan.FromHours(1));
        this.log = log;
    }

    /// <summary>
    /// Shape of a theme folder's info.json. Newtonsoft sets only the properties present in the
    /// JSON, so missing fields keep these initial values, such as Version "1.0" and an empty Tags
    /// array.
    /// </summary>
    public class ThemeInfo
    {
        public string Name { get; set; } = string.Empty;
        public string Version { get; set; } = "1.0";
        public string UpdatedDate { get; set; } = string.Empty;
        public string Description { get; set; } = string.Empty;
        public string Author { get; set; } = string.Empty;
        public string URL { get; set; } = string.Empty;
        public string[] Tags { get; set; } = [];
    }

    public override Task Init()
    {
        return availableThemesCache.PopulateAsync();
    }

    private static async Task<ActionResult> UpdateRepository()
    {
        // The executable name differs by operating system. A null lookup result ends the update
        // with a failure before any process is started.
        string? gitPath = OperatingSystem.IsWindows() ? Utilities.GetEnvPathContaining("git.exe") : Utilities.GetEnvPathContaining("git");
        if (gitPath == null)
        {
            return ActionResult.FailureReason($"Git is not installed or not found in the system PATH. Please install Git to enable theme updates from the AMP Themes store.");
        }

        string root = Path.GetFullPath(Path.Combine("WebRoot", "Themes"));
        string gitFolder = Path.Combine(root, "AMPThemes", ".git");
        string command = "clone https://github.com/CaldaNix/AMPThemes.git AMPThemes";
        // An existing .git folder switches the command from clone to pull. Both commands name
        // AMPThemes relative to root, which is passed as the working directory below.
        if (Directory.Exists(gitFolder))
        {
            command = "-C AMPThemes pull";
        }

        int result = await Utilities.RunUtilityAsync(gitPath, command, root, null, false, null, -1, false, null, false);
        if (result != 0)
        {
            return ActionResult.FailureReason($"Failed to update themes from the AMP Themes repository. Git exited with code {result}.");
        }

        return ActionResult.Success;
    }

    private async Task<List<ThemeStoreItem>> LoadAvailableThemes()
    {
        // A failed update is only logged, and scanning proceeds with whatever checkout is already
        // on disk, so an earlier clone still yields themes.
        var status = await UpdateRepository();
        if (status.Status == false)
        {
            log.Warning($"Could not update AMP Themes repository: {status.Reason}");
        }

        List<ThemeStoreItem> themes = [];

        string root = Path.GetFullPath(Path.Combine("WebRoot", "Themes", "AMPThemes"));
        // With no checkout at all, for example when git is missing on the first run, the result is
        // an empty list rather than an error.
        if (!Directory.Exists(root))
        {
            return themes;
        }

        foreach (string dir in Directory.GetDirectories(root))
        {
            // Skips the repository metadata folder; any folder whose name ends in .git is skipped
            // as well.
            if (dir.EndsWith(".git"))
            {
                continue;
            }

            string infoPath = Path.Combine(dir, "info.json");
            if (File.Exists(infoPath))
            {
                // Read errors are not caught here and leave the loader as exceptions; only JSON
                // errors are handled below, and a malformed file drops just that theme.
                string infoJson = File.ReadAllText(infoPath);
                ThemeInfo? themeInfo;
                try
                {
                    themeInfo = JsonConvert.DeserializeObject<ThemeInfo>(infoJson);
                }
                catch (JsonException e)
                {
                    log.Warning($"Could not read theme info {infoPath}: {e.Message}");
                    continue;
                }
                bool hasPreview = File.Exists(Path.Combine(dir, "preview.png"));

                // JSON consisting of the literal null deserializes to null, which skips the theme
                // without a log entry.
                if (themeInfo != null)
                {
                    // The preview URL uses the folder name, not the theme Name: a folder called
                    // Nord yields /theme/Nord/preview.png.
                    themes.Add(new ThemeStoreItem(themeInfo, hasPreview ? "/theme/" + Path.GetFileName(dir) + "/preview.png" : null));
                }
            }
            else
            {
                // A folder without info.json still appears, named after the folder and tagged
                // Untagged so that it lands in that category.
                string name = Path.GetFileName(dir);
                ThemeInfo fallbackInfo = new ThemeInfo
                {
                    Name = name,
                    Description = string.Empty,
                    Version = "1.0",
                    Author = string.Empty,
                    URL = string.Empty,
                    Tags = ["Untagged"]
                };
                themes.Add(new ThemeStoreItem(fallbackInfo, null));
            }
        }
        return themes;
    }

    public override Task<ActionResult> DeleteEntry(string id)
    {
        throw new NotSupportedException();
    }

    public override Task<IEnumerable<IStoreCategory>> GetCategories(IStoreEntryType entryType, int page = 0, int pageSize = 50)
    {
        // entryType, page and pageSize are ignored, and each distinct tag across the cached themes
        // becomes one category, compared case-sensitively. A tag absent from TagDescriptions, such
        // as Retro, is described as "Themes tagged with 'Retro'".
        return Task.FromResult(availableThemesCache.Value.SelectMany(t => t.Categories).Distinct().Select<string, IStoreCategory>(c => new StoreCategory
        {
            Id = c,
            Name = c,
            Description = TagDescriptions.TryGetValue(c, out var desc) ? desc : $"Themes tagged with '{c}'",
            IconUrl = string.Empty,
            IconName = TagIconNames.TryGetValue(c, out var iconName) ? iconName : string.Empty
        }));
    }

    public override Task<PagedRecords<IStoreEntry>> GetEntriesForCategory(IStoreEntryType entryType, string categoryId, int page = 0, int pageSize = 50)
    {
        // Matches categoryId against tags exactly and case-sensitively. entryType is ignored, and
        // paging is left to PagedRecords.From.
        return Task.FromResult(PagedRecords<IStoreEntry>.From(availableThemesCache.Value.Where(t => t.Categories.Contains(categoryId)).ToList(), pageSize, page));
    }

    public override Task<IStoreEntry?> GetEntry(string id)
    {
        // The id is the theme Name, so when two folders declare the same Name only the first in
        // directory enumeration order can be fetched. An unknown id gives null.
        return Task.FromResult(availableThemesCache.Value.FirstOrDefault(t => t.Id == id, null) as IStoreEntry);
    }

    public override Task<RunningTask?> InstallEntry(string id)
    {
        throw new NotSupportedException();
    }

    public override Task<PagedRecords<IStoreEntry>> Search(IStoreEntryType entryType, string searchTerm, int page = 0, int pageSize = 50)
    {
        // A null or empty term throws ArgumentException instead of returning every theme.
        ArgumentException.ThrowIfNullOrEmpty(searchTerm);

        // Case-insensitive substring match over Name or Description only. Tags are not searched,
        // so "dark" finds a theme described as dark but not one that is merely tagged Dark.
        return Task.FromResult(PagedRecords<IStoreEntry>.From(availableThemesCache.Value.Where(t => t.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase)
                    || t.Description.Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
                .ToList(), pageSize, page));
    }

    public override Task SetEntryDisabled(string id, bool disabled)
    {
        throw new NotSupportedException();
    }

    public partial class ThemeStoreItem : IStoreEntry
    {
        /// <summary>
        /// Every catalogue property is computed from info and previewUrl on each read. Id, Slug and
        /// Name all return info.Name, and Tags and Categories return the same array.
        /// </summary>
        private ThemeInfo info;
        private string? previewUrl;

        public ThemeStoreItem(ThemeInfo info, string? previewUrl)
        {
            this.info = info;
            this.previewUrl = previewUrl;
        }

        public string Id => info.Name;
        public string Slug => info.Name;
        public string Name => info.Name;
        public string Description => info.Description;
        public string Version => info.Version;
        public string AuthorName => info.Author;
        public string AuthorId => info.Author;
        public string[] Tags => info.Tags;
        public string[] Categories => info.Tags;
        public string[] Dependencies => [];
        public string[] Provides => [];
        public int DownloadCount => -1;
        public string DownloadUrl => string.Empty;
        public string SourceUrl => string.Empty;
        /// <summary>
        /// When there is no preview.png, the icon is an empty string and the screenshot list is
        /// empty.
        /// </summary>
        public string IconUrl => previewUrl ?? string.Empty;
        public string DiscussionUrl => "https://github.com/CaldaNix/AMPThemes/issues";
        public string[] ScreenshotUrls => previewUrl == null ? [] : new[] { previewUrl };
        public int? RatingStars => null;
        public int? RatingCount => null;
        public long? SizeBytes => null;
        /// <summary>
        /// These install-state values start at false or null; the loader never sets them.
        /// </summary>
        public bool IsInstalled { get; set; } = false;
        public string? InstalledVersion { get; set; } = null;
        public DateTime? InstalledDate { get; set; } = null;
        public bool Disabled { get; set; } = false;
        public bool AutoUpdate { get; set; } = false;
    }
}
