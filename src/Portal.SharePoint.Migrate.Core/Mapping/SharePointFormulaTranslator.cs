/*
 * Turns SharePoint calculated-column formulas into the portal expression grammar and orders the
 * field create plan so that calculated fields follow the fields they reference. ApplyExpressions
 * builds one map from the plan's scalar fields, keyed by SharePoint title and internal name and
 * pointing to the portal name. It then runs TryTranslate on each calculated field's formula.
 * TryTranslate strips the leading '=', detects the list separator, parses with a recursive-descent
 * Parser into an SpNode tree, collapses blank-date tests, and emits text. OrderForCreate reads
 * those emitted expressions back, scans them for bare identifiers and sorts the calculated fields
 * topologically, so ApplyExpressions has to run first.
 */
using System.Globalization;
using System.Text;
using Portal.SharePoint.Migrate.Core.Abstractions;
using Portal.SharePoint.Migrate.Core.Models;

namespace Portal.SharePoint.Migrate.Core.Mapping;

/// <summary>
/// Translates SharePoint's Excel-based calculated formulas into the Portal expression grammar.
/// Comparisons become <c>eq</c>/<c>ne</c>/<c>lt</c>/<c>le</c>/<c>gt</c>/<c>ge</c> calls, <c>&amp;</c>
/// becomes <c>concat</c>, and a comparison of <c>TEXT(date, ...)</c> against SharePoint's blank date
/// collapses to <c>isBlank(date)</c>.
/// Square-bracketed column references are mapped by the source column's internal name or title to
/// the portal field name; anything outside the subset leaves the expression unset and the settings
/// keep the original formula.
/// </summary>
public static class SharePointFormulaTranslator
{
    /// <summary>
    /// Settings key that holds the translated expression. ExpressionOf reads it and OrderForCreate
    /// removes it from fields caught in a cycle.
    /// </summary>
    private const string ExpressionSetting = "expression";

    /// <summary>
    /// Carries no data. It is thrown anywhere in parsing or emitting to abandon the translation,
    /// and TryTranslate catches it and turns it into a false return.
    /// </summary>
    private sealed class TranslateException : Exception
    {
    }

    /// <summary>
    /// Syntax tree built by Parser, rewritten by Rewrite and printed by Emit.
    /// </summary>
    private abstract record SpNode;
    /// <summary>
    /// The parser puts a string, bool or double here, and Emit has a case for each.
    /// </summary>
    private sealed record SpLit(object Value) : SpNode;
    /// <summary>
    /// Holds the portal field name that ReadColumn already resolved through the column map, not the
    /// bracketed SharePoint text.
    /// </summary>
    private sealed record SpCol(string Name) : SpNode;
    /// <summary>
    /// Name is already the canonical portal function (if, eq, ne, lt, le, gt, ge, format, concat,
    /// isBlank), so Emit prints it unchanged.
    /// </summary>
    private sealed record SpCall(string Name, List<SpNode> Args) : SpNode;
    /// <summary>
    /// Only + - * / become binary nodes; comparisons and '&amp;' are parsed into SpCall nodes
    /// instead.
    /// </summary>
    private sealed record SpBin(SpNode Left, string Op, SpNode Right) : SpNode;

    /// <summary>
    /// Functions and literals of the Portal expression grammar itself; these names are never
    /// taken for field references.
    /// </summary>
    private static readonly HashSet<string> PortalFns = new(StringComparer.OrdinalIgnoreCase)
    {
        "if", "isBlank", "eq", "ne", "lt", "le", "gt", "ge", "format", "concat", "true", "false",
    };

    /// <summary>
    /// Stores each calculated column's SharePoint formula in the mapped settings and, where it
    /// translates, the resulting portal expression.
    /// </summary>
    public static void ApplyExpressions(IReadOnlyList<(SpField Source, PortalFieldCreateRequest Mapped)> planned)
    {
        // Built once over the whole plan, so a formula can reference any eligible field regardless
        // of where it sits in the list.
        var columns = BuildColumnMap(planned);

        foreach (var (f, req) in planned)
        {
            // A formula is recorded only when the source is Calculated, has a non-blank "formula"
            // setting and the mapped request has a settings dictionary; other entries are left
            // untouched.
            if (f.FieldType.Equals("Calculated", StringComparison.OrdinalIgnoreCase)
                && f.Settings.GetValueOrDefault("formula")?.ToString() is { } formula
                && !string.IsNullOrWhiteSpace(formula)
                && req.Settings is not null)
            {
                // The raw formula is kept even when translation fails, so the original is always
                // carried across.
                req.Settings["sharePointFormula"] = formula;
                // On failure nothing is written, so any "expression" value already present in the
                // settings stays as it is.
                if (TryTranslate(formula, columns, out var expression))
                {
                    req.Settings[ExpressionSetting] = expression;
                }
            }
        }
    }

