/*
 * Kinds used by VBA syntax nodes: access modifiers, property accessors, parameter passing, On
 * Error modes, Resume targets and Exit targets. None aliases ResetToDefault.
 */
using DaldeTix.Core.Excel.Formula;

namespace DaldeTix.Core.VBA;

public enum VbaAccessKind { Default, Public, Private, Global, Static }
public enum VbaPropertyKind { Get, Let, Set }
public enum VbaParamPassKind { ByRef, ByVal }
public enum VbaErrorHandlerKind { ResetToDefault, None = ResetToDefault, ResumeNext, GoToLabel }
public enum VbaResumeKind { Retry, Next, Label }
public enum VbaExitKind { Sub, Function, Property, For, Do }
