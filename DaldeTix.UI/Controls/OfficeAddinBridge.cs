using System.Text.Json;
using System.Threading.Tasks;
using DaldeTix.Core.Addins;

namespace DaldeTix.UI.Controls;

/// <summary>
/// Office アドイン WebView2 ブリッジ共通契約。
/// </summary>
public interface IOfficeAddinBridge
{
    OfficeHostKind HostKind { get; }
    /// <summary>
    /// args holds the call's raw JSON arguments; the result may be null.
    /// </summary>
    Task<object?> HandleRpcAsync(string method, JsonElement args);
}
