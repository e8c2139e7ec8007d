/*
 * Reads an Office Web Add-in XML manifest into one entry. Identity fields come from direct
 * children of the root, hosts from every Host element, and commands from the first
 * VersionOverrides block. Elements are matched by local name only, so XML namespaces and prefixes
 * are ignored. Resource ids in Label, Description, SourceLocation and FunctionFile are resolved
 * through case-insensitive maps built from that block's Resources section. When no command is
 * produced, a single taskpane command pointing at the default source location is added.
 */
using System.Xml.Linq;

namespace DaldeTix.Core.Addins;

/// <summary>Parses a Web Add-in OfficeApp XML manifest file into an <see cref="OfficeAddinEntry"/>.</summary>
public static class OfficeManifestParser
{
    public static OfficeAddinEntry Parse(string manifestPath)
    {
        if (!File.Exists(manifestPath))
            throw new FileNotFoundException("マニフェストが見つかりません。", manifestPath);

        // Malformed XML makes XDocument.Load throw, and nothing here catches it.
        var doc = XDocument.Load(manifestPath);
        var root = doc.Root ?? throw new InvalidOperationException("無効な OfficeApp マニフェストです。");

        var entry = new OfficeAddinEntry
        {
            Kind = OfficeAddinKind.WebManifest,
            SourcePath = Path.GetFullPath(manifestPath)
        };

        // A missing or blank Id gets a fresh GUID, so such a manifest receives a different Id on
        // every parse.
        entry.Id = FirstLocalValue(root, "Id") is { } id && !string.IsNullOrWhiteSpace(id) ? id : Guid.NewGuid().ToString();
        // These defaults apply only when the element is absent; an empty element yields an empty
        // string after trimming, not the default.
        entry.Version = FirstLocalValue(root, "Version") ?? "1.0.0.0";
        entry.Provider = FirstLocalValue(root, "ProviderName") ?? "External Provider";

        // DisplayName resource ID may or may not exist; DefaultValue="..." format is typical in Web Add-ins.
        entry.Name = FirstLocalAttribute(root, "DisplayName", "DefaultValue") ?? Path.GetFileNameWithoutExtension(manifestPath);
        entry.Description = FirstLocalAttribute(root, "Description", "DefaultValue") ?? string.Empty;

        // This is an empty string when DefaultSettings or its SourceLocation is missing, and the
        // fallbacks below test for that.
        entry.StartUrl = ResolveDefaultSourceLocation(root);

        ParseHosts(root, entry);
        ParseVersionOverrides(root, entry);

        // Provide a fallback default taskpane if no VersionOverride was resolved.
        if (entry.Commands.Count == 0 && !string.IsNullOrEmpty(entry.StartUrl))
        {
            // The fallback also applies when VersionOverrides existed but every control was
            // skipped; with an empty StartUrl the entry ends with no commands.
            entry.Commands.Add(new OfficeAddinCommandModel
            {
                ControlId = "DefaultTaskpane",
                Label = entry.Name,
                Tooltip = entry.Description,
                ActionKind = OfficeCommandActionKind.ShowTaskpane,
                TaskpaneUrl = entry.StartUrl
            });
        }

        return entry;
    }

    private static void ParseHosts(XElement root, OfficeAddinEntry entry)
    {
        // Descendants makes any Host element count, however deeply nested; matching ignores case,
        // and names other than the three mapped ones are ignored.
        foreach (var hostEl in root.Descendants().Where(e => e.Name.LocalName == "Host"))
        {
            var name = hostEl.Attribute("Name")?.Value;
            if (string.IsNullOrEmpty(name)) continue;

            if (name.Equals("Document", StringComparison.OrdinalIgnoreCase))
                AddHostOnce(entry, OfficeHostKind.Word);
            else if (name.Equals("Workbook", StringComparison.OrdinalIgnoreCase))
                AddHostOnce(entry, OfficeHostKind.Excel);
            else if (name.Equals("Presentation", StringComparison.OrdinalIgnoreCase))
                AddHostOnce(entry, OfficeHostKind.PowerPoint);
        }

        // With no recognized host, Word is assumed, so SupportedHosts is never empty after this
        // method.
        if (entry.SupportedHosts.Count == 0)
            entry.SupportedHosts.Add(OfficeHostKind.Word);
    }

    private static void ParseVersionOverrides(XElement root, OfficeAddinEntry entry)
    {
        // Only the first VersionOverrides in document order is read; with none, no commands come
        // from here and FunctionFileUrl is not assigned.
        var vo = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "VersionOverrides");
        if (vo == null) return;

        var urlsMap = BuildResourceMap(vo, "Urls", "Url");
        var shortStringsMap = BuildResourceMap(vo, "ShortStrings", "String");
        var longStringsMap = BuildResourceMap(vo, "LongStrings", "String");

        // FunctionFileUrl is assigned only when the FunctionFile resid is found in the Urls map.
        var funcFileResId = vo.Descendants().FirstOrDefault(e => e.Name.LocalName == "FunctionFile")?.Attribute("resid")?.Value;
        if (!string.IsNullOrEmpty(funcFileResId) && urlsMap.TryGetValue(funcFileResId, out var funcFileUrl))
        {
            entry.FunctionFileUrl = funcFileUrl;
        }

