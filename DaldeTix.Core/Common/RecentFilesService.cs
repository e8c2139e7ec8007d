/*
 * Persists application settings, including a most-recent-files list, as settings.json in a
 * per-user folder that the add-in registry also uses. Each recent-file change loads the whole
 * file, edits the list and saves it back, so the other settings in the file are kept. Read and
 * write failures are swallowed, and a failed load gives default settings.
 */
using System.Text.Json;
using DaldeTix.Core.Models;

namespace DaldeTix.Core.Common;

public sealed class RecentFileEntry
{
    public string FilePath { get; set; } = string.Empty;

    public string FileName { get; set; } = string.Empty;

    public DocumentKind DocKind { get; set; }

    /// <summary>
    /// Defaults to local time at construction, which also applies when the JSON omits this field.
    /// </summary>
    public DateTime LastOpened { get; set; } = DateTime.Now;
}

/// <summary>
/// These defaults apply when settings.json is missing or unreadable, or when it lacks a property.
/// </summary>
public sealed class AppSettingsModel
{
    public List<RecentFileEntry> RecentFiles { get; set; } = new();

    public string DefaultAuthor { get; set; } = "JalraTia";

    public bool ShowWordRuler { get; set; } = true;

    public bool ShowFormulaBar { get; set; } = true;

    public double DefaultZoom { get; set; } = 1.0;
}

public static class RecentFilesService
{
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true
    };

    public static string SettingsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "DaldeTix");

    public static string SettingsFilePath => Path.Combine(SettingsDirectory, "settings.json");

    public static AppSettingsModel Load()
    {
        try
        {
            if (!File.Exists(SettingsFilePath))
            {
                return new AppSettingsModel();
            }

            var json = File.ReadAllText(SettingsFilePath);
            return JsonSerializer.Deserialize<AppSettingsModel>(json) ?? new AppSettingsModel();
        }
        catch
        {
            return new AppSettingsModel();
        }
    }

    public static void Save(AppSettingsModel settings)
    {
        try
        {
            Directory.CreateDirectory(SettingsDirectory);
            var json = JsonSerializer.Serialize(settings, JsonOptions);
            File.WriteAllText(SettingsFilePath, json);
        }
        catch
        {
            // アプリ自体の安定性を優先し、保存失敗は UI に通知しない。
        }
    }

    /// <summary>
    /// Moves an existing path to the front, or inserts a new one there, then keeps only the first
    /// 20. Paths are compared case-insensitively and are not normalized. Example: with 20 entries,
    /// a new path makes 21 and the last entry is dropped; reopening a listed path keeps the count
    /// at 20.
    /// </summary>
    public static void AddRecent(string filePath, DocumentKind kind)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        var settings = Load();
        settings.RecentFiles.RemoveAll(r => r.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase));
        settings.RecentFiles.Insert(0, new RecentFileEntry
        {
            FilePath = filePath,
            FileName = Path.GetFileName(filePath),
            DocKind = kind,
            LastOpened = DateTime.Now
        });

        if (settings.RecentFiles.Count > 20)
        {
            settings.RecentFiles.RemoveRange(20, settings.RecentFiles.Count - 20);
        }

        Save(settings);
    }

    /// <summary>
    /// Removes every entry whose path matches case-insensitively. The file is saved even when
    /// nothing matched.
    /// </summary>
    public static void RemoveRecent(string filePath)
    {
        if (string.IsNullOrWhiteSpace(filePath))
        {
            return;
        }

        var settings = Load();
        settings.RecentFiles.RemoveAll(r => r.FilePath.Equals(filePath, StringComparison.OrdinalIgnoreCase));
        Save(settings);
    }

    public static void ClearRecent()
    {
        var settings = Load();
        settings.RecentFiles.Clear();
        Save(settings);
    }

    /// <summary>
    /// Chooses by extension only, ignoring case; anything not listed, including no extension,
    /// counts as a Word document. Example: data.CSV gives ExcelWorkbook, and notes.txt gives
    /// WordDocument.
    /// </summary>
    public static DocumentKind DetectDocumentKind(string filePath)
    {
        var ext = Path.GetExtension(filePath).ToLowerInvariant();
        return ext switch
        {
            ".xlsx" or ".xlsm" or ".xltx" or ".xls" or ".wk1" or ".wk3" or ".wk4" or ".wks" or ".123" or ".csv" or ".tsv" => DocumentKind.ExcelWorkbook,
            ".pptx" or ".pptm" or ".potx" or ".ppt" => DocumentKind.PowerPointPresentation,
            _ => DocumentKind.WordDocument
        };
    }
}
