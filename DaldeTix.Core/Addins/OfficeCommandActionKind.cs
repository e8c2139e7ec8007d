/*
 * Lists the two ways a manifest command acts; CallFunction is another name for ExecuteFunction.
 */
namespace DaldeTix.Core.Addins;

public enum OfficeCommandActionKind { ShowTaskpane, ExecuteFunction, CallFunction = ExecuteFunction }
