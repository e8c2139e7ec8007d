/*
 * Defines the add-in kinds and Office hosts, plus the registry entry and command shapes that
 * OfficeAddinManager serializes to JSON. Several enum members are aliases of others, so they share
 * a numeric value and compare equal.
 */
namespace DaldeTix.Core.Addins;

/// <summary>
/// アドインの種別 (Office Web Add-in / クラシック Office VBA アドイン)。
/// </summary>
public enum OfficeAddinKind
{
    /// <summary>
    /// Preinstalled is 0, so an entry whose JSON omits Kind loads as Preinstalled. Every alias
    /// below equals WebAddin (1), and VbaAddin is 2. Because the registry stores numbers, a value
    /// saved as OfficeJs reads back as WebAddin.
    /// </summary>
    Preinstalled,
    WebAddin,
    WebManifest = WebAddin,
    VbaAddin,
    OfficeAddin = WebAddin,
    OfficeJs = WebAddin,
    Web = WebAddin,
    OfficeJsWebView = WebAddin,
    Html = WebAddin
}

public enum OfficeHostKind
{
    /// <summary>
    /// Word is 0 through Unknown at 5; Slide, Unspecified and WordDocument reuse 2, 5 and 0. So
    /// SupportedHosts.Contains(Slide) matches an entry that lists PowerPoint.
    /// </summary>
    Word,
    Excel,
    PowerPoint,
    Outlook,
    OneNote,
    Unknown,
    Slide = PowerPoint,
    Unspecified = Unknown,
    WordDocument = Word
}

public sealed class OfficeAddinCommandModel
{
    public string ControlId { get; set; } = string.Empty;

    public string Label { get; set; } = string.Empty;

    public string Tooltip { get; set; } = string.Empty;

    public OfficeCommandActionKind ActionKind { get; set; }

    public string TaskpaneUrl { get; set; } = string.Empty;

    public string FunctionName { get; set; } = string.Empty;
}

public sealed class OfficeAddinEntry
{
    /// <summary>
    /// Each construction draws a fresh GUID, so an entry read from JSON without an Id gets a
    /// different one on every load.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();

    public string Name { get; set; } = string.Empty;

    public string Provider { get; set; } = string.Empty;

    public string Version { get; set; } = "1.0.0.0";

    public string Description { get; set; } = string.Empty;

    public OfficeAddinKind Kind { get; set; }

    public List<OfficeHostKind> SupportedHosts { get; set; } = new();

    public string SourcePath { get; set; } = string.Empty;

    public string StartUrl { get; set; } = string.Empty;

    public string FunctionFileUrl { get; set; } = string.Empty;

    /// <summary>
    /// Defaults to true, so entries saved without this field load as enabled.
    /// </summary>
    public bool IsEnabled { get; set; } = true;

    public bool IsFromMicrosoftOffice { get; set; }

    public List<OfficeAddinCommandModel> Commands { get; set; } = new();
}