    /// <summary>
    /// Orders the create plan for the recreation pass: non-calculated fields first, then
    /// calculated fields topologically by the columns their expressions reference. References
    /// to fields outside the calculated set do not constrain the order. Fields caught in a cycle
    /// go last with the expression omitted; the settings keep the original SharePoint formula.
    /// </summary>
    public static List<(SpField Source, PortalFieldCreateRequest Mapped)> OrderForCreate(
        IReadOnlyList<(SpField Source, PortalFieldCreateRequest Mapped)> planned)
    {
        // The split is by the presence of a non-blank expression, not by field type. A calculated
        // field whose formula did not translate therefore lands among the scalars and is created
        // first.
        var scalars = new List<(SpField Source, PortalFieldCreateRequest Mapped)>();
        var calcs = new List<(SpField Source, PortalFieldCreateRequest Mapped)>();
        foreach (var entry in planned)
        {
            if (ExpressionOf(entry.Mapped) is null)
            {
                scalars.Add(entry);
            }
            else
            {
                calcs.Add(entry);
            }
        }

        // ToDictionary throws on two calculated entries whose portal InternalName differs only by
        // case or not at all.
        var byName = calcs.ToDictionary(i => i.Mapped.InternalName, StringComparer.OrdinalIgnoreCase);
        // In-degree per calculated field: how many references to other calculated fields it still
        // waits on.
        var deps = calcs.ToDictionary(i => i.Mapped.InternalName, _ => 0, StringComparer.OrdinalIgnoreCase);
        // Reverse edges: for each field, the fields whose expressions reference it.
        var dependents = calcs.ToDictionary(
            i => i.Mapped.InternalName,
            _ => new List<string>(),
            StringComparer.OrdinalIgnoreCase);

        foreach (var (_, req) in calcs)
        {
            // PortalRefs yields every occurrence. A name used twice adds two to deps and two
            // entries to dependents, and both are decremented when that field is dequeued, so the
            // counts stay balanced.
            foreach (var reference in PortalRefs(ExpressionOf(req)!))
            {
                // References to scalar fields or unknown names are skipped because those fields
                // are created before any calculated field.
                if (!byName.ContainsKey(reference))
                {
                    continue;
                }

                // A self-reference raises the count without adding an edge, so it never reaches
                // zero. For example, "total" with expression "total + 1" ends up in the tail.
                if (reference.Equals(req.InternalName, StringComparison.OrdinalIgnoreCase))
                {
                    deps[req.InternalName]++;
                    continue;
                }

                dependents[reference].Add(req.InternalName);
                deps[req.InternalName]++;
            }
        }

        // Kahn's algorithm, seeded with fields that reference no other calculated field.
        var ready = new Queue<string>(deps.Where(kv => kv.Value == 0).Select(kv => kv.Key));
        var order = new List<string>();
        while (ready.Count > 0)
        {
            var name = ready.Dequeue();
            order.Add(name);
            // Each dequeued name came from the deps keys, so dependents always holds an entry for
            // it.
            foreach (var dependent in dependents[name])
            {
                if (--deps[dependent] == 0)
                {
                    ready.Enqueue(dependent);
                }
            }
        }

        var tail = new List<(SpField, PortalFieldCreateRequest)>();
        // Any unordered field is in a cycle or depends on one. For a→b, b→a, c→a, none of the
        // three counts reaches zero and all three go to the tail.
        if (order.Count != calcs.Count)
        {
            // Cycle: fields that could not be ordered lose their expression and are created last.
            foreach (var entry in calcs)
            {
                // Compared case-insensitively to match the dictionaries above.
                if (order.Contains(entry.Mapped.InternalName, StringComparer.OrdinalIgnoreCase))
                {
                    continue;
                }

                // These fields are created with only sharePointFormula kept. Settings is non-null
                // here because ExpressionOf found an expression in it.
                entry.Mapped.Settings?.Remove(ExpressionSetting);
                tail.Add(entry);
            }
        }

        // Scalars keep input order, then the sorted calculated fields, then the cyclic ones in
        // input order.
        return [.. scalars, .. order.Select(n => byName[n]), .. tail];
    }

