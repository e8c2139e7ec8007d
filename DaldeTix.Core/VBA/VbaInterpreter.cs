/*
 * Runs parsed VBA programs by walking their syntax trees directly against a VbaRuntime host, which
 * supplies Err, Debug output, builtins and the workbook, document and presentation objects.
 * Execute registers procedures, enums and types by name and runs module-level Const, Dim and loose
 * statements in order. Calls then go through InvokeProcedure or InvokeWithByRef, which push a
 * ProcedureFrame onto a shared call stack whose bottom is a permanent module frame.
 * ExecStatementList drives each statement block and resolves GoTo, Resume and On Error through
 * private exceptions, while Exit and End also travel as exceptions to whatever absorbs them.
 * Variable reads search every frame from the top down, writes touch only the current frame or
 * globals, and one shared step counter stops runaway code.
 */
namespace DaldeTix.Core.VBA;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

public sealed class VbaInterpreter
{
    /// <summary>
    /// Host services used throughout: Err state, Debug output, builtin functions, Excel-style
    /// ranges and the optional workbook, Word document and presentation.
    /// </summary>
    private readonly VbaRuntime _runtime;

    /// <summary>
    /// Module-level variables. DeclareVariable fills it for module Dims and for Dims run while only
    /// the module frame is on the stack, and AssignVariable creates entries here for undeclared
    /// names assigned at top level.
    /// </summary>
    private readonly Dictionary<string, object?> _globals = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Names declared with Dim or Const while at module level. Only the Option Explicit check in
    /// AssignVariable reads it, so an implicitly created global is not in it.
    /// </summary>
    private readonly HashSet<string> _declaredGlobals = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Constants from Const statements and enums. ResolveIdentifier checks them before any
    /// variable, so a constant shadows a variable of the same name; entries are never removed, so a
    /// Const run inside a procedure stays visible after it returns.
    /// </summary>
    private readonly Dictionary<string, object?> _constants = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, VbaEnumDecl> _enums = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, VbaTypeDecl> _types = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Procedures keyed by case-insensitive name, each with the Option Explicit flag of the program
    /// that declared it; a later declaration with the same name replaces the earlier one, also
    /// across programs.
    /// </summary>
    private readonly Dictionary<string, (VbaSubDecl Decl, bool OptExplicit)> _subs = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (VbaFuncDecl Decl, bool OptExplicit)> _funcs = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Property procedures are kept apart by kind, so one name can have a Get and a Let at once;
    /// reads use the Get and plain assignment to the name uses the Let.
    /// </summary>
    private readonly Dictionary<string, (VbaPropertyDecl Decl, bool OptExplicit)> _propGets = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (VbaPropertyDecl Decl, bool OptExplicit)> _propLets = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (VbaPropertyDecl Decl, bool OptExplicit)> _propSets = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The bottom entry is the module frame pushed by the constructor and never popped, so a count
    /// of 1 means no procedure is running and 2 means a procedure called from the top level.
    /// </summary>
    private readonly Stack<ProcedureFrame> _callStack = new();
    /// <summary>
    /// Targets of enclosing With blocks; a leading '.' or '!' always refers to the innermost one on
    /// top.
    /// </summary>
    private readonly Stack<object?> _withStack = new();
    /// <summary>
    /// Set from the most recently executed program and read whenever array bounds are evaluated, so
    /// it applies to whatever runs after that program was loaded.
    /// </summary>
    private int _optionBase;
    private bool _moduleOptionExplicit;
    /// <summary>
    /// Shared by statement execution and Do loop passes and never reset, so the 500,000 budget
    /// covers everything run on this instance, across Execute and ExecuteSub calls.
    /// </summary>
    private int _stepCount;
    private const int MaxSteps = 500_000;

    public VbaInterpreter(VbaRuntime runtime)
    {
        _runtime = runtime;
        // Pushing the module frame first guarantees that _callStack.Peek always has a frame to
        // read error-handler and Option Explicit state from.
        var globalFrame = new ProcedureFrame("<Module>", false);
        _callStack.Push(globalFrame);
    }

    public void Execute(VbaProgram program)
    {
        _moduleOptionExplicit = program.OptionExplicit;
        _optionBase = program.OptionBase;

        // Declarations are handled in source order, so a loose statement that calls a Sub declared
        // further down the same program fails with Sub not found, while enum and Const values can
        // use anything defined above them.
        foreach (var decl in program.Declarations)
            switch (decl)
            {
                case VbaSubDecl s:
                    _subs[s.Name] = (s, program.OptionExplicit);
                    break;
                case VbaFuncDecl f:
                    _funcs[f.Name] = (f, program.OptionExplicit);
                    break;
                case VbaPropertyDecl p:
                    RegisterProperty(p, program.OptionExplicit);
                    break;
                case VbaEnumDecl e:
                    RegisterEnum(e);
                    break;
                case VbaTypeDecl u:
                    _types[u.Name] = u;
                    break;
                case VbaConstStmt c:
                    ExecConst(c, isModuleLevel: true);
                    break;
                case VbaDimStmt d:
                    ExecDim(d, isModuleLevel: true);
                    break;
                // Anything else is a top-level executable statement and runs immediately in the
                // module frame.
                default:
                    ExecStatement(decl);
                    break;
            }
    }

    public void ExecutePrograms(IEnumerable<VbaProgram> programs)
    {
        // Programs share all tables, so a later program can call procedures from earlier ones and
        // overwrite same-named ones; the module options end up as those of the last program.
        foreach (var p in programs) Execute(p);
    }

    private void RegisterProperty(VbaPropertyDecl prop, bool optExplicit)
    {
        switch (prop.PropKind)
        {
            case VbaPropertyKind.Get:
                _propGets[prop.Name] = (prop, optExplicit);
                break;
            case VbaPropertyKind.Let:
                _propLets[prop.Name] = (prop, optExplicit);
                break;
            case VbaPropertyKind.Set:
                _propSets[prop.Name] = (prop, optExplicit);
                break;
        }
    }

    /// <summary>
    /// Members count up from 0 and an explicit value resets the counter: for members A, B = 5, C
    /// the constants are A = 0, B = 5, C = 6. Values pass through long before being stored as int,
    /// so B = 2.7 gives 2. Each member becomes a global constant, and a VbaUdtInstance stored under
    /// the enum's own name holds the same members.
    /// </summary>
    private void RegisterEnum(VbaEnumDecl decl)
    {
        _enums[decl.Name] = decl;
        long next = 0;
        var enumObj = new VbaUdtInstance(new VbaTypeDecl { Name = decl.Name });
        foreach (var (name, valueExpr) in decl.Members)
        {
            if (valueExpr != null)
                next = (long)VbaValueHelper.ToDouble(EvalExpr(valueExpr));
            _constants[name] = (int)next;
            enumObj.SetMember(name, (int)next);
            next++;
        }
        _constants[decl.Name] = enumObj;
    }

    /// <summary>
    /// Entry point for the host. Arguments are bound by position with no ByRef write-back, and an
    /// End inside the call is absorbed because the Sub is called from the top level.
    /// </summary>
    public void ExecuteSub(string name, params object?[] args)
    {
        if (!_subs.TryGetValue(name, out var entry))
            throw new VbaRuntimeException($"Sub not found: {name}");
        _ = InvokeProcedure(name, entry.Decl.Parameters, entry.Decl.Body, entry.OptExplicit, false, args);
    }

    /// <summary>
    /// Functions are looked up before Property Get procedures of the same name; the result is
    /// whatever the body last assigned to the procedure's own name, or null if it never did.
    /// </summary>
    public object? ExecuteFunction(string name, params object?[] args)
    {
        if (_funcs.TryGetValue(name, out var entry))
        {
            return InvokeProcedure(name, entry.Decl.Parameters, entry.Decl.Body, entry.OptExplicit, hasReturn: true, args);
        }

        if (_propGets.TryGetValue(name, out var propEntry))
        {
            return InvokeProcedure(name, propEntry.Decl.Parameters, propEntry.Decl.Body, propEntry.OptExplicit, true, args);
        }

        throw new VbaRuntimeException($"Function not found: {name}");
    }

