namespace DaldeTix.Core.Addins;

public enum OfficeAddinKind { WebManifest, VbaAddin }
public enum OfficeHostKind { Word, Excel, PowerPoint }
public enum OfficeCommandActionKind { ShowTaskpane, ExecuteFunction }