    /// <summary>
    /// A missing, non-string or blank value counts as no expression; a present one is returned
    /// trimmed.
    /// </summary>
    private static string? ExpressionOf(PortalFieldCreateRequest mapped) =>
        mapped.Settings is not null
        && mapped.Settings.TryGetValue(ExpressionSetting, out var value)
        && value is string s
        && !string.IsNullOrWhiteSpace(s)
            ? s.Trim()
            : null;

    /// <summary>
    /// Only a key that points to a single portal name survives. If two fields titled "Status" map
    /// to "status" and "status2", the key is dropped, so a formula using [Status] fails to
    /// translate. The same key pointing to the same portal name twice (for example, a title equal
    /// to the internal name) is kept.
    /// </summary>
    private static Dictionary<string, string> BuildColumnMap(
        IReadOnlyList<(SpField Source, PortalFieldCreateRequest Mapped)> planned)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Remembers conflicting keys so that a third field with the same key cannot add it back
        // after it was removed.
        var ambiguous = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (var (f, req) in planned)
        {
            // Multi-value fields and fields whose mapped type is outside the scalar list cannot be
            // referenced from formulas.
            if (!IsScalarInput(f, req))
            {
                continue;
            }

            AddKey(map, ambiguous, f.Title, req.InternalName);
            AddKey(map, ambiguous, f.InternalName, req.InternalName);
        }

        foreach (var key in ambiguous)
        {
            map.Remove(key);
        }