    /// <summary>
    /// Runs one procedure with already-evaluated positional arguments. Parameters are bound before
    /// the new frame is pushed, so default expressions of optional parameters are evaluated in the
    /// caller's scope. Nothing is copied back to the caller, unlike InvokeWithByRef.
    /// </summary>
    private object? InvokeProcedure(
        string procName,
        List<VbaParamDecl> parameters,
        List<VbaNode> body,
        bool optExplicit,
        bool hasReturn,
        object?[] args)
    {
        var frame = new ProcedureFrame(procName, optExplicit)
        {
            HasByValReturn = hasReturn,
        };
        // The procedure's own name is seeded as a declared local that holds the return value, so
        // 'F = x' passes Option Explicit and reading F inside the body returns the pending result
        // instead of calling F again.
        if (hasReturn)
        {
            frame.Variables[procName] = null;
            frame.DeclaredVars.Add(procName);
        }

        BindParameters(frame, parameters, args);
        _callStack.Push(frame);
        try
        {
            RunProcedureBody(body, frame);
            return hasReturn && frame.Variables.TryGetValue(procName, out var result) ? result : null;
        }
        catch (VbaEndException) when (_callStack.Count == 2)
        {
            // End inside a procedure called directly from the top level (module frame plus this
            // one) ends the run quietly with a null result; deeper calls let it propagate so every
            // frame on the way unwinds.
            return null;
        }
        finally
        {
            // Runs on every exit path, errors included, so the stack stays balanced.
            _ = _callStack.Pop();
        }
    }

    /// <summary>
    /// Binds by position: parameter i takes args[i]. A missing argument gets the optional default,
    /// the VbaMissingValue marker if the optional parameter has no default, or null for a required
    /// parameter. Arguments beyond the parameter list are ignored unless a ParamArray takes them.
    /// </summary>
    private void BindParameters(
        ProcedureFrame frame,
        List<VbaParamDecl> parameters,
        object?[] args)
    {
        for (int i = 0; i < parameters.Count; i++)
        {
            VbaParamDecl param = parameters[i];
            // Every parameter counts as declared, so Option Explicit accepts assignments to it.
            frame.DeclaredVars.Add(param.Name);

            // ParamArray: 残りの引数を配列として束ねる
            if (param.IsParamArray)
            {
                // Example: Sub S(a, ParamArray r()) called with 1, 2, 3 gives a = 1 and r a
                // zero-based array holding 2 and 3. The loop stops here, so no parameter after a
                // ParamArray is bound.
                List<object?> rest = args.Skip(i).ToList();
                frame.Variables[param.Name] = VbaArray.From1D(rest, 0);
                break;
            }

            // An explicit VbaMissingValue, as AlignArguments leaves for skipped parameters, counts
            // as not passed.
            if (i < args.Length && args[i] is not VbaMissingValue)
            {
                frame.Variables[param.Name] = args[i];
            }
            else if (param.IsOptional)
            {
                frame.Variables[param.Name] = param.DefaultValue != null
                    ? EvalExpr(param.DefaultValue)
                    : VbaMissingValue.Instance;
            }
            else
            {
                frame.Variables[param.Name] = null;
            }
        }
    }

    /// <summary>
    /// Only the top-level list of a procedure body gets allowGoToCatch, so an On Error GoTo handler
    /// is reached from this level only. Exit Sub, Exit Function and Exit Property are all absorbed
    /// here whatever the procedure's kind; Exit For and Exit Do that escape their loops propagate
    /// further.
    /// </summary>
    private void RunProcedureBody(List<VbaNode> body, ProcedureFrame frame)
    {
        try
        {
            ExecStatementList(body, allowGoToCatch: true);
        }
        catch (VbaExitControlException ex) when (ex.Kind is VbaExitKind.Sub or VbaExitKind.Function or VbaExitKind.Property)
        {
            // Exit Sub / Exit Function / Exit Property
        }
    }

    /// <summary>
    /// Executes one statement block with its own label table. GoTo, Resume and runtime errors
    /// arrive as exceptions and become index jumps here. A GoTo whose label is not in this block is
    /// rethrown, so an enclosing block, such as the procedure body around an If, can resolve it;
    /// labels inside nested blocks are never searched.
    /// </summary>
    private void ExecStatementList(List<VbaNode> stmts, bool allowGoToCatch = false)
    {
        // A duplicate label keeps its last position.
        var labelIndex = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < stmts.Count; i++)
            if (stmts[i] is VbaLabelStmt lab)
                labelIndex[lab.Name] = i;