        // Ancestors runs nearest first, so this keeps only controls whose closest VersionOverrides
        // is vo and leaves out controls inside a VersionOverrides nested in it.
        foreach (var ctrl in vo.Descendants().Where(e => e.Name.LocalName == "Control" && e.Ancestors().First(a => a.Name.LocalName == "VersionOverrides") == vo))
        {
            var controlId = ctrl.Attribute("id")?.Value ?? string.Empty;

            var labelResId = ctrl.Elements().FirstOrDefault(e => e.Name.LocalName == "Label")?.Attribute("resid")?.Value;
            // The label falls back to the control id, which is itself empty when the id attribute
            // is missing.
            var label = !string.IsNullOrEmpty(labelResId) && shortStringsMap.TryGetValue(labelResId, out var l) ? l : controlId;

            // Unlike Label, Description is searched among all descendants of the control, not just
            // its direct children.
            var descResId = ctrl.Descendants().FirstOrDefault(e => e.Name.LocalName == "Description")?.Attribute("resid")?.Value;
            var tooltip = !string.IsNullOrEmpty(descResId) && longStringsMap.TryGetValue(descResId, out var d) ? d : string.Empty;

            var actionEl = ctrl.Elements().FirstOrDefault(e => e.Name.LocalName == "Action");
            // A control without a direct Action child adds no command.
            if (actionEl == null) continue;

            // The type attribute is matched by local name, so a prefixed attribute also counts.
            var actionType = actionEl.Attributes().FirstOrDefault(a => a.Name.LocalName == "type")?.Value ?? string.Empty;

            // Any type containing ExecuteFunction, in any case, selects a function command; every
            // other type, including a missing one, becomes a taskpane command.
            if (actionType.Contains("ExecuteFunction", StringComparison.OrdinalIgnoreCase))
            {
                var funcName = actionEl.Elements().FirstOrDefault(e => e.Name.LocalName == "FunctionName")?.Value?.Trim();
                // An ExecuteFunction action without a non-blank FunctionName is dropped silently.
                if (!string.IsNullOrEmpty(funcName))
                {
                    entry.Commands.Add(new OfficeAddinCommandModel
                    {
                        ControlId = controlId,
                        Label = label,
                        Tooltip = tooltip,
                        ActionKind = OfficeCommandActionKind.ExecuteFunction,
                        FunctionName = funcName
                    });
                }
            }
            else
            {
                var scResId = actionEl.Elements().FirstOrDefault(e => e.Name.LocalName == "SourceLocation")?.Attribute("resid")?.Value;
                // A missing or unresolved SourceLocation falls back to the default start URL,
                // which may be empty.
                var sc = !string.IsNullOrEmpty(scResId) && urlsMap.TryGetValue(scResId, out var urlVal) ? urlVal : entry.StartUrl;

                entry.Commands.Add(new OfficeAddinCommandModel
                {
                    ControlId = controlId,
                    Label = label,
                    Tooltip = tooltip,
                    ActionKind = OfficeCommandActionKind.ShowTaskpane,
                    TaskpaneUrl = sc
                });
            }
        }
    }

    /// <summary>
    /// Builds id-to-DefaultValue pairs from Resources/containerName/itemName under vo; an absent
    /// Resources or container gives an empty map.
    /// </summary>
    private static Dictionary<string, string> BuildResourceMap(XElement vo, string containerName, string itemName)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Only the first Resources element found under vo is used, and only its direct children
        // are considered.
        var container = vo.Descendants().FirstOrDefault(e => e.Name.LocalName == "Resources")?
                          .Elements().FirstOrDefault(e => e.Name.LocalName == containerName);
        if (container == null) return map;

        foreach (var item in container.Elements().Where(e => e.Name.LocalName == itemName))
        {
            var id = item.Attribute("id")?.Value;
            var val = item.Attribute("DefaultValue")?.Value;
            // Items without an id or DefaultValue are skipped. An empty DefaultValue is kept, and
            // for a repeated id, compared ignoring case, the last value wins.
            if (!string.IsNullOrEmpty(id) && val != null)
                map[id] = val;
        }
        return map;
    }

    private static string ResolveDefaultSourceLocation(XElement root)
    {
        var defSettings = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "DefaultSettings");
        return defSettings?.Elements().FirstOrDefault(e => e.Name.LocalName == "SourceLocation")?.Attribute("DefaultValue")?.Value ?? string.Empty;
    }

    /// <summary>
    /// Looks only at direct children of root, unlike the Host and VersionOverrides searches, and
    /// returns the trimmed text or null when the element is absent.
    /// </summary>
    private static string? FirstLocalValue(XElement root, string localName)
    {
        return root.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Value?.Trim();
    }

    /// <summary>
    /// Uses the same child-only lookup and returns a trimmed attribute value, or null when the
    /// element or the attribute is missing.
    /// </summary>
    private static string? FirstLocalAttribute(XElement root, string localName, string attrName)
    {
        return root.Elements().FirstOrDefault(e => e.Name.LocalName == localName)?.Attribute(attrName)?.Value?.Trim();
    }

    /// <summary>
    /// Keeps SupportedHosts free of duplicates when several Host elements map to the same kind.
    /// </summary>
    private static void AddHostOnce(OfficeAddinEntry entry, OfficeHostKind host)
    {
        if (!entry.SupportedHosts.Contains(host))
            entry.SupportedHosts.Add(host);
    }
}
