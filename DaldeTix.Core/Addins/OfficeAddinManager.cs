/*
 * Keeps a JSON registry of Office add-ins in addins.json under the shared settings folder, and
 * pulls VBA modules out of the enabled ones. Installs, enable toggles and removals each load the
 * whole list through TryLoadAll, change it in memory and write it back through SaveAll, so every
 * change rewrites the file. Discovery scans per-OS folders for add-in files and sends each new
 * path through InstallFromFile. SaveAll advances a version counter, and GetEnabledVbaModules
 * rebuilds its per-host module lists from the add-in files only after that counter has moved.
 */
using System.Text.Json;
using DocumentFormat.OpenXml.Packaging;
using DaldeTix.Core.Common;
using DaldeTix.Core.VBA;

namespace DaldeTix.Core.Addins;

/// <summary>
/// Office アドイン (Web Add-in マニフェスト / VBA アドイン) の登録情報を管理し、
/// 有効な VBA アドインから VBA モジュールを抽出する。
/// </summary>
public static class OfficeAddinManager
{
    /// <summary>
    /// Indented output keeps addins.json readable; enums use the serializer default, so hosts and
    /// kinds are stored as numbers.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string RegistryFilePath =>
        Path.Combine(RecentFilesService.SettingsDirectory, "addins.json");

    /// <summary>
    /// Read-only callers use this: any read or parse failure yields an empty list instead of an
    /// exception, so a broken file shows up as no add-ins.
    /// </summary>
    public static List<OfficeAddinEntry> LoadAll()
    {
        try
        {
            if (!File.Exists(RegistryFilePath))
            {
                return new List<OfficeAddinEntry>();
            }

            var json = File.ReadAllText(RegistryFilePath);
            return JsonSerializer.Deserialize<List<OfficeAddinEntry>>(json) ?? new List<OfficeAddinEntry>();
        }
        catch
        {
            return new List<OfficeAddinEntry>();
        }
    }

    /// <summary>
    /// Unlike LoadAll, this separates I/O and permission failures (false) from unreadable JSON
    /// (true with an empty list). Callers that rewrite the registry stop on false, so a file that
    /// merely could not be read is not overwritten with a shorter list.
    /// </summary>
    private static bool TryLoadAll(out List<OfficeAddinEntry> entries)
    {
        try
        {
            entries = File.Exists(RegistryFilePath)
                ? JsonSerializer.Deserialize<List<OfficeAddinEntry>>(File.ReadAllText(RegistryFilePath)) ?? new List<OfficeAddinEntry>()
                : new List<OfficeAddinEntry>();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            entries = new List<OfficeAddinEntry>();
            return false;
        }
        catch
        {
            // 壊れた登録情報は空として扱い、再登録で上書きして復旧できるようにする
            entries = new List<OfficeAddinEntry>();
            return true;
        }
    }

    /// <summary>
    /// Creates the settings folder on first save. The cache version advances only when the write
    /// succeeds, so after a failed save the cached VBA modules still count as current.
    /// </summary>
    public static void SaveAll(List<OfficeAddinEntry> entries)
    {
        try
        {
            Directory.CreateDirectory(RecentFilesService.SettingsDirectory);
            var json = JsonSerializer.Serialize(entries, JsonOptions);
            File.WriteAllText(RegistryFilePath, json);
            _cacheVersion++;
        }
        catch
        {
            // アプリ自体の安定性を優先し、書込失敗は呼び出し側へは通知しない。
        }
    }

    /// <summary>
    /// Files ending in .xml are parsed as manifests and everything else as a VBA add-in. The new
    /// entry is always saved enabled and replaces any entry with the same full path or the same Id,
    /// both compared case-insensitively. VBA ids come from the file name alone, so installing
    /// Tools.xlam from a second folder replaces the first one. Throws when the file is missing or
    /// the registry cannot be read, and nothing is written in those cases.
    /// </summary>
    public static OfficeAddinEntry InstallFromFile(string path, bool isFromMicrosoftOffice = false)
    {
        // A full path makes the path match below and in discovery independent of how the caller
        // wrote the path.
        var fullPath = Path.GetFullPath(path);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException("アドインファイルが見つかりません。", fullPath);
        }