        int i2 = 0;
        // Index of the statement after the one whose error is being handled, which Resume Next
        // returns to. It is local to this block, so only the block that entered the handler has it
        // set.
        int resumeNextIndex = 0;
        while (i2 < stmts.Count)
        {
            // A compound statement costs one step here, plus the steps its inner blocks count on
            // their own.
            if (++_stepCount > MaxSteps)
                throw new VbaRuntimeException("Execution limit exceeded (possible infinite loop)");

            var stmt = stmts[i2];
            // Peeked for each statement because calls inside a statement push and pop frames; the
            // current frame carries the On Error settings.
            var frame = _callStack.Peek();
            try
            {
                ExecStatement(stmt);
                i2++;
            }
            catch (VbaGoToException ex)
            {
                // Resume Next leaves the handler, clears Err and continues after the failing
                // statement if this block entered the handler; otherwise it just moves past the
                // Resume statement itself.
                if (ex.IsResumeNext)
                {
                    frame.InErrorHandler = false;
                    _runtime.Err.Clear();
                    if (resumeNextIndex > 0)
                    {
                        i2 = resumeNextIndex;
                        continue;
                    }

                    i2++;
                    continue;
                }

                // GoTo and Resume to a label continue at the statement after the label, so the
                // label statement itself is skipped.
                if (labelIndex.TryGetValue(ex.Label, out int idx))
                {
                    i2 = idx + 1;
                    continue;
                }

                // The label is not in this block, so the enclosing block gets a chance, and a
                // label no block knows escapes the procedure.
                throw;
            }
            catch (VbaExitControlException)
            {
                // Exit and End pass straight through to the loop or procedure that absorbs them,
                // so they are never treated as runtime errors.
                throw;
            }
            catch (VbaEndException)
            {
                throw;
            }
            catch (Exception ex) when ((allowGoToCatch || frame.ErrorKind == VbaErrorHandlerKind.ResumeNext) && frame.ErrorKind != VbaErrorHandlerKind.None)
            {
                // Caught only while a handler is active: On Error Resume Next in any block, or On
                // Error GoTo in a procedure's top-level block. Err gets number 5 and the exception
                // message only where it holds none yet, so values already placed in Err are kept.
                if (_runtime.Err.Number == 0)
                    _runtime.Err.Number = 5;
                if (string.IsNullOrEmpty(_runtime.Err.Description))
                    _runtime.Err.Description = ex.Message;

                // Resume Next mode skips the failing statement and goes on with the next one in
                // this same block.
                if (frame.ErrorKind == VbaErrorHandlerKind.ResumeNext)
                {
                    i2++;
                    continue;
                }

                // The handler is entered only once: a second error while InErrorHandler is set, or
                // a handler label missing from this block, is rethrown. For an error raised inside
                // a nested If or loop, i2 is the index of that whole compound statement, so Resume
                // Next continues after it.
                if (frame.ErrorKind == VbaErrorHandlerKind.GoToLabel
                    && !frame.InErrorHandler
                    && labelIndex.TryGetValue(frame.ErrorLabel, out int handlerIdx))
                {
                    frame.InErrorHandler = true;
                    resumeNextIndex = i2 + 1;
                    i2 = handlerIdx + 1;
                    continue;
                }

                throw;
            }
        }
    }

    /// <summary>
    /// Runs in whatever frame is current, which is the module frame when no procedure is active.
    /// </summary>
    public object? EvaluateExprPublic(VbaExpr expr) => EvalExpr(expr);

    public void ExecuteStatementPublic(VbaNode stmt) => ExecStatement(stmt);

    /// <summary>
    /// Exit, GoTo and End are turned into exceptions so they can leave nested blocks; a label does
    /// nothing at run time, and node types with no case are ignored.
    /// </summary>
    private void ExecStatement(VbaNode stmt)
    {
        switch (stmt)
        {
            case VbaDimStmt d: ExecDim(d, isModuleLevel: false); break;
            case VbaReDimStmt r: ExecReDim(r); break;
            case VbaConstStmt c: ExecConst(c, isModuleLevel: false); break;
            case VbaAssignStmt a: ExecAssign(a); break;
            case VbaIfStmt i: ExecIf(i); break;
            case VbaForStmt f: ExecFor(f); break;
            case VbaForEachStmt fe: ExecForEach(fe); break;
            case VbaDoLoopStmt dl: ExecDoLoop(dl); break;
            case VbaWithStmt w: ExecWith(w); break;
            case VbaSelectStmt s: ExecSelectCase(s); break;
            case VbaExitStmt ex:
                throw new VbaExitControlException(ex.Kind);
            case VbaOnErrorStmt oe: ExecOnError(oe); break;
            case VbaGoToStmt g: throw new VbaGoToException(g.Label);
            case VbaResumeStmt rs: ExecResume(rs); break;
            case VbaEndStmt: throw new VbaEndException();
            case VbaCallStmt c: ExecCall(c); break;
            case VbaExprStmt expr: ExecExprStmt(expr.Expr); break;
            case VbaLabelStmt: break;
        }
    }

    /// <summary>
    /// A statement made of a bare expression. The name of a Sub calls it with no arguments, and a
    /// bare member such as obj.Method is invoked as a method rather than read; anything else is
    /// evaluated for its side effects and the value dropped.
    /// </summary>
    private void ExecExprStmt(VbaExpr expr)
    {
        if (expr is VbaIdentExpr ident && _subs.ContainsKey(ident.Name))
        {
            ExecuteSub(ident.Name);
            return;
        }

        if (expr is VbaMemberExpr member)
        {
            // A bare Debug.Print with no arguments prints an empty string.
            if (member.Object is VbaIdentExpr debugObj
                && debugObj.Name.Equals("Debug", StringComparison.OrdinalIgnoreCase)
                && member.MemberName.Equals("Print", StringComparison.OrdinalIgnoreCase))
            {
                _runtime.DebugPrint(string.Empty);
                return;
            }

            object? target = EvalExpr(member.Object);
            _ = InvokeMemberOnObject(target, member.MemberName, new List<object?>());
            return;
        }

        if (expr is VbaWithMemberExpr withMem)
        {
            if (_withStack.Count == 0)
                throw new VbaRuntimeException("Invalid '.' outside With block");
            _ = InvokeMemberOnObject(_withStack.Peek(), withMem.MemberName, new List<object?>());
            return;
        }

        _ = EvalExpr(expr);
    }

    /// <summary>
    /// When the statement has no item list, its own VarName and TypeName form a single item. Each
    /// item is redeclared with a fresh default, so running the same Dim again resets the variable.
    /// </summary>
    private void ExecDim(VbaDimStmt dim, bool isModuleLevel)
    {
        var items = dim.Variables.Count > 0
            ? dim.Variables
            : new List<VbaVarDeclItem> { new() { VarName = dim.VarName, TypeName = dim.TypeName } };

        foreach (var item in items)
        {
            object? initial = CreateDefaultForItem(item);
            DeclareVariable(item.VarName, initial, isModuleLevel);
        }
    }

    /// <summary>
    /// IsArray is checked first, so Dim a(3) As T yields an array rather than a T. Type names match
    /// case-insensitively; Currency and Decimal default to the double 0.0, Collection gets a new
    /// collection, and Variant, Object or an unknown class default to null.
    /// </summary>
    private object? CreateDefaultForItem(VbaVarDeclItem item)
    {
        if (item.IsArray)
            return item.Bounds.Count == 0
                ? new VbaArray()
                : new VbaArray(EvaluateBounds(item.Bounds));

        if (item.IsNew)
            return CreateNewObject(item.TypeName);

        if (_types.TryGetValue(item.TypeName, out var udt))
            return new VbaUdtInstance(udt);

        return item.TypeName.ToUpperInvariant() switch
        {
            "INTEGER" or "LONG" or "BYTE" => 0,
            "DOUBLE" or "SINGLE" or "CURRENCY" or "DECIMAL" => 0.0,
            "BOOLEAN" => false,
            "STRING" => string.Empty,
            "COLLECTION" => new VbaCollection(),
            _ => null,
        };
    }

    /// <summary>
    /// A missing lower bound takes Option Base: with Option Base 0, Dim a(3) gives bounds 0 to 3
    /// (four elements); with Option Base 1 it gives 1 to 3.
    /// </summary>
    private VbaArray.DimBound[] EvaluateBounds(List<VbaArrayDimBound> bounds)
    {
        var result = new VbaArray.DimBound[bounds.Count];
        for (int i = 0; i < bounds.Count; i++)
        {
            int lower = bounds[i].Lower != null
                ? VbaValueHelper.ToInt(EvalExpr(bounds[i].Lower!))
                : _optionBase;
            int upper = VbaValueHelper.ToInt(EvalExpr(bounds[i].Upper));
            result[i] = new VbaArray.DimBound(lower, upper);
        }
        return result;
    }

    /// <summary>
    /// With Preserve, an existing array variable is resized in place and keeps its contents;
    /// without Preserve, or when the variable is missing or not an array, a new array replaces it
    /// through SetOrDeclareVariable.
    /// </summary>
    private void ExecReDim(VbaReDimStmt redim)
    {
        foreach (var item in redim.Variables)
        {
            var bounds = EvaluateBounds(item.Bounds);
            if (redim.Preserve && TryGetVariableRaw(item.VarName, out var existing) && existing is VbaArray existingArr)
                existingArr.Resize(bounds, preserve: true);
            else
                SetOrDeclareVariable(item.VarName, new VbaArray(bounds));
        }
    }

    /// <summary>
    /// Items are evaluated in order, so a later constant can use an earlier one. Each value goes to
    /// the global constant table and is also declared as a variable in the current scope.
    /// </summary>
    private void ExecConst(VbaConstStmt cStmt, bool isModuleLevel)
    {
        foreach (var item in cStmt.Items)
        {
            object? val = EvalExpr(item.Value);
            _constants[item.Name] = val;
            DeclareVariable(item.Name, val, isModuleLevel);
        }
    }

    /// <summary>
    /// Handler state is per frame, so a callee's On Error setting leaves its caller's unchanged.
    /// Kind None turns handling off and also clears Err and the in-handler flag.
    /// </summary>
    private void ExecOnError(VbaOnErrorStmt onErr)
    {
        var frame = _callStack.Peek();
        frame.ErrorKind = onErr.Kind;
        frame.ErrorLabel = onErr.TargetLabel;
        if (onErr.Kind == VbaErrorHandlerKind.None)
        {
            frame.InErrorHandler = false;
            _runtime.Err.Clear();
        }
    }

    /// <summary>
    /// Resume becomes a VbaGoToException for the enclosing ExecStatementList; any kind other than
    /// Next and Label behaves like Resume Next.
    /// </summary>
    private void ExecResume(VbaResumeStmt resume)
    {
        switch (resume.Kind)
        {
            case VbaResumeKind.Next:
                throw new VbaGoToException(string.Empty, isResumeNext: true);
            case VbaResumeKind.Label:
                throw new VbaGoToException(resume.TargetLabel);
            default:
                throw new VbaGoToException(string.Empty, isResumeNext: true);
        }
    }

    /// <summary>
    /// Without Set, a range assigned to a plain name or member is replaced by its default value, so
    /// x = Range(...) stores that value while Set x = Range(...) keeps the range object itself.
    /// </summary>
    private void ExecAssign(VbaAssignStmt assign)
    {
        object? val = EvalExpr(assign.Value);
        if (!assign.IsSet && val is IVbaObject obj && val is not VbaArray && val is not VbaUdtInstance)
        {
            if (assign.Target is VbaIdentExpr or VbaMemberExpr && val is VbaRange)
                val = obj.GetDefaultValue();
        }

        AssignToTarget(assign.Target, val);
    }

    private void AssignToTarget(VbaExpr target, object? val)
    {
        switch (target)
        {
            case VbaIdentExpr ident:
            {
                // A Property Let with the target's name takes priority over any variable and
                // receives the value as its single argument.
                if (_propLets.ContainsKey(ident.Name))
                {
                    var (let, optExp) = _propLets[ident.Name];
                    InvokeProcedure(let.Name, let.Parameters, let.Body, optExp, false, new object?[] { val });
                    break;
                }
                // User-defined type instances are cloned, so assignment copies the record and
                // later changes through one variable do not show in the other.
                if (val is VbaUdtInstance udtClone)
                    val = udtClone.Clone();
                AssignVariable(ident.Name, val);
                break;
            }
            case VbaWithMemberExpr wm:
            {
                if (_withStack.Count == 0)
                    throw new VbaRuntimeException("Invalid '.' outside With block");
                SetMemberOnObject(_withStack.Peek(), wm.MemberName, val);
                break;
            }
            case VbaMemberExpr mem:
                SetMemberOnObject(EvalExpr(mem.Object), mem.MemberName, val);
                break;
            // a(i) = v, parsed as a call on a name, goes through AssignIndexedTarget.
            case VbaCallExpr callExpr:
                AssignIndexedTarget(callExpr.Name, callExpr.Arguments, val);
                break;
            case VbaIndexExpr index:
            {
                object? objTarget = EvalExpr(index.Object);
                // An array takes every index as an int, and a dictionary uses only the first index
                // as its key. Any other target is evaluated as a whole and, if that yields an
                // object such as a cell, its default value is set; other results are ignored
                // without error.
                if (objTarget is VbaArray arr)
                {
                    var indices = index.Indices.Select(e => VbaValueHelper.ToInt(EvalExpr(e))).ToArray();
                    arr.SetValue(val, indices);
                }
                else if (objTarget is VbaDictionary dict && index.Indices.Count > 0)
                {
                    var key = EvalExpr(index.Indices[0]);
                    dict.SetItem(key, val);
                }
                else if (EvalExpr(index) is IVbaObject cell)
                {
                    cell.SetDefaultValue(val);
                }

                break;
            }
        }
    }

    /// <summary>
    /// Resolves Name(args) = value. An array variable gets an element set, a dictionary variable an
    /// item keyed by the first argument; otherwise the call is evaluated, for example Cells(1, 2),
    /// and the returned object's default value is set.
    /// </summary>
    private void AssignIndexedTarget(string name, List<VbaExpr> argExprs, object? val)
    {
        if (TryGetVariableRaw(name, out var existing))
        {
            if (existing is VbaArray arrCall && argExprs.Count > 0)
            {
                int[] indices = argExprs.Select(e => VbaValueHelper.ToInt(EvalExpr(e))).ToArray();
                arrCall.SetValue(val, indices);
                return;
            }
            if (existing is VbaDictionary dictCall && argExprs.Count > 0)
            {
                dictCall.SetItem(EvalExpr(argExprs[0]), val);
                return;
            }
        }

        if (EvalCallExpr(new VbaCallExpr { Name = name, Arguments = argExprs }) is IVbaObject io2)
            io2.SetDefaultValue(val);
    }

    /// <summary>
    /// Only IVbaObject members and the Value of a raw spreadsheet cell can be set, and the cell
    /// stores the value as text. Any other target or member name is ignored without error.
    /// </summary>
    private static void SetMemberOnObject(object? obj, string memberName, object? val)
    {
        if (obj is IVbaObject vbaObj)
            vbaObj.SetMember(memberName, val);
        else if (obj is Excel.SpreadsheetCellModel cell && memberName.Equals("Value", StringComparison.OrdinalIgnoreCase))
            cell.Value = VbaValueHelper.ToStr(val);
    }

    /// <summary>
    /// Branches are tried in order and only the first true one runs. Each branch is its own
    /// statement list, so a GoTo out of it is resolved by the enclosing block.
    /// </summary>
    private void ExecIf(VbaIfStmt ifStmt)
    {
        if (VbaValueHelper.ToBool(EvalExpr(ifStmt.Condition)))
        {
            ExecStatementList(ifStmt.ThenBody);
            return;
        }

        foreach (var (cond, body) in ifStmt.ElseIfs)
        {
            if (VbaValueHelper.ToBool(EvalExpr(cond)))
            {
                ExecStatementList(body);
                return;
            }
        }

        if (ifStmt.ElseBody.Count > 0)
            ExecStatementList(ifStmt.ElseBody);
    }

    /// <summary>
    /// Start, end and step are evaluated once, and the counter is a separate C# double, so changing
    /// the VBA variable in the body does not change the number of passes. The VBA variable always
    /// receives a double. The 1e-12 slack lets floating steps reach the end: For i = 0 To 0.3 Step
    /// 0.1 reaches 0.30000000000000004 and still runs a fourth pass.
    /// </summary>
    private void ExecFor(VbaForStmt forStmt)
    {
        double start = VbaValueHelper.ToDouble(EvalExpr(forStmt.StartExpr));
        double end = VbaValueHelper.ToDouble(EvalExpr(forStmt.EndExpr));
        double step = forStmt.StepExpr != null
            ? VbaValueHelper.ToDouble(EvalExpr(forStmt.StepExpr))
            : 1.0;

        // A negative step counts down to end; otherwise the loop counts up.
        for (double i = start; step >= 0 ? i <= end + 1e-12 : i >= end - 1e-12; i += step)
        {
            AssignVariable(forStmt.VarName, i);
            try
            {
                ExecStatementList(forStmt.Body);
            }
            catch (VbaExitControlException ex) when (ex.Kind == VbaExitKind.For)
            {
                break;
            }
        }
    }

    /// <summary>
    /// A value that is not enumerable, or a string, makes the loop run zero times without error;
    /// otherwise each element is assigned to the loop variable before the body runs.
    /// </summary>
    private void ExecForEach(VbaForEachStmt fe)
    {
        object? collection = EvalExpr(fe.Collection);
        if (collection is not System.Collections.IEnumerable enumerable || collection is string)
            return;

        foreach (var item in enumerable)
        {
            AssignVariable(fe.VarName, item);
            try
            {
                ExecStatementList(fe.Body);
            }
            catch (VbaExitControlException ex) when (ex.Kind == VbaExitKind.For)
            {
                break;
            }
        }
    }

    /// <summary>
    /// When IsDoWhile is set, the While and Until conditions are tested before each pass; otherwise
    /// they are tested after the body, so it runs at least once. With no condition the loop ends
    /// only through Exit Do, an error or the step limit; each pass adds a step, so an empty body
    /// still reaches the limit.
    /// </summary>
    private void ExecDoLoop(VbaDoLoopStmt doLoop)
    {
        while (true)
        {
            if (++_stepCount > MaxSteps)
                throw new VbaRuntimeException("Execution limit exceeded (possible infinite Do Loop)");

            if (doLoop.IsDoWhile && doLoop.WhileCondition != null)
                if (!VbaValueHelper.ToBool(EvalExpr(doLoop.WhileCondition)))
                    break;
            if (doLoop.IsDoWhile && doLoop.UntilCondition != null)
                if (VbaValueHelper.ToBool(EvalExpr(doLoop.UntilCondition)))
                    break;

            try
            {
                ExecStatementList(doLoop.Body);
            }
            catch (VbaExitControlException ex) when (ex.Kind == VbaExitKind.Do)
            {
                break;
            }

            if (!doLoop.IsDoWhile)
            {
                if (doLoop.WhileCondition != null && !VbaValueHelper.ToBool(EvalExpr(doLoop.WhileCondition)))
                    break;
                if (doLoop.UntilCondition != null && VbaValueHelper.ToBool(EvalExpr(doLoop.UntilCondition)))
                    break;
            }
        }
    }

    /// <summary>
    /// The With target is evaluated once on entry; the pop in finally keeps the stack right when
    /// Exit, GoTo or an error leaves the block.
    /// </summary>
    private void ExecWith(VbaWithStmt withStmt)
    {
        object? target = EvalExpr(withStmt.Target);
        _withStack.Push(target);
        try
        {
            ExecStatementList(withStmt.Body);
        }
        finally
        {
            _withStack.Pop();
        }
    }

    /// <summary>
    /// The test value is evaluated once. The first arm with any matching condition runs and later
    /// arms are skipped; Case Else runs only if no arm matched.
    /// </summary>
    private void ExecSelectCase(VbaSelectStmt sel)
    {
        object? testVal = VbaValueHelper.Unwrap(EvalExpr(sel.TestExpr));

        foreach (var arm in sel.Cases)
        {
            if (arm.Conditions.Any(c => MatchCaseCondition(testVal, c)))
            {
                ExecStatementList(arm.Body);
                return;
            }
        }

        if (sel.CaseElseBody != null)
            ExecStatementList(sel.CaseElseBody);
    }

    /// <summary>
    /// Ranges are inclusive at both ends, so Case 1 To 5 matches 1 and 5. Comparisons follow
    /// CompareValues, so a numeric side forces numeric comparison; an unrecognised Is operator
    /// never matches.
    /// </summary>
    private bool MatchCaseCondition(object? testVal, VbaCaseCondition cond)
    {
        switch (cond)
        {
            case VbaCaseValueCondition vcc:
                return VbaEquals(testVal, VbaValueHelper.Unwrap(EvalExpr(vcc.Value)));
            case VbaCaseRangeCondition rcc:
            {
                object? low = VbaValueHelper.Unwrap(EvalExpr(rcc.Low));
                object? high = VbaValueHelper.Unwrap(EvalExpr(rcc.High));
                return CompareValues(testVal, low) >= 0
                    && CompareValues(testVal, high) <= 0;
            }
            case VbaCaseIsCondition isCond:
            {
                int cmp = CompareValues(testVal, VbaValueHelper.Unwrap(EvalExpr(isCond.Value)));
                return isCond.Operator switch
                {
                    "=" => cmp == 0,
                    "<>" => cmp != 0,
                    "<" => cmp < 0,
                    ">" => cmp > 0,
                    "<=" => cmp <= 0,
                    ">=" => cmp >= 0,
                    _ => false,
                };
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Debug.Print joins its arguments with single spaces. Calls on an object target run as methods
    /// with the evaluated arguments; a plain name is tried as a builtin, then a Sub, then a
    /// Function whose result is dropped. Arguments are evaluated before that lookup, so their side
    /// effects happen even when no name is found.
    /// </summary>
    private void ExecCall(VbaCallStmt call)
    {
        if (call.TargetExpr is VbaMemberExpr memTarget && memTarget.Object is VbaIdentExpr debugTarget
            && debugTarget.Name.Equals("Debug", StringComparison.OrdinalIgnoreCase)
            && call.Name.Equals("Print", StringComparison.OrdinalIgnoreCase))
        {
            var args = EvaluateArgList(call.Arguments, call.NamedArgs);
            _runtime.DebugPrint(string.Join(" ", args.Select(VbaValueHelper.ToStr)));
            return;
        }

        if (call.TargetExpr != null)
        {
            var instanceArgs = EvaluateArgList(call.Arguments, call.NamedArgs);
            if (call.TargetExpr is VbaMemberExpr member)
            {
                InvokeMemberOnObject(EvalExpr(member.Object), member.MemberName, instanceArgs);
                return;
            }
            if (call.TargetExpr is VbaWithMemberExpr withMem)
            {
                if (_withStack.Count == 0)
                    throw new VbaRuntimeException("Invalid '.' outside With block");
                InvokeMemberOnObject(_withStack.Peek(), withMem.MemberName, instanceArgs);
                return;
            }
        }

        List<object?> evalArgs = EvaluateArgList(call.Arguments, call.NamedArgs);

        if (_runtime.IsBuiltin(call.Name))
        {
            _ = _runtime.CallBuiltin(call.Name, evalArgs);
            return;
        }

        if (_subs.TryGetValue(call.Name, out var sub))
        {
            InvokeWithByRef(sub.Decl.Name, sub.Decl.Parameters, sub.Decl.Body, sub.OptExplicit, false, call.Arguments, call.NamedArgs, evalArgs);
            return;
        }

        if (_funcs.TryGetValue(call.Name, out var fn))
        {
            InvokeWithByRef(fn.Decl.Name, fn.Decl.Parameters, fn.Decl.Body, fn.OptExplicit, true, call.Arguments, call.NamedArgs, evalArgs);
            return;
        }

        throw new VbaRuntimeException($"Sub or procedure not found: {call.Name}");
    }

    /// <summary>
    /// Calls a user procedure from source, where the caller's argument expressions are known. After
    /// the body finishes and the frame is popped, each ByRef parameter whose argument was written
    /// as a bare variable name is copied back, so Sub Inc(ByRef n) called as Inc x changes x.
    /// Expressions and ParamArray values are not copied back.
    /// </summary>
    private object? InvokeWithByRef(
        string name,
        List<VbaParamDecl> parameters,
        List<VbaNode> body,
        bool optExplicit,
        bool hasReturn,
        List<VbaExpr> rawArgs,
        List<VbaArgExpr> namedArgs,
        List<object?> evalArgs)
    {
        // Named arguments are first placed in parameter order, so binding below can stay
        // positional.
        object?[] aligned = AlignArguments(parameters, rawArgs, namedArgs, evalArgs);

        var frame = new ProcedureFrame(name, optExplicit)
        {
            HasByValReturn = hasReturn,
        };
        if (hasReturn)
        {
            frame.Variables[name] = null;
            frame.DeclaredVars.Add(name);
        }

        BindParameters(frame, parameters, aligned);
        _callStack.Push(frame);
        try
        {
            RunProcedureBody(body, frame);
            // The return value is read and the frame popped before write-back, so AssignVariable
            // below updates the caller's frame or a global rather than the callee's locals.
            object? retVal = hasReturn && frame.Variables.TryGetValue(name, out var v) ? v : null;
            _ = _callStack.Pop();

            // Parameter pi is paired with the pi-th raw argument, so only arguments that line up
            // by position are written back.
            for (int pi = 0; pi < parameters.Count && pi < rawArgs.Count; pi++)
            {
                if (parameters[pi].PassKind == VbaParamPassKind.ByRef
                    && !parameters[pi].IsParamArray
                    && frame.Variables.TryGetValue(parameters[pi].Name, out var finalVal))
                {
                    if (rawArgs[pi] is VbaIdentExpr identArg)
                    {
                        VbaArgExpr? named = namedArgs.ElementAtOrDefault(pi);
                        if (named?.NamedParam == null)
                            AssignVariable(identArg.Name, finalVal);
                    }
                }
            }

            return retVal;
        }
        catch (VbaEndException) when (_callStack.Count == 2 && _callStack.Peek() == frame)
        {
            // End from a procedure called directly from the top level ends the run quietly; the
            // frame is still on top here because the body never returned.
            _callStack.Pop();
            return null;
        }
        catch
        {
            // If the failure came during write-back, the frame is already popped, and the identity
            // check keeps the caller's frame from being popped.
            if (_callStack.Count > 0 && _callStack.Peek() == frame)
                _callStack.Pop();
            throw;
        }
    }

    /// <summary>
    /// Without named arguments the evaluated list is used as is. Otherwise, for parameters (a, b,
    /// c) and the call f 1, c:=3 the result is [1, Missing, 3]: positional values fill slots from
    /// the front, named ones go to the parameter of that name, and unfilled slots stay
    /// VbaMissingValue so optional defaults apply. A name matching no parameter is dropped.
    /// </summary>
    private object?[] AlignArguments(
        List<VbaParamDecl> parameters,
        List<VbaExpr> rawArgs,
        List<VbaArgExpr> namedArgs,
        List<object?> evalArgs)
    {
        bool anyNamed = namedArgs.Count > 0 && namedArgs.Any(a => !string.IsNullOrEmpty(a.NamedParam));
        if (!anyNamed)
            return evalArgs.ToArray();

        var result = new object?[Math.Max(parameters.Count, evalArgs.Count)];
        Array.Fill(result, VbaMissingValue.Instance);
        int positionalIdx = 0;

        for (int i = 0; i < namedArgs.Count; i++)
        {
            var arg = namedArgs[i];
            object? val = i < evalArgs.Count ? evalArgs[i] : VbaMissingValue.Instance;
            if (!string.IsNullOrEmpty(arg.NamedParam))
            {
                int pos = parameters.FindIndex(p => p.Name.Equals(arg.NamedParam, StringComparison.OrdinalIgnoreCase));
                if (pos >= 0)
                    result[pos] = val;
            }
            else
            {
                if (positionalIdx < result.Length)
                    result[positionalIdx++] = val;
            }
        }

        return result;
    }

    /// <summary>
    /// When named arguments are present, the named list is taken as the full argument list and an
    /// entry without a value yields VbaMissingValue; otherwise the positional expressions are
    /// evaluated left to right.
    /// </summary>
    private List<object?> EvaluateArgList(List<VbaExpr> positional, List<VbaArgExpr> named)
    {
        if (named.Count > 0)
        {
            return named.Select(n => n.Value != null ? EvalExpr(n.Value) : (object?)VbaMissingValue.Instance).ToList();
        }
        return positional.Select(EvalExpr).ToList();
    }

    /// <summary>
    /// Unknown node types evaluate to null rather than raising an error.
    /// </summary>
    private object? EvalExpr(VbaExpr expr)
    {
        switch (expr)
        {
            case VbaLiteralExpr lit:
                return lit.Value;
            case VbaIdentExpr ident:
                return ResolveIdentifier(ident.Name);
            case VbaWithMemberExpr wMem:
            {
                if (_withStack.Count == 0)
                    throw new VbaRuntimeException("Invalid '.' outside With block");
                return ResolveMember(_withStack.Peek(), wMem.MemberName);
            }
            // Name after '!' inside a With block is looked up as Item("Name") on the With target.
            case VbaWithBangExpr bang:
            {
                if (_withStack.Count == 0)
                    throw new VbaRuntimeException("Invalid '!' outside With block");
                return InvokeMemberOnObject(_withStack.Peek(), "Item", new List<object?> { bang.MemberName });
            }
            case VbaNewExpr ne:
                return CreateNewObject(ne.TypeName);
            case VbaEvaluateExpr ev:
                return _runtime.EvaluateExcelFormula(ev.Expression);
            case VbaBinaryExpr bin:
                return EvalBinary(bin);
            case VbaUnaryExpr un:
                return EvalUnary(un);
            case VbaCallExpr call:
                return EvalCallExpr(call);
            case VbaMemberExpr mem:
                return ResolveMember(EvalExpr(mem.Object), mem.MemberName);
            case VbaIndexExpr index:
                return EvalIndexExpr(index);
            default:
                return null;
        }
    }

    /// <summary>
    /// A user-defined type name creates a fresh record, and any name ending in Dictionary, such as
    /// Scripting.Dictionary, creates a VbaDictionary. Every other name, unknown classes included,
    /// creates a VbaCollection.
    /// </summary>
    private object? CreateNewObject(string typeName)
    {
        if (_types.TryGetValue(typeName, out var udt))
            return new VbaUdtInstance(udt);

        return typeName.EndsWith("Dictionary", StringComparison.OrdinalIgnoreCase)
            ? new VbaDictionary()
            : new VbaCollection();
    }

    /// <summary>
    /// Operators are matched in lower case, so Mod, AND and Like work in any casing. Both operands
    /// are always evaluated, so And and Or do not short-circuit.
    /// </summary>
    private object? EvalBinary(VbaBinaryExpr bin)
    {
        string op = bin.Operator.ToLowerInvariant();

        // Is compares object references before unwrapping, so two distinct objects with equal
        // contents are not the same.
        if (op == "is")
        {
            object? l = EvalExpr(bin.Left);
            object? r = EvalExpr(bin.Right);
            return l == r || (l == null && r == null);
        }

        object? left = VbaValueHelper.Unwrap(EvalExpr(bin.Left));
        object? right = VbaValueHelper.Unwrap(EvalExpr(bin.Right));

        return op switch
        {
            "+"              => EvalPlus(left, right),
            "-"              => VbaValueHelper.ToDouble(left) - VbaValueHelper.ToDouble(right),
            "*"              => VbaValueHelper.ToDouble(left) * VbaValueHelper.ToDouble(right),
            "/"              => EvalDivide(left, right),
            "\\"             => EvalIntDivide(left, right),
            "^"              => Math.Pow(VbaValueHelper.ToDouble(left), VbaValueHelper.ToDouble(right)),
            "mod"            => EvalMod(left, right),
            "&"              => VbaValueHelper.ToStr(left) + VbaValueHelper.ToStr(right),
            "="              => VbaEquals(left, right),
            "<>"             => !VbaEquals(left, right),
            "<"              => CompareValues(left, right) < 0,
            ">"              => CompareValues(left, right) > 0,
            "<="             => CompareValues(left, right) <= 0,
            ">="             => CompareValues(left, right) >= 0,
            "like"           => MatchVbaLike(VbaValueHelper.ToStr(left), VbaValueHelper.ToStr(right)),
            "and"            => EvalLogicalAnd(left, right),
            "or"             => EvalLogicalOr(left, right),
            "xor"            => VbaValueHelper.ToBool(left) ^ VbaValueHelper.ToBool(right),
            "eqv"            => VbaValueHelper.ToBool(left) == VbaValueHelper.ToBool(right),
            "imp"            => !VbaValueHelper.ToBool(left) || VbaValueHelper.ToBool(right),
            _                => null,
        };
    }

    /// <summary>
    /// Two strings concatenate ("1" + "2" gives "12"), a date on the left adds the right side as
    /// days, and every other mix is numeric addition.
    /// </summary>
    private static object? EvalPlus(object? left, object? right)
    {
        if (left is string l && right is string r)
            return l + r;
        if (left is DateTime dt)
            return dt.AddDays(VbaValueHelper.ToDouble(right));
        return VbaValueHelper.ToDouble(left) + VbaValueHelper.ToDouble(right);
    }

    /// <summary>
    /// A divisor smaller than 1e-18 in magnitude counts as zero and raises a runtime error instead
    /// of producing infinity.
    /// </summary>
    private static double EvalDivide(object? left, object? right)
    {
        double r = VbaValueHelper.ToDouble(right);
        if (Math.Abs(r) < 1e-18) throw new VbaRuntimeException("Division by zero");
        return VbaValueHelper.ToDouble(left) / r;
    }

    /// <summary>
    /// Both sides are converted to int and divided with C# integer division, which truncates toward
    /// zero: 7 \ 2 gives 3 and -7 \ 2 gives -3.
    /// </summary>
    private static int EvalIntDivide(object? left, object? right)
    {
        int r = VbaValueHelper.ToInt(right);
        if (r == 0) throw new VbaRuntimeException("Division by zero");
        return VbaValueHelper.ToInt(left) / r;
    }

    /// <summary>
    /// The zero check uses the double value, then the remainder is taken on ints; the C# remainder
    /// takes the dividend's sign, so 7 Mod 3 gives 1 and -7 Mod 3 gives -1.
    /// </summary>
    private static double EvalMod(object? left, object? right)
    {
        if (Math.Abs(VbaValueHelper.ToDouble(right)) < 1e-18)
            throw new VbaRuntimeException("Division by zero");
        return VbaValueHelper.ToInt(left) % VbaValueHelper.ToInt(right);
    }

    /// <summary>
    /// Two integer operands give a bitwise result (6 And 3 gives 2); anything else is treated as a
    /// boolean.
    /// </summary>
    private static object? EvalLogicalAnd(object? left, object? right)
    {
        bool allInt = left is int or long && right is int or long;
        return allInt
            ? VbaValueHelper.ToInt(left) & VbaValueHelper.ToInt(right)
            : VbaValueHelper.ToBool(left) && VbaValueHelper.ToBool(right);
    }

    /// <summary>
    /// Same rule as And: 6 Or 3 gives 7 bitwise, while a boolean on either side makes it a logical
    /// Or.
    /// </summary>
    private static object? EvalLogicalOr(object? left, object? right)
    {
        bool allInt = left is int or long && right is int or long;
        return allInt
            ? VbaValueHelper.ToInt(left) | VbaValueHelper.ToInt(right)
            : VbaValueHelper.ToBool(left) || VbaValueHelper.ToBool(right);
    }

    /// <summary>
    /// Only *, ? and # act as wildcards, since Regex.Escape makes every other character literal;
    /// the match is anchored and case-sensitive. Example: pattern a*b? becomes ^a.*b.$, so "axxbz"
    /// matches. Singleline lets * and ? match line breaks too.
    /// </summary>
    private static bool MatchVbaLike(string input, string pattern)
    {
        string regexPattern = "^" + System.Text.RegularExpressions.Regex
            .Escape(pattern)
            .Replace("\\*", ".*")
            .Replace("\\?", ".")
            .Replace("\\#", "\\d") + "$";
        return System.Text.RegularExpressions.Regex.IsMatch(
            input, regexPattern, System.Text.RegularExpressions.RegexOptions.Singleline);
    }

    /// <summary>
    /// Unary minus always yields a double. Not on an int or long is a bitwise complement (Not 0
    /// gives -1) and on anything else a boolean negation; other operators return the operand
    /// unchanged.
    /// </summary>
    private object? EvalUnary(VbaUnaryExpr un)
    {
        object? val = VbaValueHelper.Unwrap(EvalExpr(un.Operand));
        return un.Operator.ToLowerInvariant() switch
        {
            "-" => -VbaValueHelper.ToDouble(val),
            "not" => val is int || val is long
                ? ~VbaValueHelper.ToInt(val)
                : !VbaValueHelper.ToBool(val),
            _ => val,
        };
    }

    /// <summary>
    /// Name(args) is tried in this order: a variable holding an array, collection or dictionary is
    /// indexed; then host names such as Range, Cells, Sheets, Workbooks, Slides and Evaluate; then
    /// builtins, user Functions, Property Gets and last Subs, which give null. Arguments are
    /// evaluated once up front and reused by whichever branch matches.
    /// </summary>
    private object? EvalCallExpr(VbaCallExpr call)
    {
        var args = EvaluateArgList(call.Arguments, call.NamedArgs);

        // A variable of any other type does not stop the lookup, so the name falls through to the
        // cases below.
        if (TryGetVariableRaw(call.Name, out var variable))
        {
            if (variable is VbaArray arr)
                return arr.GetValue(args.Select(VbaValueHelper.ToInt).ToArray());
            if (variable is VbaCollection col && args.Count > 0)
                return col.Item(args[0]);
            if (variable is VbaDictionary dict && args.Count > 0)
                return dict.InvokeMethod("Item", new List<object?> { args[0] });
        }

        switch (call.Name.ToUpperInvariant())
        {
            case "RANGE":
                if (args.Count >= 2)
                    return _runtime.GetRangeFromArgs(args[0], args[1], null);
                // Range with no arguments defaults to A1; two or more arguments go to
                // GetRangeFromArgs, which receives only the first two.
                return _runtime.GetRange(args.Count > 0 ? VbaValueHelper.ToStr(args[0]) : "A1", null);
            case "CELLS":
                if (args.Count >= 2)
                    return _runtime.GetCells(VbaValueHelper.ToInt(args[0]), VbaValueHelper.ToInt(args[1]), null);
                return _runtime.GetAllCellsRange(null);
            case "SHEETS":
            case "WORKSHEETS":
            {
                // Sheets(...) with no workbook loaded or no argument yields null rather than an
                // error.
                if (_runtime.Workbook == null || args.Count <= 0) return null;
                return new VbaWorksheetCollection(_runtime, _runtime.Workbook).GetItem(args[0]);
            }
            case "WORKBOOKS":
                return _runtime.Workbook != null ? new VbaWorkbook(_runtime, _runtime.Workbook) : null;
            case "SLIDES":
                return _runtime.Presentation != null ? new VbaSlides(_runtime.Presentation).InvokeMethod("Item", args) : null;
            case "EVALUATE":
                return args.Count > 0 ? _runtime.EvaluateExcelFormula(VbaValueHelper.ToStr(args[0])) : null;
        }

        if (_runtime.IsBuiltin(call.Name))
            return _runtime.CallBuiltin(call.Name, args);

        if (_funcs.TryGetValue(call.Name, out var fn))
            return InvokeWithByRef(fn.Decl.Name, fn.Decl.Parameters, fn.Decl.Body, fn.OptExplicit, true, call.Arguments, call.NamedArgs, args);

        if (_propGets.TryGetValue(call.Name, out var propF))
            return InvokeWithByRef(propF.Decl.Name, propF.Decl.Parameters, propF.Decl.Body, propF.OptExplicit, true, call.Arguments, call.NamedArgs, args);

        if (_subs.TryGetValue(call.Name, out var subCall))
            return InvokeWithByRef(subCall.Decl.Name, subCall.Decl.Parameters, subCall.Decl.Body, subCall.OptExplicit, false, call.Arguments, call.NamedArgs, args);

        throw new VbaRuntimeException($"Function or Sub not defined: {call.Name}");
    }

    /// <summary>
    /// IVbaObject members are read through GetMember. A raw spreadsheet cell supports only Value,
    /// which comes back as a double when its text parses in the invariant culture ("3.5" gives 3.5)
    /// and as the text otherwise. Anything else, null included, raises an Object required error.
    /// </summary>
    private object? ResolveMember(object? obj, string memberName)
    {
        if (obj is IVbaObject vbaObj)
            return vbaObj.GetMember(memberName);

        if (obj is Excel.SpreadsheetCellModel cell && memberName.Equals("Value", StringComparison.OrdinalIgnoreCase))
        {
            if (!double.TryParse(cell.Value, NumberStyles.Any, CultureInfo.InvariantCulture, out double d))
                return cell.Value;
            return d;
        }

        throw new VbaRuntimeException($"Object required or unknown member '.{memberName}'");
    }

    /// <summary>
    /// Arguments are evaluated first. obj.Member(args) calls the member as a method with them; an
    /// array is indexed with every argument converted to int; any other VBA object is indexed
    /// through its Item method.
    /// </summary>
    private object? EvalIndexExpr(VbaIndexExpr index)
    {
        var idxArgs = EvaluateArgList(index.Indices, index.NamedArgs);
        if (index.Object is VbaMemberExpr member)
            return InvokeMemberOnObject(EvalExpr(member.Object), member.MemberName, idxArgs);

        if (index.Object is VbaWithMemberExpr wMem)
        {
            if (_withStack.Count == 0)
                throw new VbaRuntimeException("Invalid '.' outside With block");
            return InvokeMemberOnObject(_withStack.Peek(), wMem.MemberName, idxArgs);
        }

        object? obj = EvalExpr(index.Object);
        if (obj is VbaArray arr)
        {
            var indices = idxArgs.Select(VbaValueHelper.ToInt).ToArray();
            return arr.GetValue(indices);
        }
        if (obj is IVbaObject vbaObj)
            return vbaObj.InvokeMethod("Item", idxArgs);

        throw new VbaRuntimeException("Subscript or method call not supported on target");
    }

    /// <summary>
    /// Only IVbaObject targets can receive method calls; null or plain values raise an error.
    /// </summary>
    private static object? InvokeMemberOnObject(object? obj, string memberName, List<object?> args)
    {
        if (obj is IVbaObject vbaObj)
            return vbaObj.InvokeMethod(memberName, args);
        throw new VbaRuntimeException($"Object does not support method '{memberName}'");
    }

    /// <summary>
    /// Lookup order: user constants and enum members, builtin constants, variables in any frame and
    /// then globals, host objects such as Application and ActiveSheet, zero-argument user functions
    /// or Property Gets, then zero-argument builtins. An unknown name raises Variable not defined
    /// under Option Explicit and otherwise reads as null.
    /// </summary>
    private object? ResolveIdentifier(string name)
    {
        if (_constants.TryGetValue(name, out object? cv)) return cv;
        if (VbaBuiltins.Constants.TryGetValue(name, out object? bv)) return bv;

        if (TryGetVariableRaw(name, out object? value))
            return value;

        // Host wrappers are built anew on each read, and names whose host document is not loaded
        // read as null.
        switch (name.ToUpperInvariant())
        {
            case "ACTIVEDOCUMENT":
                return _runtime.WordDocument != null ? new VbaWordDocument(_runtime.WordDocument) : null;
            case "ACTIVEPRESENTATION":
                return _runtime.Presentation != null ? new VbaPresentation(_runtime.Presentation) : null;
            case "SLIDES":
                return _runtime.Presentation != null ? new VbaSlides(_runtime.Presentation) : null;
            case "APPLICATION":
            case "EXCEL":
                return _runtime.Application;
            case "ERR":
                return _runtime.Err;
            case "THISWORKBOOK":
            case "ACTIVEWORKBOOK":
                return _runtime.Workbook != null ? new VbaWorkbook(_runtime, _runtime.Workbook) : null;
            case "ACTIVESHEET":
                return _runtime.Workbook != null ? new VbaWorksheet(_runtime, _runtime.Workbook.ActiveSheet) : null;
            case "SHEETS":
            case "WORKSHEETS":
                return _runtime.Workbook != null ? new VbaWorksheetCollection(_runtime, _runtime.Workbook) : null;
            case "WORKSHEETFUNCTION":
                return _runtime.Application.WorksheetFunction;
            case "CELLS":
                return _runtime.GetAllCellsRange(null);
            case "ACTIVECELL":
            case "SELECTION":
                return _runtime.GetActiveRange();
            // DEBUG reads as null; Debug.Print is handled as a statement in ExecCall and
            // ExecExprStmt.
            case "DEBUG":
                return null;
        }

        // A bare function name runs it with no arguments through ExecuteFunction, without ByRef
        // write-back. Inside that function its own name is already a frame variable, so it is
        // found above as the pending result and does not recurse.
        if (_funcs.ContainsKey(name) || _propGets.ContainsKey(name))
            return ExecuteFunction(name);

        if (_runtime.IsBuiltin(name))
            return _runtime.CallBuiltin(name, new List<object?>());

        // Option Explicit applies if either the running procedure's program or the latest executed
        // program declared it.
        if (_callStack.Peek().OptionExplicit || _moduleOptionExplicit)
            throw new VbaRuntimeException($"Variable not defined: {name}");

        return null;
    }

    /// <summary>
    /// Stack enumeration runs from the top frame down, so the current procedure's locals shadow the
    /// caller's, and a callee can read any caller local it does not shadow. Globals are checked
    /// last.
    /// </summary>
    private bool TryGetVariableRaw(string name, out object? value)
    {
        foreach (var frame in _callStack)
        {
            if (frame.Variables.TryGetValue(name, out value))
                return true;
        }

        if (_globals.TryGetValue(name, out value))
            return true;

        value = null;
        return false;
    }

    /// <summary>
    /// Module-level declarations, and any Dim run while only the module frame is on the stack,
    /// become globals that count as declared for Option Explicit; inside a procedure the name
    /// becomes a declared local of the current frame.
    /// </summary>
    private void DeclareVariable(string name, object? initialValue, bool isModuleLevel)
    {
        if (isModuleLevel || _callStack.Count <= 1)
        {
            _declaredGlobals.Add(name);
            _globals[name] = initialValue;
        }
        else
        {
            var frame = _callStack.Peek();
            frame.DeclaredVars.Add(name);
            frame.Variables[name] = initialValue;
        }
    }

    /// <summary>
    /// Writes look only at the current frame and then globals, unlike reads, which walk every
    /// frame, so assigning to a caller's local from a callee creates a new local instead. An
    /// undeclared name raises under Option Explicit; otherwise it is created as a global at top
    /// level or as a local that disappears when the procedure returns.
    /// </summary>
    private void AssignVariable(string name, object? value)
    {
        var frame = _callStack.Peek();
        if (frame.Variables.ContainsKey(name))
        {
            frame.Variables[name] = value;
            return;
        }

        if (_globals.ContainsKey(name))
        {
            _globals[name] = value;
            return;
        }

        if ((frame.OptionExplicit || _moduleOptionExplicit)
            && !frame.DeclaredVars.Contains(name)
            && !_declaredGlobals.Contains(name))
            throw new VbaRuntimeException($"Variable not defined: {name}");

        if (_callStack.Count <= 1)
            _globals[name] = value;
        else
            frame.Variables[name] = value;
    }

    /// <summary>
    /// Used by ReDim: a global is replaced only when the current frame has no variable of that
    /// name; otherwise the name is declared and set in the current frame.
    /// </summary>
    private void SetOrDeclareVariable(string name, object? value)
    {
        var frame = _callStack.Peek();
        if (_globals.ContainsKey(name) && !frame.Variables.ContainsKey(name))
        {
            _globals[name] = value;
            return;
        }

        frame.DeclaredVars.Add(name);
        frame.Variables[name] = value;
    }

    private static bool VbaEquals(object? left, object? right)
    {
        if (left is null && right is null) return true;
        if (left is bool lb && right is bool rb) return lb == rb;
        if (IsNum(left) && IsNum(right))
            return Math.Abs(VbaValueHelper.ToDouble(left) - VbaValueHelper.ToDouble(right)) < 1e-12;
        if ((IsNum(left) || left is null) && (IsNum(right) || right is null))
            return Math.Abs(VbaValueHelper.ToDouble(left) - VbaValueHelper.ToDouble(right)) < 1e-12;
        return string.Equals(VbaValueHelper.ToStr(left), VbaValueHelper.ToStr(right), StringComparison.Ordinal);
    }

    private static int CompareValues(object? left, object? right)
    {
        if (IsNum(left) || IsNum(right))
            return VbaValueHelper.ToDouble(left).CompareTo(VbaValueHelper.ToDouble(right));
        return string.Compare(VbaValueHelper.ToStr(left), VbaValueHelper.ToStr(right), StringComparison.Ordinal);
    }

    /// <summary>
    /// Booleans, dates and strings never count as numeric here, even when they hold digits.
    /// </summary>
    private static bool IsNum(object? v) => v is int or long or double or float or decimal;

    /// <summary>
    /// Carries an Exit statement's kind outward until the matching loop or procedure body catches
    /// it.
    /// </summary>
    private sealed class VbaExitControlException : Exception
    {
        public VbaExitKind Kind { get; }

        public VbaExitControlException(VbaExitKind kind)
        {
            Kind = kind;
        }
    }

    /// <summary>
    /// Raised by End and absorbed at the procedure called from the top level; End outside any
    /// procedure escapes Execute.
    /// </summary>
    private sealed class VbaEndException : Exception
    {
    }

    /// <summary>
    /// Label is empty for Resume Next, which ExecStatementList recognises by IsResumeNext instead.
    /// </summary>
    private sealed class VbaGoToException : Exception
    {
        public string Label { get; }
        public bool IsResumeNext { get; }

        public VbaGoToException(string label, bool isResumeNext = false)
        {
            Label = label;
            IsResumeNext = isResumeNext;
        }
    }

    /// <summary>
    /// Per-call state: locals, the names declared for Option Explicit, and the active On Error
    /// setting.
    /// </summary>
    private sealed class ProcedureFrame
    {
        public Dictionary<string, object?> Variables { get; } = new(StringComparer.OrdinalIgnoreCase);
        public HashSet<string> DeclaredVars { get; } = new(StringComparer.OrdinalIgnoreCase);
        public string ProcName { get; }
        /// <summary>
        /// Set by On Error and read by ExecStatementList to decide whether an exception is handled.
        /// </summary>
        public VbaErrorHandlerKind ErrorKind { get; set; }
        public string ErrorLabel { get; set; } = string.Empty;
        /// <summary>
        /// True while an On Error GoTo handler runs, so a further error propagates instead of
        /// re-entering it; Resume Next or On Error with kind None clears it.
        /// </summary>
        public bool InErrorHandler { get; set; }
        public bool HasByValReturn { get; set; }
        public bool OptionExplicit { get; set; }

        public ProcedureFrame(string procName, bool optionExplicit)
        {
            ProcName = procName;
            OptionExplicit = optionExplicit;
        }
    }
}