        return map;
    }

    private static bool IsScalarInput(SpField source, PortalFieldCreateRequest mapped)
    {
        // The mapped portal type must be one of these seven names, matched exactly and
        // case-sensitively.
        var scalar = mapped.FieldType is "text" or "date" or "multiline_text" or "choice" or "number" or "datetime" or "boolean";
        // A source MultiChoice is rejected even when it is mapped to the "choice" type.
        if (!scalar || source.FieldType.Equals("MultiChoice", StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        // Fields that allow multiple values are not single scalars.
        var allowMultiple = mapped.Settings is not null
            && mapped.Settings.TryGetValue("allowMultiple", out var many) && many is bool b && b;
        // Only a stored bool true counts; other values or types are treated as single-valued.
        return !allowMultiple;
    }

    private static void AddKey(
        Dictionary<string, string> map,
        HashSet<string> ambiguous,
        string? key,
        string portalName)
    {
        // Blank titles or internal names add no key. Keys are trimmed, and ReadColumn trims
        // bracket contents too, so "[ Status ]" finds "Status".
        if (string.IsNullOrWhiteSpace(key))
        {
            return;
        }

        key = key.Trim();
        // Once a key is ambiguous, later fields cannot claim it.
        if (ambiguous.Contains(key))
        {
            return;
        }

        // A conflict exists only when the portal names differ, ignoring case.
        if (map.TryGetValue(key, out var existing)
            && !existing.Equals(portalName, StringComparison.OrdinalIgnoreCase))
        {
            ambiguous.Add(key);
            map.Remove(key);
            return;
        }

        // Also overwrites an equal mapping that differs only in the casing of the portal name.
        map[key] = portalName;
    }

    /// <summary>
    /// Tries to re-emit the formula (leading '=' included or not). Returns false for anything
    /// outside the mapped subset - the caller then leaves the expression unset.
    /// </summary>
    public static bool TryTranslate(string formula, IReadOnlyDictionary<string, string> columns, out string expression)
    {
        // Initialised first so that every false return leaves the expression empty.
        expression = "";
        // Without any mappable column, a '[' cannot resolve, so the formula is refused before
        // parsing. This happens even when the '[' sits inside a string literal.
        if (string.IsNullOrWhiteSpace(formula) || (columns.Count == 0 && formula.Contains('[')))
        {
            return false;
        }

        try
        {
            var text = formula.Trim();
            if (text.StartsWith('='))
            {
                // Only one leading '=' is removed, and the space after it is trimmed.
                text = text[1..].Trim();
            }

            // The separator is detected on the whole text before parsing, because it decides both
            // the argument separator and the decimal mark in Parser.
            var root = new Parser(text, UsesSemicolon(text), columns).Parse();
            // Rewriting needs the full tree because the blank-date pattern spans a comparison and
            // its TEXT argument.
            root = Rewrite(root);
            expression = Emit(root);
            // An empty expression is refused.
            return expression.Length > 0;
        }
        catch (TranslateException)
        {
            expression = "";
            return false;
        }
    }

    /// <summary>
    /// Only calls can change. Binary nodes are rebuilt around rewritten children, and leaves are
    /// returned as they are.
    /// </summary>
    private static SpNode Rewrite(SpNode node) => node switch
    {
        SpCall call => RewriteCall(call),
        SpBin bin => new SpBin(Rewrite(bin.Left), bin.Op, Rewrite(bin.Right)),
        _ => node,
    };

    private static SpNode RewriteCall(SpCall call)
    {
        // Arguments are rewritten first, bottom-up, so a blank-date test nested inside IF is
        // collapsed too.
        var args = call.Args.Select(Rewrite).ToList();

        // Matches eq from both '=' and EXACT, and only with exactly two arguments.
        if (call.Name.Equals("eq", StringComparison.OrdinalIgnoreCase)
            && args.Count == 2
            && TryBlankDate(args[0], args[1], out var blankDate))
        {
            return new SpCall("isBlank", [blankDate]);
        }

        return new SpCall(call.Name, args);
    }

    /// <summary>
    /// <c>FORMAT([Issued], "...") = "30121899"</c> tests "the day is 1899-12-30", which is
    /// SharePoint's blank date - it collapses to <c>isBlank(field)</c>.
    /// </summary>
    private static bool TryBlankDate(SpNode left, SpNode right, out SpNode field)
    {
        // The default is meaningful only when true is returned; callers ignore it otherwise.
        field = left;

        static bool IsEmptyDateSentinel(string value)
        {
            // Separators are stripped before comparing. "30.12.1899" becomes "30121899" and
            // "1899-12" becomes "189912", and both match.
            var digits = new string(value.Where(char.IsLetterOrDigit).ToArray());
            return digits is "189912" or "18991230" or "30121899" or "12301899";
        }

        // The literal may sit on either side. Args[0] is the formatted value, so the format string
        // is discarded in the result.
        if (left is SpCall { Name: "format", Args.Count: 2 } fmt
            && right is SpLit { Value: string s }
            && IsEmptyDateSentinel(s))
        {
            field = fmt.Args[0];
            return true;
        }

        if (right is SpCall { Name: "format", Args.Count: 2 } fmt2
            && left is SpLit { Value: string s2 }
            && IsEmptyDateSentinel(s2))
        {
            field = fmt2.Args[0];
            return true;
        }

        return false;
    }

    /// <summary>
    /// Excel's doubled quotes were already undone by ReadString. Strings are re-quoted here with
    /// backslash escapes, which SkipString relies on. Numbers use the invariant culture, so 1.5
    /// emits as "1.5". SpCol prints the mapped portal name.
    /// </summary>
    private static string Emit(SpNode node) => node switch
    {
        SpLit { Value: string s } => "\"" + s.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"",
        SpLit { Value: bool b } => b ? "true" : "false",
        SpLit { Value: double n } => n.ToString(CultureInfo.InvariantCulture),
        SpLit { Value: var v } => Convert.ToString(v, CultureInfo.InvariantCulture) ?? "\"\"",
        SpCol c => c.Name,
        SpCall call => call.Name + "(" + string.Join(", ", call.Args.Select(Emit)) + ")",
        SpBin bin => EmitBinary(bin),
        _ => throw new TranslateException(),
    };

    /// <summary>
    /// The parser builds left-nested trees, so a left child needs brackets only when it binds more
    /// loosely. A right child needs them when it binds equally or more loosely, because regrouping
    /// would change subtraction and division. Example: [a]-([b]-[c]) emits "a - (b - c)",
    /// ([a]+[b])*[c] emits "(a + b) * c", and -[x]*2 emits "(0 - x) * 2".
    /// </summary>
    private static string EmitBinary(SpBin bin)
    {
        var left = Emit(bin.Left);
        var right = Emit(bin.Right);

        if (bin.Left is SpBin l && Prec(l.Op) < Prec(bin.Op))
        {
            left = $"({left})";
        }

        if (bin.Right is SpBin r && (Prec(r.Op) <= Prec(bin.Op)))
        {
            // right fold is left-nested at best; parenthesise equal/lower precedence
            right = $"({right})";
        }

        return $"{left} {bin.Op} {right}";
    }

    /// <summary>
    /// Only + - * / reach this method, so anything not multiplicative gets the lower level.
    /// </summary>
    private static int Prec(string op) => op is "*" or "/" ? 2 : 1;

    // ---- references --------------------------------------------------------

    /// <summary>
    /// Bare identifiers in an emitted expression that are not function calls: candidate
    /// portal-name references for dependency ordering.
    /// </summary>
    private static IEnumerable<string> PortalRefs(string expression)
    {
        var refs = new List<string>();
        var i = 0;
        while (i < expression.Length)
        {
            var c = expression[i];
            // String contents are skipped so that words inside literals are not taken as
            // references.
            if (c == '"' || c == '\'')
            {
                i = SkipString(expression, i);
                continue;
            }

            if (char.IsLetter(c) || c == '_')
            {
                var start = i;
                i++;
                while (i < expression.Length && (char.IsLetterOrDigit(expression[i]) || expression[i] == '_'))
                {
                    i++;
                }

                var name = expression[start..i];
                var j = i;
                while (j < expression.Length && char.IsWhiteSpace(expression[j]))
                {
                    j++;
                }

                // Lookahead skips whitespace, so "if (" still counts as a call and not as a
                // reference.
                if (j >= expression.Length || expression[j] != '(')
                {
                    if (!PortalFns.Contains(name))
                    {
                        refs.Add(name);
                    }
                }

                continue;
            }

            i++;
        }

        return refs;
    }

    /// <summary>
    /// Returns the index just past the closing quote. A backslash skips the next character,
    /// matching Emit's escaping, and an unterminated string runs to the end.
    /// </summary>
    private static int SkipString(string expression, int i)
    {
        var quote = expression[i++];
        while (i < expression.Length)
        {
            if (expression[i] == '\\')
            {
                i += 2;
                continue;
            }

            if (expression[i] == quote)
            {
                return i + 1;
            }

            i++;
        }

        return expression.Length;
    }

    /// <summary>
    /// Excel list separator for the formula: ';' when a ';' sits outside string literals.
    /// </summary>
    private static bool UsesSemicolon(string formula)
    {
        var inString = false;
        for (var i = 0; i < formula.Length; i++)
        {
            var ch = formula[i];
            if (ch == '"')
            {
                // A doubled quote inside a string is Excel's escaped quote and must not toggle the
                // in-string state.
                if (inString && i + 1 < formula.Length && formula[i + 1] == '"')
                {
                    i++;
                    continue;
                }

                inString = !inString;
                continue;
            }

            if (!inString && ch == ';')
            {
                return true;
            }
        }

        return false;
    }

    // ---- parser ------------------------------------------------------------

    private sealed class Parser
    {
        /// <summary>
        /// Formula text without its leading '='.
        /// </summary>
        private readonly string _s;

        /// <summary>
        /// Selects ';' as the argument separator and ',' as the decimal mark; otherwise ',' and
        /// '.'.
        /// </summary>
        private readonly bool _semicolon;
        private readonly IReadOnlyDictionary<string, string> _columns;
        /// <summary>
        /// Cursor into _s, advanced by every read method.
        /// </summary>
        private int _i;
        /// <summary>
        /// Current nesting of ParseExpr, capped by Enter.
        /// </summary>
        private int _depth;

        public Parser(string formula, bool semicolon, IReadOnlyDictionary<string, string> columns)
        {
            _s = formula;
            _semicolon = semicolon;
            _columns = columns;
        }

        public SpNode Parse()
        {
            var node = ParseExpr();
            Skip();
            // The whole input must be consumed, so trailing text such as "1 2" rejects the
            // formula.
            if (_i < _s.Length)
            {
                throw new TranslateException();
            }

            return node;
        }

        /// <summary>
        /// Comparison binds most loosely and appears at most once per level. In "a=b=c" the second
        /// '=' is left over, and Parse or ReadArgs rejects it.
        /// </summary>
        private SpNode ParseExpr()
        {
            // Every parenthesis and function argument passes through here, so nesting is bounded.
            // An exception skips Leave, but the parser is then discarded.
            Enter();
            var left = ParseConcat();
            Skip();
            if (TryComp(out var op))
            {
                var right = ParseConcat();
                Leave();
                return new SpCall(op, [left, right]);
            }

            Leave();
            return left;
        }

        // '&' binds looser than + and - (="a"&[x]+1 joins "a" with x+1) and is left-associative.
        // It becomes a concat call rather than a binary node.
        private SpNode ParseConcat()
        {
            // Left-nested: a&b&c gives concat(concat(a, b), c).
            var left = ParseAdd();
            while (true)
            {
                Skip();
                if (_i >= _s.Length || _s[_i] != '&')
                {
                    return left;
                }

                _i++;
                left = new SpCall("concat", [left, ParseAdd()]);
            }
        }

        /// <summary>
        /// Left-associative: 1-2-3 gives ((1-2)-3) and emits "1 - 2 - 3".
        /// </summary>
        private SpNode ParseAdd()
        {
            var left = ParseMul();
            while (true)
            {
                Skip();
                if (_i >= _s.Length || (_s[_i] != '+' && _s[_i] != '-'))
                {
                    return left;
                }

                var op = _s[_i];
                _i++;
                left = new SpBin(left, op.ToString(), ParseMul());
            }
        }

        private SpNode ParseMul()
        {
            var left = ParseUnary();
            while (true)
            {
                Skip();
                if (_i >= _s.Length || (_s[_i] != '*' && _s[_i] != '/'))
                {
                    return left;
                }

                var op = _s[_i].ToString();
                _i++;
                left = new SpBin(left, op, ParseUnary());
            }
        }

        private SpNode ParseUnary()
        {
            Skip();
            // Unary minus becomes 0 minus the operand. Unary plus is not accepted, because
            // ParsePrimary throws on '+'.
            if (_i < _s.Length && _s[_i] == '-')
            {
                _i++;
                return new SpBin(new SpLit(0d), "-", ParseUnary());
            }

            return ParsePrimary();
        }

        private SpNode ParsePrimary()
        {
            Skip();
            if (_i >= _s.Length)
            {
                throw new TranslateException();
            }

            var c = _s[_i];
            if (c == '"')
            {
                return new SpLit(ReadString());
            }

            if (c == '(')
            {
                _i++;
                var inner = ParseExpr();
                Skip();
                if (_i >= _s.Length || _s[_i] != ')')
                {
                    throw new TranslateException();
                }

                _i++;
                return inner;
            }

            if (c == '[')
            {
                return new SpCol(ReadColumn());
            }

            // A number must start with a digit, so ".5" is rejected.
            if (char.IsDigit(c))
            {
                return new SpLit(ReadNumber());
            }

            if (char.IsLetter(c) || c == '_')
            {
                return ReadIdentOrCall();
            }

            throw new TranslateException();
        }

        private SpNode ReadIdentOrCall()
        {
            var name = ReadIdent();

            // TRUE / FALSE are the only bare-identifier literals.
            Skip();
            // TRUE and FALSE count as literals only when no '(' follows. TRUE() goes to
            // MapFunction, which throws.
            if (IsBool(name, out var boolValue) && (_i >= _s.Length || _s[_i] != '('))
            {
                return new SpLit(boolValue);
            }

            // Any other bare name without '(' is rejected.
            if (_i >= _s.Length || _s[_i] != '(')
            {
                throw new TranslateException();
            }

            // MapFunction throws for any unlisted function, so one unsupported call rejects the
            // whole formula.
            var canonical = MapFunction(name);
            var args = ReadArgs();
            if (canonical == "format")
            {
                return BuildFormat(args);
            }

            return new SpCall(canonical, args);
        }

        /// <summary>
        /// TEXT is accepted only with exactly two arguments and a literal, date-like format string,
        /// which is converted to .NET tokens.
        /// </summary>
        private static SpNode BuildFormat(List<SpNode> args)
        {
            // TEXT(value, "<excel date format>") only.
            if (args.Count != 2
                || args[1] is not SpLit { Value: string fmt }
                || !LooksLikeDateFormat(fmt))
            {
                throw new TranslateException();
            }

            return new SpCall("format", [args[0], new SpLit(ToDotNetDateFormat(fmt))]);
        }

        private List<SpNode> ReadArgs()
        {
            // Consumes the '(' that ReadIdentOrCall saw. Empty parentheses give zero arguments.
            _i++;
            var args = new List<SpNode>();
            Skip();
            if (_i < _s.Length && _s[_i] == ')')
            {
                _i++;
                return args;
            }

            while (true)
            {
                args.Add(ParseExpr());
                Skip();
                if (_i >= _s.Length)
                {
                    throw new TranslateException();
                }

                // A trailing separator such as "IF(a,)" fails in ParsePrimary on the ')'.
                if (_s[_i] == (_semicolon ? ';' : ','))
                {
                    _i++;
                    continue;
                }

                break;
            }

            if (_s[_i] != ')')
            {
                throw new TranslateException();
            }

            _i++;
            return args;
        }

        private bool TryComp(out string op)
        {
            op = "";
            // Two-character operators are checked first so that "<=" is not read as '<' followed
            // by '='.
            if (_i + 1 < _s.Length)
            {
                var two = _s.Substring(_i, 2);
                if (two == "<=" || two == ">=" || two == "<>")
                {
                    op = two switch
                    {
                        "<=" => "le",
                        ">=" => "ge",
                        _ => "ne",
                    };
                    _i += 2;
                    return true;
                }
            }

            if (_i >= _s.Length)
            {
                return false;
            }

            op = _s[_i] switch
            {
                '=' => "eq",
                '<' => "lt",
                '>' => "gt",
                _ => "",
            };
            if (op.Length == 0)
            {
                return false;
            }

            _i++;
            return true;
        }

        /// <summary>
        /// "]]" inside brackets stands for a literal ']'. The trimmed name must be in the column
        /// map, and the portal name is returned in its place.
        /// </summary>
        private string ReadColumn()
        {
            _i++;
            var sb = new StringBuilder();
            while (_i < _s.Length)
            {
                if (_s[_i] == ']' && _i + 1 < _s.Length && _s[_i + 1] == ']')
                {
                    sb.Append(']');
                    _i += 2;
                    continue;
                }

                if (_s[_i] == ']')
                {
                    _i++;
                    var name = sb.ToString().Trim();
                    if (!_columns.TryGetValue(name, out var portal))
                    {
                        // Columns outside the scalar column map cannot be referenced.
                        throw new TranslateException();
                    }

                    return portal;
                }

                sb.Append(_s[_i++]);
            }

            // Reaching the end without a closing ']' rejects the formula.
            throw new TranslateException();
        }

        /// <summary>
        /// Excel doubles quotes inside strings: "say ""hi""" reads as say "hi".
        /// </summary>
        private string ReadString()
        {
            _i++;
            var sb = new StringBuilder();
            while (_i < _s.Length)
            {
                if (_s[_i] == '"' && _i + 1 < _s.Length && _s[_i + 1] == '"')
                {
                    sb.Append('"');
                    _i += 2;
                    continue;
                }

                if (_s[_i] == '"')
                {
                    _i++;
                    return sb.ToString();
                }

                sb.Append(_s[_i++]);
            }

            throw new TranslateException();
        }

        private double ReadNumber()
        {
            var start = _i;
            while (_i < _s.Length && char.IsDigit(_s[_i]))
            {
                _i++;
            }

            // With ';' separators, "1,5" reads as 1.5. With ',' separators, a ',' ends the number
            // because it separates arguments. Replace makes either form parse invariantly.
            var decimalSep = _semicolon ? ',' : '.';
            if (_i < _s.Length && _s[_i] == decimalSep)
            {
                _i++;
                while (_i < _s.Length && char.IsDigit(_s[_i]))
                {
                    _i++;
                }
            }

            if (!double.TryParse(
                    _s[start.._i].Replace(',', '.'),
                    NumberStyles.Any,
                    CultureInfo.InvariantCulture,
                    out var n))
            {
                throw new TranslateException();
            }

            return n;
        }

        private string ReadIdent()
        {
            var start = _i;
            while (_i < _s.Length && (char.IsLetterOrDigit(_s[_i]) || _s[_i] == '_'))
            {
                _i++;
            }

            return _s[start.._i];
        }

        private void Skip()
        {
            while (_i < _s.Length && char.IsWhiteSpace(_s[_i]))
            {
                _i++;
            }
        }

        /// <summary>
        /// More than 32 nested expressions reject the formula.
        /// </summary>
        private void Enter()
        {
            if (++_depth > 32)
            {
                throw new TranslateException();
            }
        }

        private void Leave() => _depth--;

        /// <summary>
        /// Accepts the English names and the localized names listed beside them, ignoring case.
        /// </summary>
        private static bool IsBool(string name, out bool value)
        {
            if (name.Equals("TRUE", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ИСТИНА", StringComparison.OrdinalIgnoreCase))
            {
                value = true;
                return true;
            }

            if (name.Equals("FALSE", StringComparison.OrdinalIgnoreCase)
                || name.Equals("ЛОЖЬ", StringComparison.OrdinalIgnoreCase))
            {
                value = false;
                return true;
            }

            value = false;
            return false;
        }

        /// <summary>
        /// Upper-casing first makes the match ignore case for both the English and the localized
        /// names. EXACT maps to eq.
        /// </summary>
        private static string MapFunction(string name) =>
            name.ToUpperInvariant() switch
            {
                "IF" or "ЕСЛИ" => "if",
                "EXACT" or "СОВПАД" => "eq",
                "TEXT" or "ТЕКСТ" => "format",
                "СЦЕП" or "CONCAT" or "CONCATENATE" or "СЦЕПИТЬ" => "concat",
                "ЕПУСТО" or "ISBLANK" => "isBlank",
                _ => throw new TranslateException(),
            };

        /// <summary>
        /// True when any of y, d, h, m or s appears in any case. "dd.mm.yyyy" passes and "0.00"
        /// does not.
        /// </summary>
        private static bool LooksLikeDateFormat(string fmt)
        {
            var lower = fmt.ToLowerInvariant();
            return lower.Contains('y') || lower.Contains('d') || lower.Contains('h') || lower.Contains('m') || lower.Contains('s');
        }

        /// <summary>
        /// Excel TEXT() date tokens to .NET custom date format tokens. An 'm' run preceded by
        /// hours (skipping spaces, '.' and ':') is minutes, otherwise it is the month; 's' seconds.
        /// </summary>
        private static string ToDotNetDateFormat(string excel)
        {
            var sb = new StringBuilder();
            // AM/PM is replaced before the scan so that its 'M' is not read as a month token.
            var text = excel.Replace("AM/PM", "tt", StringComparison.OrdinalIgnoreCase);
            // Checked on the original text because the replacement has already removed the marker.
            var twelveHour = excel.Contains("AM/PM", StringComparison.OrdinalIgnoreCase);
            for (var i = 0; i < text.Length; i++)
            {
                var c = text[i];
                if (c is 'Y' or 'y')
                {
                    var n = RunLength(text, i, 'y', 'Y');
                    sb.Append('y', n);
                    i += n - 1;
                    continue;
                }

                if (c is 'D' or 'd')
                {
                    var n = RunLength(text, i, 'd', 'D');
                    sb.Append('d', n);
                    i += n - 1;
                    continue;
                }

                if (c is 'H' or 'h')
                {
                    var n = RunLength(text, i, 'h', 'H');
                    // With an AM/PM marker hours are 12-hour 'h', as in Excel; otherwise 24-hour 'H'.
                    sb.Append(twelveHour ? 'h' : 'H', n);
                    i += n - 1;
                    continue;
                }

                if (c is 'S' or 's')
                {
                    var n = RunLength(text, i, 's', 'S');
                    // Runs longer than two seconds characters are cut to "ss".
                    sb.Append('s', Math.Min(n, 2));
                    i += n - 1;
                    continue;
                }

                if (c is 'M' or 'm')
                {
                    var n = RunLength(text, i, 'm', 'M');
                    sb.Append(IsMinutes(text, i) ? 'm' : 'M', n);
                    i += n - 1;
                    continue;
                }

                sb.Append(c);
            }

            // One letter alone is a .NET standard format ("d" is the short date); '%' makes it the
            // custom token, as in Excel, where "d" is the day number.
            return sb.Length == 1 ? "%" + sb : sb.ToString();
        }

        /// <summary>
        /// Counts consecutive characters equal to either case of the letter, starting at index.
        /// </summary>
        private static int RunLength(string text, int index, char a, char b)
        {
            var n = 0;
            while (index + n < text.Length && (text[index + n] == a || text[index + n] == b))
            {
                n++;
            }

            return n;
        }

        /// <summary>
        /// Looks back from the run over spaces, dots and colons; only an h or H there makes it
        /// minutes.
        /// </summary>
        private static bool IsMinutes(string text, int index)
        {
            var j = index - 1;
            while (j >= 0 && (text[j] == ' ' || text[j] == '.' || text[j] == ':'))
            {
                j--;
            }

            return j >= 0 && (text[j] == 'H' || text[j] == 'h');
        }
    }
}
