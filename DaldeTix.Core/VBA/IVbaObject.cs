/*
 * Lets VBA code reach an object by member name: get, set and invoke members, and read or write its
 * default value.
 */
using System.Runtime.CompilerServices;

namespace DaldeTix.Core.VBA;

public interface IVbaObject
{
    object? GetMember(string name);
    void SetMember(string name, object? value);
    object? InvokeMethod(string name, List<object?> args);
    object? GetDefaultValue();
    void SetDefaultValue(object? value);
}
