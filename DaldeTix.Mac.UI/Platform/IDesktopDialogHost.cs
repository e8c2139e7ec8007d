/*
 * Enumerates dialog icons, button sets and results; OK is an alias of Ok, and None is the default
 * result because it has value zero.
 */
using Avalonia.Controls;

namespace DaldeTix.Mac.UI.Platform;

public enum DialogIconKind { Info, Warning, Error, Question }
public enum DialogButtonsKind { Ok, YesNo, YesNoCancel, OkCancel, OK = Ok }
public enum DialogResultKind { None, Ok, Yes, No, Cancel }