        OfficeAddinEntry entry;
        var ext = Path.GetExtension(fullPath).ToLowerInvariant();
        entry = ext == ".xml"
            ? OfficeManifestParser.Parse(fullPath)
            : ParseVbaAddinMetadata(fullPath);

        entry.IsFromMicrosoftOffice = isFromMicrosoftOffice;
        entry.IsEnabled = true;

        if (!TryLoadAll(out var all))
        {
            throw new IOException("アドイン登録情報を読み込めません。");
        }
        // Entries with an empty Id are matched only by path, so a blank Id never removes unrelated
        // entries.
        all.RemoveAll(a => a.SourcePath.Equals(fullPath, StringComparison.OrdinalIgnoreCase)
                           || (!string.IsNullOrEmpty(a.Id) && a.Id.Equals(entry.Id, StringComparison.OrdinalIgnoreCase)));
        all.Add(entry);
        SaveAll(all);
        return entry;
    }

    /// <summary>
    /// Does nothing when the registry cannot be read or no entry has this Id. The Id match here is
    /// exact and case-sensitive, unlike the one in InstallFromFile.
    /// </summary>
    public static void SetEnabled(string id, bool enabled)
    {
        if (!TryLoadAll(out var all))
        {
            return;
        }
        var target = all.FirstOrDefault(a => a.Id == id);
        if (target is null)
        {
            return;
        }

        target.IsEnabled = enabled;
        SaveAll(all);
    }

    /// <summary>
    /// Saves only when something was removed, so removing an unknown Id leaves the file and the
    /// cache version untouched.
    /// </summary>
    public static void Remove(string id)
    {
        if (!TryLoadAll(out var all))
        {
            return;
        }
        if (all.RemoveAll(a => a.Id == id) > 0)
        {
            SaveAll(all);
        }
    }

    /// <summary>
    /// Reads the registry file on every call; with enabledOnly false, disabled add-ins are
    /// included.
    /// </summary>
    public static List<OfficeAddinEntry> GetAddinsForHost(OfficeHostKind host, bool enabledOnly = false)
    {
        return LoadAll()
            .Where(a => a.SupportedHosts.Contains(host) && (!enabledOnly || a.IsEnabled))
            .ToList();
    }

    /// <summary>
    /// Returns how many candidates were newly installed. Candidates already registered under the
    /// same full path are skipped, and a candidate that fails to parse or install is skipped
    /// without being counted. On systems that are neither Windows nor macOS no folders are scanned,
    /// so the result is 0.
    /// </summary>
    public static int DiscoverMicrosoftOfficeAddins()
    {
        int found = 0;
        var candidatePaths = new List<string>();

        if (OperatingSystem.IsWindows())
        {
            DiscoverWindowsOfficePaths(candidatePaths);
        }
        else if (OperatingSystem.IsMacOS())
        {
            DiscoverMacOfficePaths(candidatePaths);
        }

        // Loaded once before the loop; Distinct removes repeated candidates, so the list does not
        // need re-reading after each install.
        var registered = LoadAll();
        foreach (var candidate in candidatePaths.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            try
            {
                var candidateFullPath = Path.GetFullPath(candidate);
                if (registered.Any(a => a.SourcePath.Equals(candidateFullPath, StringComparison.OrdinalIgnoreCase)))
                {
                    continue;
                }

                // InstallFromFile writes the registry once per candidate, so each success also
                // advances the cache version.
                InstallFromFile(candidate, isFromMicrosoftOffice: true);
                found++;
            }
            catch
            {
                // 読み込み不能な候補は安全にスキップし、UI の応答性を優先する。
            }
        }

        return found;
    }

    /// <summary>
    /// Scans the roaming Word and Excel startup folders and the shared AddIns folder, then adds one
    /// fixed manifest path if that file exists.
    /// </summary>
    private static void DiscoverWindowsOfficePaths(List<string> candidatePaths)
    {
        var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        CollectAddinFiles(
            new[]
            {
                Path.Combine(appData, "Microsoft", "Word", "STARTUP"),
                Path.Combine(appData, "Microsoft", "Excel", "XLSTART"),
                Path.Combine(appData, "Microsoft", "AddIns")
            },
            candidatePaths);

        var wordPressCopyManifest = @"C:\Program Files\JalraTiaWordPressCopy\src\manifest.xml";
        if (File.Exists(wordPressCopyManifest))
        {
            candidatePaths.Add(wordPressCopyManifest);
        }
    }

    /// <summary>
    /// Without a user profile path no folders can be built, so no candidates are added.
    /// </summary>
    private static void DiscoverMacOfficePaths(List<string> candidatePaths)
    {
        var userProfile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrEmpty(userProfile))
        {
            return;
        }

        // Root of the shared Office group container; its startup and Add-Ins subfolders are
        // scanned below.
        var sandboxRoot = Path.Combine(
            userProfile,
            "Library",
            "Group Containers",
            "UBF8T346G9.Office",
            "User Content.localized");
        var fileSystemInstalls = new[]
        {
            Path.Combine(userProfile, "Library", "Containers", "com.microsoft.Word", "Data", "Documents", "wef"),
            Path.Combine(userProfile, "Library", "Containers", "com.microsoft.Excel", "Data", "Documents", "wef"),
            Path.Combine(userProfile, "Library", "Containers", "com.microsoft.Powerpoint", "Data", "Documents", "wef")
        };
        // The three per-app wef folders come first, then the per-app startup folders, then the
        // shared add-in folder.
        var dirs = new[]
        {
            fileSystemInstalls[0],
            fileSystemInstalls[1],
            fileSystemInstalls[2],
            Path.Combine(sandboxRoot, "Startup.localized", "Word"),
            Path.Combine(sandboxRoot, "Startup.localized", "Excel"),
            Path.Combine(sandboxRoot, "Startup.localized", "PowerPoint"),
            Path.Combine(sandboxRoot, "Add-Ins.localized"),
        };

        CollectAddinFiles(dirs, candidatePaths);
    }

    /// <summary>
    /// Lists only the top level of each folder and matches by extension alone. A failure inside one
    /// folder ends that folder's scan but keeps the files already added from it, and the remaining
    /// folders are still scanned.
    /// </summary>
    private static void CollectAddinFiles(string[] dirs, List<string> candidatePaths)
    {
        foreach (var dir in dirs)
        {
            try
            {
                if (!Directory.Exists(dir))
                {
                    continue;
                }

                foreach (var file in Directory.EnumerateFiles(dir))
                {
                    var ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext == ".xlam" || ext == ".dotm" || ext == ".ppam" || ext == ".xla" || ext == ".xml")
                    {
                        candidatePaths.Add(file);
                    }
                }
            }
            catch
            {
                // 探索途中のアクセス権エラー等は無視する。
            }
        }
    }

    // ホストごとに VBA モジュールをキャッシュ (登録情報の保存ごとにバージョンで失効)
    private static int _cacheVersion;
    /// <summary>
    /// Each host maps to the version its list was built at. A version older than _cacheVersion
    /// means the registry has been saved since, and the list is rebuilt.
    /// </summary>
    private static readonly Dictionary<OfficeHostKind, (int Version, List<VbaModuleModel> Modules)> VbaCache = new();

    /// <summary>
    /// 指定ホストで有効な VBA アドインから VBA モジュールを取得する。キャッシュ付き。
    /// </summary>
    public static List<VbaModuleModel> GetEnabledVbaModules(OfficeHostKind host)
    {
        // The check, the rebuild and the store all run under one lock. The cached list object
        // itself is returned, so all callers for a host share it until the next save.
        lock (VbaCache)
        {
            if (VbaCache.TryGetValue(host, out var cached) && cached.Version == _cacheVersion)
            {
                return cached.Modules;
            }

            var modules = new List<VbaModuleModel>();
            foreach (var addin in GetAddinsForHost(host, enabledOnly: true))
            {
                // Web add-ins carry no VBA. An add-in whose file has since been deleted is skipped
                // rather than failing the whole list.
                if (addin.Kind != OfficeAddinKind.VbaAddin)
                {
                    continue;
                }

                if (!File.Exists(addin.SourcePath))
                {
                    continue;
                }

                modules.AddRange(ExtractVbaModulesFromFile(addin.SourcePath));
            }

            VbaCache[host] = (_cacheVersion, modules);
            return modules;
        }
    }

    /// <summary>
    /// Chooses the package type by extension: .xlam/.xlsm as workbooks, .dotm/.docm as documents,
    /// .ppam/.pptm as presentations, each opened read-only through its VBA project part. Any other
    /// extension, a package without a VBA part, or a read failure gives an empty list.
    /// </summary>
    public static List<VbaModuleModel> ExtractVbaModulesFromFile(string path)
    {
        var modules = new List<VbaModuleModel>();
        if (!File.Exists(path))
        {
            return modules;
        }

        var ext = Path.GetExtension(path).ToLowerInvariant();
        try
        {
            if (ext == ".xlam" || ext == ".xlsm")
            {
                using var doc = SpreadsheetDocument.Open(path, false);
                if (doc.WorkbookPart?.VbaProjectPart is { } vbaPart)
                {
                    modules.AddRange(ReadVbaModules(vbaPart));
                }
            }
            else if (ext == ".dotm" || ext == ".docm")
            {
                using var doc = WordprocessingDocument.Open(path, false);
                if (doc.MainDocumentPart?.VbaProjectPart is { } vbaPart)
                {
                    modules.AddRange(ReadVbaModules(vbaPart));
                }
            }
            else if (ext == ".ppam" || ext == ".pptm")
            {
                using var doc = PresentationDocument.Open(path, false);
                if (doc.PresentationPart?.VbaProjectPart is { } vbaPart)
                {
                    modules.AddRange(ReadVbaModules(vbaPart));
                }
            }
            else if (ext == ".xla")
            {
                // .xla はファイル全体のバイナリをそのままコーデックへ渡す
                var bytes = File.ReadAllBytes(path);
                modules.AddRange(VbaProjectBinaryCodec.ExtractModules(bytes));
            }
        }
        catch
        {
            // 壊れたアドインは黙って無視し、UI を落とさない。
        }

        return modules;
    }

    private static List<VbaModuleModel> ReadVbaModules(VbaProjectPart vbaPart) => VbaProjectPartIO.Read(vbaPart).Modules;

    /// <summary>
    /// Builds metadata from the file name alone, without opening the file. Example: Tools.DOTM
    /// gives Id vba:tools.dotm, Name Tools, a description starting with DOTM, and host Word. .xla,
    /// .xlam and any unlisted extension map to Excel.
    /// </summary>
    private static OfficeAddinEntry ParseVbaAddinMetadata(string path)
    {
        var ext = Path.GetExtension(path).ToLowerInvariant();
        var host = ext switch
        {
            ".dotm" or ".docm" => OfficeHostKind.Word,
            ".ppam" or ".pptm" => OfficeHostKind.PowerPoint,
            _ => OfficeHostKind.Excel
        };

        return new OfficeAddinEntry
        {
            Id = "vba:" + Path.GetFileName(path).ToLowerInvariant(),
            Name = Path.GetFileNameWithoutExtension(path),
            Provider = "Office VBA Add-in",
            Version = "1.0",
            Description = $"{ext.TrimStart('.').ToUpperInvariant()} クラシック Office マクロアドイン",
            Kind = OfficeAddinKind.VbaAddin,
            SupportedHosts = new List<OfficeHostKind> { host },
            SourcePath = path
        };
    }
}
