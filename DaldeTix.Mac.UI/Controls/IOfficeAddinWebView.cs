/*
 * Declares a bridge contract that reports its host kind and asynchronously answers named RPC calls
 * that take JSON arguments, with a possibly null result.
 */
using System.Threading.Tasks;
using System.Text.Json;
using DaldeTix.Core.Addins;
using Avalonia.Controls;

namespace DaldeTix.Mac.UI.Controls
{
    public interface IOfficeAddinBridge
    {
        OfficeHostKind HostKind { get; }
        Task<object?> HandleRpcAsync(string method, JsonElement args);
    }
}
