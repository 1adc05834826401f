/*
 * Translates a block-structured source program into one C file in a single pass, with no syntax
 * tree. The constructor lexes the whole text into tokens. Generate then walks them with a cursor,
 * records declarations in dictionaries and writes each statement straight out as C text; nested
 * blocks are built in their own StringBuilders and then re-indented. While statements are emitted,
 * flags, a prototype set and a list of helper globals note which runtime functions and headers the
 * code uses. When parsing ends, Generate checks the deferred CALL targets and assembles headers,
 * declarations, procedures and main in a fixed order; the first error throws a
 * LanguageSyntaxException at the offending token.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using LanguageCore;

namespace PlmCore;

/// <summary>
/// Holds all parse state in fields, so each instance translates exactly one source text. Lexing
/// happens eagerly in the constructor, so an unsupported character or an unterminated literal fails
/// before any parsing starts.
/// </summary>
internal sealed class PlmParser
{
    /// <summary>
    /// The list always ends with exactly one End token, which Current and Peek fall back to when
    /// they look past the last token.
    /// </summary>
    private readonly List<PlmToken> _tokens;
    /// <summary>
    /// Declared globals are keyed by their normalized C name (Count becomes plm_count), and the
    /// stored variable's Name is that same form, so lookups and emitted code agree. Procedures
    /// share this namespace through the cross checks in ParseDeclaration and ParseProcedure.
    /// </summary>
    private readonly Dictionary<string, PlmVariable> _variables =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A procedure is added only after its END has been parsed, so it is not present here while its
    /// own body is being read.
    /// </summary>
    private readonly Dictionary<string, PlmProcedure> _procedures =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// CALL target tokens are checked only after the whole file is parsed, which lets a procedure
    /// call itself or one defined later.
    /// </summary>
    private readonly List<PlmToken> _pendingCalls = [];
    /// <summary>
    /// Runtime declarations that emitted intrinsics depend on; the set drops repeats when an
    /// intrinsic is used many times, and Generate sorts it ordinally so the output order is stable.
    /// </summary>
    private readonly HashSet<string> _runtimePrototypes = new(StringComparer.Ordinal);
    /// <summary>
    /// File-scope C variables, one pair per JSON_GET_NUMBER, JSON_GET_BOOLEAN or decode call site,
    /// that hold intermediate results for comma expressions; an entry starting with 'size_t ' also
    /// pulls in stddef.h.
    /// </summary>
    private readonly List<string> _runtimeGlobals = [];
    /// <summary>
    /// C statements of the main DO block, later wrapped in int main(void).
    /// </summary>
    private readonly StringBuilder _mainBody = new();

    /// <summary>
    /// Index of the next token to read; parsing never moves it backwards.
    /// </summary>
    private int _position;
    /// <summary>
    /// One counter shared by range loops, READ temporaries and the JSON and crypto helper globals,
    /// so every generated helper name in the file gets a distinct numeric suffix.
    /// </summary>
    private int _temporary;
    /// <summary>
    /// Set only while a procedure body is parsed; RETURN reads it to choose between a void return
    /// and return 0.
    /// </summary>
    private string? _currentProcedure;
    /// <summary>
    /// These flags are set while statements are emitted and decide which headers and fixed runtime
    /// prototypes Generate writes.
    /// </summary>
    private bool _needsStdio;
    private bool _needsArgs;
    private bool _needsDateTime;
    private bool _needsStdint;
    /// <summary>
    /// Set when the main DO block has been parsed; Generate reports an error if the file ends
    /// without one.
    /// </summary>
    private bool _hasMain;

    public PlmParser(string source)
    {
        _tokens = Lex(source);
    }

    /// <summary>
    /// Parses the whole file and then writes the C text. File scope allows any mix of declarations
    /// and procedures, followed by exactly one main block, which must come last.
    /// </summary>
    public string Generate()
    {
        while (Current.Kind != PlmTokenKind.End)
        {
            if (Is("DECLARE"))
            {
                ParseDeclaration();
            }
            else if (IsIdentifier() && Peek(1).Text == ":")
            {
                ParseProcedure();
            }
            else if (Is("DO"))
            {
                // The semicolon after the main DO is optional. The closing END may carry any
                // label, because MatchIdentifier skips one identifier without checking it.
                _position++;
                _hasMain = true;
                Match(";");
                EmitBlock(_mainBody, "END");
                Expect("END");
                MatchIdentifier();
                Expect(";");
                // Anything after the main block, including another procedure, is rejected, so the
                // loop either ends here or throws.
                if (Current.Kind != PlmTokenKind.End)
                {
                    Error(Current, "Only declarations, procedures, and one main DO block are supported at file scope.");
                }
                break;
            }
            else
            {
                Error(Current, "Expected DECLARE, a procedure definition, or the main DO block.");
            }
        }

        if (!_hasMain)
        {
            Error(Current, "A main DO ... END block is required.");
        }

        // Forward and recursive calls were accepted during parsing; here a call to a name that
        // never got a procedure definition becomes an error, reported at the call's own token.
        foreach (PlmToken call in _pendingCalls)
        {
            if (!_procedures.ContainsKey(Normalize(call.Text)))
            {
                Error(call, $"Procedure '{call.Text}' is not declared.");
            }
        }

        // The order follows C's declare-before-use rule: headers, runtime prototypes, declared
        // variables, helper globals, procedure prototypes, procedure bodies and then main.
        StringBuilder output = new();
        if (_needsStdio)
        {
            output.AppendLine("#include <stdio.h>");
        }
        // Any declared variable triggers stdint.h, because every declaration type except REAL maps
        // to a stdint.h type. _needsStdint covers intrinsics whose prototypes use those types when
        // no variable exists.
        if (_variables.Count > 0 || _needsStdint)
        {
            output.AppendLine("#include <stdint.h>");
        }
        // stddef.h supplies size_t, which appears in the console read prototype, in many runtime
        // prototypes and in the decode length globals.
        if (_needsStdio || _runtimePrototypes.Count > 0 || _runtimeGlobals.Any(value => value.StartsWith("size_t ", StringComparison.Ordinal)))
        {
            output.AppendLine("#include <stddef.h>");
        }
        if (_needsStdio)
        {
            output.AppendLine(
                "static void rb_console_write_text(const char *text);\n" +
                "static void rb_console_write_number(double value);\n" +
                "static void rb_console_newline(void);\n" +
                "static int rb_console_read_line(char *buffer, size_t capacity);\n" +
                "static int rb_console_read_number(double *value);");
        }
        if (_needsArgs)
        {
            output.AppendLine(
                "static int rb_args_count(void);\n" +
                "static const char *rb_args_get(int index);");
        }
        if (_needsDateTime)
        {
            output.AppendLine("static double rb_datetime_now(void);");
        }
        // Prototypes are stored without a storage class, so static is prefixed here.
        foreach (string prototype in _runtimePrototypes.OrderBy(value => value, StringComparer.Ordinal))
        {
            output.AppendLine("static " + prototype);
        }
        if (_variables.Count > 0 || _needsArgs || _needsDateTime || _needsStdio || _runtimePrototypes.Count > 0)
        {
            output.AppendLine();
        }

        // Arrays are declared with their DECLARE length and scalars plainly; DECLARE BUF(64) BYTE;
        // becomes uint8_t plm_buf[64];.
        foreach (PlmVariable variable in _variables.Values)
        {
            output.Append(variable.CType).Append(' ').Append(variable.Name)
                .Append(variable.IsArray ? $"[{variable.Length}]" : string.Empty)
                .AppendLine(";");
        }
        if (_variables.Count > 0)
        {
            output.AppendLine();
        }
        foreach (string global in _runtimeGlobals)
        {
            output.AppendLine(global);
        }
        if (_runtimeGlobals.Count > 0)
        {
            output.AppendLine();
        }
        // Every procedure is declared before any body is written, so a body can call a procedure
        // defined after it.
        foreach (PlmProcedure procedure in _procedures.Values)
        {
            output.Append("static void ").Append(procedure.Name).AppendLine("(void);");
        }
        if (_procedures.Count > 0)
        {
            output.AppendLine();
        }
        foreach (PlmProcedure procedure in _procedures.Values)
        {
            output.Append("static void ").Append(procedure.Name).AppendLine("(void)")
                .AppendLine("{")
                .Append(procedure.Body)
                .AppendLine("}")
                .AppendLine();
        }

        // Main always falls through to return 0; an explicit RETURN in the main block emits its
        // own return 0.
        output.AppendLine("int main(void)")
            .AppendLine("{")
            .Append(_mainBody)
            .AppendLine("    return 0;")
            .AppendLine("}");
        // Indent and AppendLine use Environment.NewLine, while the literal prototypes use LF.
        // Folding CRLF to LF first and then expanding every LF gives one consistent line ending.
        return output.ToString().Replace("\r\n", "\n", StringComparison.Ordinal)
            .Replace("\n", Environment.NewLine, StringComparison.Ordinal);
    }

    /// <summary>
    /// Parses DECLARE name [(size)] {, name [(size)]} type; and registers every listed name with
    /// the single type that follows the list.
    /// </summary>
    private void ParseDeclaration()
    {
        Expect("DECLARE");
        List<(PlmToken Name, int Length)> names = [];
        do
        {
            PlmToken name = ExpectIdentifier();
            // A length of 0 marks a scalar; arrays always have between 1 and 1000000 elements.
            int length = 0;
            if (Match("("))
            {
                PlmToken size = ExpectNumber();
                // NumberStyles.None accepts digits only, so sizes such as 10.5 or 1E3 fail to
                // parse, and BUF(2000000) fails the upper bound.
                if (!int.TryParse(size.Text, NumberStyles.None, CultureInfo.InvariantCulture, out length) || length < 1 || length > 1_000_000)
                {
                    Error(size, "Array sizes must be integer constants from 1 to 1000000.");
                }
                Expect(")");
            }
            names.Add((name, length));
        }
        while (Match(","));
        // The type word is matched case-insensitively. BOOLEAN shares int32_t and %d with INTEGER,
        // so later checks cannot tell the two apart. The second tuple element is a printf-style
        // format stored on the variable.
        PlmToken typeToken = ExpectIdentifier();
        (string cType, string format) = typeToken.Text.ToUpperInvariant() switch
        {
            "BYTE" => ("uint8_t", "%u"),
            "ADDRESS" => ("uintptr_t", "%llu"),
            "INTEGER" or "BOOLEAN" => ("int32_t", "%d"),
            "INT64" => ("int64_t", "%lld"),
            "UINT32" => ("uint32_t", "%u"),
            "UINT64" => ("uint64_t", "%llu"),
            "REAL" => ("double", "%.17g"),
            _ => throw Syntax(typeToken, $"Unsupported declaration type '{typeToken.Text}'. Supported types are BYTE, ADDRESS, INTEGER, INT64, UINT32, UINT64, BOOLEAN, and REAL.")
        };
        Expect(";");

        foreach ((PlmToken name, int length) in names)
        {
            string normalized = Normalize(name.Text);
            // Names are compared after normalization, so Count and COUNT collide, as do two names
            // that differ only in non-ASCII letters (Normalize turns those into '_'). A name
            // already used for a procedure is also a duplicate.
            if (_variables.ContainsKey(normalized) || _procedures.ContainsKey(normalized))
            {
                Error(name, $"'{name.Text}' is already declared.");
            }
            _variables.Add(normalized, new PlmVariable(normalized, cType, format, length != 0, length));
        }
    }

    /// <summary>
    /// Parses name: PROCEDURE [()]; body END [name]; into a zero-argument void C function.
    /// </summary>
    private void ParseProcedure()
    {
        PlmToken name = ExpectIdentifier();
        string normalized = Normalize(name.Text);
        Expect(":");
        Expect("PROCEDURE");
        // An empty pair of parentheses is allowed; any token other than ')' after '(' is reported
        // as a parameter list.
        if (Match("(") && !Match(")"))
        {
            Error(Current, "Procedure parameters are outside this subset; declare globals and use zero-argument procedures.");
        }
        Expect(";");
        // The duplicate check runs after the header and before the body, so the error points at
        // the name before any body text is examined.
        if (_procedures.ContainsKey(normalized) || _variables.ContainsKey(normalized))
        {
            Error(name, $"'{name.Text}' is already declared.");
        }

        // RETURN inside the body reads this to emit a return without a value. It is cleared after
        // the END, so statements in the main block emit return 0 instead.
        _currentProcedure = normalized;
        StringBuilder body = new();
        EmitBlock(body, "END");
        Expect("END");
        // Unlike the main block's label, a procedure's end label is checked case-insensitively
        // against the original name text.
        if (IsIdentifier())
        {
            PlmToken endName = ExpectIdentifier();
            if (!endName.Text.Equals(name.Text, StringComparison.OrdinalIgnoreCase))
            {
                Error(endName, "Procedure end label does not match its declaration.");
            }
        }
        Expect(";");
        _currentProcedure = null;
        _procedures.Add(normalized, new PlmProcedure(normalized, body.ToString()));
    }

    /// <summary>
    /// Emits statements until one of the stop words or the End token. The stop word itself is left
    /// for the caller to consume, so IF can stop at ELSE or END and then decide which one follows.
    /// </summary>
    private void EmitBlock(StringBuilder output, params string[] stops)
    {
        while (Current.Kind != PlmTokenKind.End && !stops.Any(Is))
        {
            // Rejected here because declarations are collected only as file-scope C globals.
            if (Is("DECLARE"))
            {
                Error(Current, "Declarations are supported only at file scope in this subset.");
            }
            EmitStatement(output);
        }
    }

    /// <summary>
    /// Dispatches on the first token. Each branch writes C at four-space indentation; nested bodies
    /// are collected in their own builder and shifted right with Indent, so depth comes from
    /// re-indenting rather than from a tracked level.
    /// </summary>
    private void EmitStatement(StringBuilder output)
    {
        // Syntax is IF condition THEN ... [ELSE ...] END;. Both branches share one END, so each IF
        // nested inside an ELSE needs its own END.
        if (Match("IF"))
        {
            string condition = ParseExpression();
            Expect("THEN");
            output.Append("    if (").Append(condition).AppendLine(") {");
            StringBuilder thenBlock = new();
            EmitBlock(thenBlock, "ELSE", "END");
            output.Append(Indent(thenBlock, 1));
            if (Match("ELSE"))
            {
                output.AppendLine("    } else {");
                StringBuilder elseBlock = new();
                EmitBlock(elseBlock, "END");
                output.Append(Indent(elseBlock, 1));
            }
            Expect("END");
            Expect(";");
            output.AppendLine("    }");
        }
        else if (Match("DO"))
        {
            // DO WHILE condition; becomes a C while loop that re-evaluates the translated
            // condition before each pass.
            if (Match("WHILE"))
            {
                string condition = ParseExpression();
                Expect(";");
                output.Append("    while (").Append(condition).AppendLine(") {");
                StringBuilder body = new();
                EmitBlock(body, "END");
                output.Append(Indent(body, 1));
                Expect("END");
                Expect(";");
                output.AppendLine("    }");
            }
            else if (IsIdentifier() && Peek(1).Text == "=")
            {
                PlmToken name = ExpectIdentifier();
                PlmVariable iterator = GetVariable(name);
                // The check looks only at the C type, so a BOOLEAN scalar, which also maps to
                // int32_t, passes too.
                if (iterator.IsArray || iterator.CType != "int32_t")
                {
                    Error(name, "A range-loop control variable must be a scalar INTEGER.");
                }

                Expect("=");
                string start = ParseExpression();
                Expect("TO");
                string end = ParseExpression();
                // Without BY the step is the literal 1.
                string step = Match("BY") ? ParseExpression() : "1";
                Expect(";");

                int temporary = ++_temporary;
                string limit = $"_plm_limit{temporary}";
                string increment = $"_plm_step{temporary}";
                output.Append("    { int64_t ").Append(limit).Append(" = (int64_t)(").Append(end).Append("); ")
                    .Append("int64_t ").Append(increment).Append(" = (int64_t)(").Append(step).AppendLine(");")
                    .Append("        for (").Append(iterator.Name).Append(" = (int32_t)(").Append(start).Append("); ")
                    .Append(increment).Append(" != 0 && (").Append(increment).Append(" > 0 ? (int64_t)")
                    .Append(iterator.Name).Append(" <= ").Append(limit).Append(" : (int64_t)")
                    .Append(iterator.Name).Append(" >= ").Append(limit).Append("); ")
                    .Append(iterator.Name).Append(" += (int32_t)").Append(increment).AppendLine(") {");
                StringBuilder body = new();
                EmitBlock(body, "END");
                // The body gets two levels because it sits inside both the outer brace block and
                // the for statement.
                output.Append(Indent(body, 2));
                Expect("END");
                Expect(";");
                output.AppendLine("        }").AppendLine("    }");
            }
            else if (Match(";"))
            {
                output.AppendLine("    {");
                StringBuilder body = new();
                EmitBlock(body, "END");
                output.Append(Indent(body, 1));
                Expect("END");
                Expect(";");
                output.AppendLine("    }");
            }
            else
            {
                Error(Current, "Supported DO forms are DO; ... END;, DO WHILE condition; ... END;, and DO variable = start TO limit [BY step]; ... END;.");
            }
        }
        else if (Match("CALL"))
        {
            // The call is emitted right away with the normalized name. Whether that procedure
            // exists is checked in Generate, which uses this token for the error position.
            PlmToken name = ExpectIdentifier();
            string procedure = Normalize(name.Text);
            _pendingCalls.Add(name);
            // CALL P; and CALL P(); are both accepted; any argument is an error.
            if (Match("(") && !Match(")"))
            {
                Error(Current, "Procedure calls in this subset take no arguments.");
            }
            Expect(";");
            output.Append("    ").Append(procedure).AppendLine("();");
        }
        else if (Match("RETURN"))
        {
            // Only a bare RETURN; is allowed.
            if (Current.Text != ";")
            {
                Error(Current, "RETURN values are not supported; procedures return implicitly.");
            }
            Expect(";");
            // Inside the main block this returns 0 from main; inside a procedure it is a void
            // return.
            output.AppendLine(_currentProcedure is null ? "    return 0;" : "    return;");
        }
        else if (Match("PRINT"))
        {
            EmitIo(output, write: true);
        }
        else if (Match("READ"))
        {
            EmitIo(output, write: false);
        }
        else if (IsIdentifier())
        {
            // Assignment has the form name [(index)] := expression;, and '=' is also accepted. The
            // right side is parsed after the operator, so in X = Y = 1; the second '=' is a
            // comparison and X gets 1 or 0.
            PlmToken name = ExpectIdentifier();
            PlmVariable variable = GetVariable(name);
            string index = string.Empty;
            if (Match("("))
            {
                if (!variable.IsArray)
                {
                    Error(name, "Only array variables may be indexed.");
                }
                index = "[" + ParseExpression() + "]";
                Expect(")");
            }
            else if (variable.IsArray)
            {
                Error(name, "An array must be indexed when used as a scalar.");
            }
            if (!Match(":=") && !Match("="))
            {
                Error(Current, "Expected assignment operator ':=' or '='.");
            }
            string expression = ParseExpression();
            Expect(";");
            // The value is cast to the target's C type, so assigning 300 to a BYTE stores 300
            // converted to uint8_t, which is 44.
            output.Append("    ").Append(variable.Name).Append(index).Append(" = (")
                .Append(variable.CType).Append(")(").Append(expression).AppendLine(");");
        }
        else
        {
            Error(Current, $"Unsupported statement starting with '{Current.Text}'.");
        }
    }

    /// <summary>
    /// Handles both PRINT(...) and READ(...) lists. Each item is recorded as a C expression, the
    /// variable read into (if any) and whether it is text. Code is written only after the closing
    /// ');', so the whole list is parsed first.
    /// </summary>
    private void EmitIo(StringBuilder output, bool write)
    {
        Expect("(");
        List<(string Value, PlmVariable? Variable, bool Text)> items = [];
        do
        {
            // READ accepts only variable names: scalars are read as numbers and BYTE arrays as
            // text lines. Other arrays are rejected.
            if (!write)
            {
                PlmToken name = ExpectIdentifier();
                PlmVariable variable = GetVariable(name);
                if (variable.IsArray && variable.CType != "uint8_t")
                {
                    Error(name, "READ targets must be scalar variables or BYTE arrays.");
                }
                items.Add((variable.Name, variable, variable.IsArray));
            }
            else if (Current.Kind == PlmTokenKind.String)
            {
                items.Add((Take().Text, null, true));
            }
            else if (IsIdentifier() && Peek(1).Text is "," or ")" && _variables.TryGetValue(Normalize(Current.Text), out PlmVariable? textVariable)
                     && textVariable.IsArray && textVariable.CType == "uint8_t")
            {
                Take();
                items.Add(("(const char*)" + textVariable.Name, null, true));
            }
            else if (IsIdentifier() && Peek(1).Text is "," or ")" && _variables.TryGetValue(Normalize(Current.Text), out PlmVariable? numericVariable)
                     && !numericVariable.IsArray)
            {
                Take();
                items.Add((numericVariable.Name, numericVariable, false));
            }
            else if (Is("ARG") && Peek(1).Text == "(")
            {
                _position++;
                Expect("(");
                string argument = ParseExpression();
                Expect(")");
                _needsArgs = true;
                items.Add(("rb_args_get((int)(" + argument + "))", null, true));
            }
            else if (Is("BOOLEAN_TEXT") && Peek(1).Text == "(")
            {
                PlmToken name = Take();
                string expression = ParseRuntimeIntrinsic(name);
                items.Add((expression, null, true));
            }
            else
            {
                string expression = ParseExpression();
                items.Add((expression, null, false));
            }
        }
        while (Match(","));
        Expect(")");
        Expect(";");

        // PRINT writes each item in order with no separator and ends with a single newline.
        // Numbers pass through a double, so integers above 2^53 in magnitude are converted to the
        // nearest double before printing.
        if (write)
        {
            _needsStdio = true;
            foreach ((string value, _, bool text) in items)
            {
                if (text)
                {
                    output.Append("    rb_console_write_text(").Append(value).AppendLine(");");
                }
                else
                {
                    output.Append("    rb_console_write_number((double)(").Append(value).AppendLine("));");
                }
            }
            output.AppendLine("    rb_console_newline();");
            return;
        }

        // READ emits one input call per item, in list order.
        _needsStdio = true;
        foreach ((string name, PlmVariable? variable, bool text) in items)
        {
            int temporary = ++_temporary;
            if (text)
            {
                // A text target is read with its full sizeof as the capacity; if the read fails,
                // the buffer becomes an empty string.
                output.Append("    if (!rb_console_read_line((char*)").Append(name).Append(", sizeof ")
                    .Append(name).Append(") ) ").Append(name).AppendLine("[0] = 0;");
            }
            else
            {
                // A numeric target is read into a double temporary and cast to its C type only on
                // success, so a failed read leaves the variable unchanged. Input 3.7 read into an
                // INTEGER stores 3, because the cast truncates toward zero.
                output.Append("    { double _plm_input").Append(temporary)
                    .Append(" = 0.0; if (rb_console_read_number(&_plm_input").Append(temporary)
                    .Append(")) ").Append(name).Append(" = (")
                    .Append(variable!.CType).Append(")_plm_input").Append(temporary).AppendLine("; }");
            }
        }
    }

    /// <summary>
    /// Translates one intrinsic call, whose name token has already been taken, into a C expression
    /// and records the runtime prototype it needs. Text arguments go through ReadTextPointer, byte
    /// input through ReadBytePointer, output buffers through ReadByteBuffer and numbers through
    /// ParseExpression. Each branch consumes its own closing parenthesis.
    /// </summary>
    private string ParseRuntimeIntrinsic(PlmToken name)
    {
        string intrinsic = name.Text.ToUpperInvariant();
        // The HANDLE_ intrinsics differ only in argument count. Every argument is a general
        // expression, and the C name is rb_ plus the lowercased intrinsic name, so
        // HANDLE_SET_II(h, k, v) gives rb_handle_set_ii(plm_h,plm_k,plm_v).
        if (intrinsic.StartsWith("HANDLE_", StringComparison.Ordinal))
        {
            int argumentCount = intrinsic switch
            {
                "HANDLE_CREATE" => 1,
                "HANDLE_COUNT" or "HANDLE_CLEAR" or "HANDLE_DESTROY" => 1,
                "HANDLE_SET_II" => 3,
                "HANDLE_GET_II" or "HANDLE_DELETE_INTEGER" or "HANDLE_HAS_INTEGER" => 2,
                _ => throw Syntax(name, $"Unsupported HandleCore intrinsic '{name.Text}'.")
            };
            Expect("(");
            List<string> arguments = new(argumentCount);
            for (int index = 0; index < argumentCount; index++)
            {
                if (index > 0)
                {
                    Expect(",");
                }
                arguments.Add(ParseExpression());
            }
            Expect(")");
            return $"rb_{intrinsic.ToLowerInvariant()}({string.Join(",", arguments)})";
        }
        // Every other intrinsic opens its parenthesis here, before reading its arguments.
        Expect("(");
        // RANDOM_SEED and RANDOM_RANGE take a first argument, RANDOM_RANGE also takes a second,
        // and the other two take none. All four prototypes are recorded whichever one is used, and
        // the set keeps one copy of each. RANDOM_RANGE(1, 6) becomes
        // rb_random_range((int32_t)(1),(int32_t)(6)).
        if (intrinsic is "RANDOM_SEED" or "RANDOM_UINT32" or "RANDOM_RANGE" or "RANDOM_REAL")
        {
            string seed = intrinsic is "RANDOM_UINT32" or "RANDOM_REAL" ? string.Empty : ParseExpression();
            string upper = string.Empty;
            if (intrinsic == "RANDOM_RANGE")
            {
                Expect(",");
                upper = ParseExpression();
            }
            Expect(")");
            _needsStdint = true;
            string runtimeFunction = intrinsic == "RANDOM_SEED" ? "rb_random_seed"
                : intrinsic == "RANDOM_UINT32" ? "rb_random_u32"
                : intrinsic == "RANDOM_RANGE" ? "rb_random_range" : "rb_random_real";
            _runtimePrototypes.Add("int rb_random_seed(uint64_t);");
            _runtimePrototypes.Add("uint32_t rb_random_u32(void);");
            _runtimePrototypes.Add("int32_t rb_random_range(int32_t,int32_t);");
            _runtimePrototypes.Add("double rb_random_real(void);");
            return intrinsic switch
            {
                "RANDOM_SEED" => runtimeFunction + "((uint64_t)(" + seed + "))",
                "RANDOM_RANGE" => $"{runtimeFunction}((int32_t)({seed}),(int32_t)({upper}))",
                _ => runtimeFunction + "()"
            };
        }
        // The PARSE_ intrinsics take a text and an output variable whose C type must match
        // exactly: int64_t, uint64_t, double, or int32_t for PARSE_BOOLEAN. The call passes the
        // variable's address and yields the runtime function's int result.
        if (intrinsic is "PARSE_INT64" or "PARSE_UINT64" or "PARSE_REAL" or "PARSE_BOOLEAN")
        {
            string text = ReadTextPointer();
            Expect(",");
            PlmToken targetName = ExpectIdentifier();
            PlmVariable target = GetVariable(targetName);
            string expectedType = intrinsic switch
            {
                "PARSE_INT64" => "int64_t",
                "PARSE_UINT64" => "uint64_t",
                "PARSE_REAL" => "double",
                _ => "int32_t"
            };
            if (target.IsArray || target.CType != expectedType)
            {
                Error(targetName, $"{intrinsic} requires a scalar {expectedType} output variable.");
            }
            Expect(")");
            string runtimeFunction = intrinsic switch
            {
                "PARSE_INT64" => "rb_integer_parse_i64",
                "PARSE_UINT64" => "rb_integer_parse_u64",
                "PARSE_REAL" => "rb_float_parse",
                _ => "rb_boolean_parse"
            };
            string prototype = intrinsic switch
            {
                "PARSE_INT64" => "int rb_integer_parse_i64(const char*,int64_t*);",
                "PARSE_UINT64" => "int rb_integer_parse_u64(const char*,uint64_t*);",
                "PARSE_REAL" => "int rb_float_parse(const char*,double*);",
                _ => "int rb_boolean_parse(const char*,int*);"
            };
            _needsStdint |= intrinsic is "PARSE_INT64" or "PARSE_UINT64";
            _runtimePrototypes.Add(prototype);
            return $"{runtimeFunction}({text},&{target.Name})";
        }
        // The FORMAT_ intrinsics take a value, a precision (FORMAT_REAL only), a BYTE array buffer
        // and its capacity.
        if (intrinsic is "FORMAT_INT64" or "FORMAT_UINT64" or "FORMAT_REAL")
        {
            string value = ParseExpression();
            Expect(",");
            string? precision = intrinsic == "FORMAT_REAL" ? ParseExpression() : null;
            if (precision is not null)
            {
                Expect(",");
            }
            string destination = ReadByteBuffer();
            Expect(",");
            string capacity = ParseExpression();
            Expect(")");
            string runtimeFunction = intrinsic switch
            {
                "FORMAT_INT64" => "rb_integer_format_i64",
                "FORMAT_UINT64" => "rb_integer_format_u64",
                _ => "rb_float_format"
            };
            string prototype = intrinsic switch
            {
                "FORMAT_INT64" => "int rb_integer_format_i64(int64_t,char*,size_t);",
                "FORMAT_UINT64" => "int rb_integer_format_u64(uint64_t,char*,size_t);",
                _ => "int rb_float_format(double,int,char*,size_t);"
            };
            _needsStdint |= intrinsic is "FORMAT_INT64" or "FORMAT_UINT64";
            _runtimePrototypes.Add(prototype);
            // Only FORMAT_REAL casts its value; the integer forms pass the expression unchanged
            // and rely on C converting it to the prototype's parameter type.
            return intrinsic == "FORMAT_REAL"
                ? $"{runtimeFunction}((double)({value}),(int)({precision}),{destination},(size_t)({capacity}))"
                : $"{runtimeFunction}({value},{destination},(size_t)({capacity}))";
        }
        // The value is passed to rb_boolean_format as int, and the result is a const char pointer.
        if (intrinsic == "BOOLEAN_TEXT")
        {
            string value = ParseExpression();
            Expect(")");
            _runtimePrototypes.Add("const char *rb_boolean_format(int);");
            return "rb_boolean_format((int)(" + value + "))";
        }
        // Yields rb_string_length's size_t result for a literal, a BOOLEAN_TEXT result or a BYTE
        // array.
        if (intrinsic == "STRING_LENGTH")
        {
            string text = ReadTextPointer();
            Expect(")");
            _runtimePrototypes.Add("size_t rb_string_length(const char*);");
            return "rb_string_length(" + text + ")";
        }
        if (intrinsic == "STRING_UTF8_VALID")
        {
            string text = ReadTextPointer();
            Expect(")");
            _runtimePrototypes.Add("int rb_string_utf8_valid(const char*);");
            return "rb_string_utf8_valid(" + text + ")";
        }
        // The destination buffer and its capacity come first, then one source text for STRING_COPY
        // or two for STRING_CONCAT.
        if (intrinsic is "STRING_COPY" or "STRING_CONCAT")
        {
            string destination = ReadByteBuffer();
            Expect(",");
            string capacity = ParseExpression();
            Expect(",");
            string first = ReadTextPointer();
            string arguments;
            if (intrinsic == "STRING_CONCAT")
            {
                Expect(",");
                string second = ReadTextPointer();
                arguments = first + "," + second;
            }
            else
            {
                arguments = first;
            }
            Expect(")");
            string runtimeFunction = intrinsic == "STRING_COPY" ? "rb_string_copy" : "rb_string_concat";
            string prototype = intrinsic == "STRING_COPY"
                ? "int rb_string_copy(char*,size_t,const char*);"
                : "int rb_string_concat(char*,size_t,const char*,const char*);";
            _runtimePrototypes.Add(prototype);
            return $"{runtimeFunction}({destination},(size_t)({capacity}),{arguments})";
        }
        // These three intrinsics share a two-text argument shape and differ only in the runtime
        // function they call.
        if (intrinsic is "STRING_EQUALS" or "REGEX_MATCH" or "REGEX_SEARCH")
        {
            string left = ReadTextPointer();
            Expect(",");
            string right = ReadTextPointer();
            Expect(")");
            string runtimeFunction = intrinsic switch
            {
                "STRING_EQUALS" => "rb_string_equals",
                "REGEX_MATCH" => "rb_regex_match",
                _ => "rb_regex_search"
            };
            string prototype = intrinsic switch
            {
                "STRING_EQUALS" => "int rb_string_equals(const char*,const char*);",
                "REGEX_MATCH" => "int rb_regex_match(const char*,const char*);",
                _ => "int rb_regex_search(const char*,const char*);"
            };
            _runtimePrototypes.Add(prototype);
            return $"{runtimeFunction}({left},{right})";
        }
        // Takes a path text, a BYTE array buffer and a capacity, passed in that order to the
        // runtime.
        if (intrinsic == "JSON_READ_FILE")
        {
            string path = ReadTextPointer();
            Expect(",");
            string destination = ReadByteBuffer();
            Expect(",");
            string capacity = ParseExpression();
            Expect(")");
            _runtimePrototypes.Add("int rb_json_read_file(const char*,char*,size_t);");
            return $"rb_json_read_file({path},{destination},(size_t)({capacity}))";
        }
        if (intrinsic == "JSON_WRITE_FILE")
        {
            string path = ReadTextPointer();
            Expect(",");
            string json = ReadTextPointer();
            Expect(")");
            _runtimePrototypes.Add("int rb_json_write_file(const char*,const char*);");
            return $"rb_json_write_file({path},{json})";
        }
        if (intrinsic == "JSON_WRITE_STRING_FILE")
        {
            string path = ReadTextPointer();
            Expect(",");
            string key = ReadTextPointer();
            Expect(",");
            string value = ReadTextPointer();
            Expect(")");
            _runtimePrototypes.Add("int rb_json_write_string_file(const char*,const char*,const char*);");
            return $"rb_json_write_string_file({path},{key},{value})";
        }
        if (intrinsic == "JSON_GET_STRING")
        {
            string json = ReadTextPointer();
            Expect(",");
            string key = ReadTextPointer();
            Expect(",");
            string destination = ReadByteBuffer();
            Expect(",");
            string capacity = ParseExpression();
            Expect(")");
            _runtimePrototypes.Add("int rb_json_get_string(const char*,const char*,char*,size_t);");
            return $"rb_json_get_string({json},{key},{destination},(size_t)({capacity}))";
        }
        // These results must work inside expressions, so each call becomes a C comma expression
        // over two file-scope helper globals rather than a set of statements. It resets status and
        // value, calls the runtime, copies the value into the target with a cast and yields the
        // status. The target is assigned whatever the helper value holds after the call, which is
        // 0 if the runtime left it untouched.
        if (intrinsic is "JSON_GET_NUMBER" or "JSON_GET_BOOLEAN")
        {
            string json = ReadTextPointer();
            Expect(",");
            string key = ReadTextPointer();
            Expect(",");
            PlmToken targetName = ExpectIdentifier();
            PlmVariable target = GetVariable(targetName);
            string runtimeFunction = intrinsic == "JSON_GET_NUMBER" ? "rb_json_get_number" : "rb_json_get_boolean";
            string valueType = intrinsic == "JSON_GET_NUMBER" ? "double" : "int";
            // JSON_GET_NUMBER targets may be REAL or int32_t scalars; JSON_GET_BOOLEAN targets may
            // be int32_t or BYTE scalars.
            if (target.IsArray || (intrinsic == "JSON_GET_NUMBER" && target.CType is not "double" and not "int32_t")
                || (intrinsic == "JSON_GET_BOOLEAN" && target.CType is not "int32_t" and not "uint8_t"))
            {
                Error(targetName, intrinsic == "JSON_GET_NUMBER"
                    ? "JSON_GET_NUMBER target must be a scalar REAL or INTEGER."
                    : "JSON_GET_BOOLEAN target must be a scalar INTEGER or BYTE.");
            }
            Expect(")");
            // The shared counter gives each call site its own pair, such as plm_json_value_5 and
            // plm_json_status_5, so two such calls in one expression use separate globals.
            int temporary = ++_temporary;
            string value = "plm_json_value_" + temporary;
            string status = "plm_json_status_" + temporary;
            _runtimeGlobals.Add(valueType + " " + value + ";");
            _runtimeGlobals.Add("int " + status + ";");
            string prototype = intrinsic == "JSON_GET_NUMBER"
                ? "int rb_json_get_number(const char*,const char*,double*);"
                : "int rb_json_get_boolean(const char*,const char*,int*);";
            _runtimePrototypes.Add(prototype);
            return $"(({status} = 0), ({value} = 0), ({status} = {runtimeFunction}({json},{key},&{value})), " +
                $"({target.Name} = ({target.CType}){value}), {status})";
        }
        if (intrinsic == "JSON_ENCODE_STRING")
        {
            string text = ReadTextPointer();
            Expect(",");
            string destination = ReadByteBuffer();
            Expect(",");
            string capacity = ParseExpression();
            Expect(")");
            _runtimePrototypes.Add("int rb_json_encode_string(const char*,char*,size_t);");
            return $"rb_json_encode_string({text},{destination},(size_t)({capacity}))";
        }
        // The hash intrinsics take a byte input, its length, a BYTE output buffer and that
        // buffer's capacity.
        if (intrinsic is "CRYPTO_SHA1" or "CRYPTO_SHA224" or "CRYPTO_SHA256")
        {
            string input = ReadBytePointer();
            Expect(",");
            string inputLength = ParseExpression();
            Expect(",");
            string destination = ReadByteBuffer();
            Expect(",");
            string capacity = ParseExpression();
            Expect(")");
            string runtimeFunction = intrinsic switch
            {
                "CRYPTO_SHA1" => "rb_crypto_sha1",
                "CRYPTO_SHA224" => "rb_crypto_sha224",
                _ => "rb_crypto_sha256"
            };
            _runtimePrototypes.Add("int " + runtimeFunction + "(const unsigned char*,size_t,char*,size_t);");
            return $"{runtimeFunction}({input},(size_t)({inputLength}),{destination},(size_t)({capacity}))";
        }
        // The encoders use the same argument shape as the hashes: bytes, length, BYTE output
        // buffer and capacity.
        if (intrinsic == "CRYPTO_BASE64_ENCODE" || intrinsic == "CRYPTO_HEX_ENCODE")
        {
            string input = ReadBytePointer();
            Expect(",");
            string inputLength = ParseExpression();
            Expect(",");
            string destination = ReadByteBuffer();
            Expect(",");
            string capacity = ParseExpression();
            Expect(")");
            string runtimeFunction = intrinsic == "CRYPTO_BASE64_ENCODE"
                ? "rb_crypto_base64_encode" : "rb_crypto_hex_encode";
            _runtimePrototypes.Add("int " + runtimeFunction + "(const unsigned char*,size_t,char*,size_t);");
            return $"{runtimeFunction}({input},(size_t)({inputLength}),{destination},(size_t)({capacity}))";
        }
        // Decoders report their output length through a size_t helper global, which is then cast
        // into the named INTEGER or ADDRESS variable; the comma expression yields the runtime
        // status. The destination is recast to unsigned char pointer because ReadByteBuffer yields
        // a char pointer.
        if (intrinsic == "CRYPTO_BASE64_DECODE" || intrinsic == "CRYPTO_HEX_DECODE")
        {
            string text = ReadTextPointer();
            Expect(",");
            string destination = ReadByteBuffer();
            Expect(",");
            string capacity = ParseExpression();
            Expect(",");
            PlmToken targetName = ExpectIdentifier();
            PlmVariable target = GetVariable(targetName);
            if (target.IsArray || target.CType is not "int32_t" and not "uintptr_t")
            {
                Error(targetName, "Decode output-length target must be a scalar INTEGER or ADDRESS.");
            }
            Expect(")");
            int temporary = ++_temporary;
            string length = "plm_crypto_size_" + temporary;
            string status = "plm_crypto_status_" + temporary;
            _runtimeGlobals.Add("size_t " + length + ";");
            _runtimeGlobals.Add("int " + status + ";");
            string runtimeFunction = intrinsic == "CRYPTO_BASE64_DECODE"
                ? "rb_crypto_base64_decode" : "rb_crypto_hex_decode";
            _runtimePrototypes.Add("int " + runtimeFunction + "(const char*,unsigned char*,size_t,size_t*);");
            return $"(({length} = 0), ({status} = {runtimeFunction}({text},(unsigned char*)({destination}),(size_t)({capacity}),&{length})), " +
                $"({target.Name} = ({target.CType}){length}), {status})";
        }
        // CRC32 returns uint32_t, so it needs stdint.h even when no variable is declared.
        if (intrinsic == "CRYPTO_CRC32")
        {
            string input = ReadBytePointer();
            Expect(",");
            string inputLength = ParseExpression();
            Expect(")");
            _needsStdint = true;
            _runtimePrototypes.Add("uint32_t rb_crypto_crc32(const unsigned char*,size_t);");
            return $"rb_crypto_crc32({input},(size_t)({inputLength}))";
        }
        // IsRuntimeIntrinsic accepts any name with a JSON_ or CRYPTO_ prefix, so unknown names
        // with those prefixes end here.
        throw Syntax(name, $"Unsupported JSON/Crypto intrinsic '{name.Text}'.");
    }

    /// <summary>
    /// Accepts a string literal, a nested BOOLEAN_TEXT call or a BYTE array, and yields an
    /// expression usable as a const char pointer. An undeclared identifier fails in GetVariable,
    /// and any other variable fails the array check.
    /// </summary>
    private string ReadTextPointer()
    {
        if (Current.Kind == PlmTokenKind.String)
        {
            return Take().Text;
        }
        if (Is("BOOLEAN_TEXT") && Peek(1).Text == "(")
        {
            return ParseRuntimeIntrinsic(Take());
        }
        PlmToken name = ExpectIdentifier();
        PlmVariable variable = GetVariable(name);
        if (!variable.IsArray || variable.CType != "uint8_t")
        {
            Error(name, "Text arguments must be string literals or BYTE arrays.");
        }
        return "(const char*)" + variable.Name;
    }

    /// <summary>
    /// Works like ReadTextPointer but for binary input: it has no BOOLEAN_TEXT form and casts to
    /// const unsigned char pointer, so a literal such as "abc" can be hashed directly.
    /// </summary>
    private string ReadBytePointer()
    {
        if (Current.Kind == PlmTokenKind.String)
        {
            return "(const unsigned char*)" + Take().Text;
        }
        PlmToken name = ExpectIdentifier();
        PlmVariable variable = GetVariable(name);
        if (!variable.IsArray || variable.CType != "uint8_t")
        {
            Error(name, "Byte input arguments must be BYTE arrays or string literals.");
        }
        return "(const unsigned char*)" + variable.Name;
    }

    /// <summary>
    /// Output buffers cannot be literals; only declared BYTE arrays are accepted, and they are
    /// passed as char pointers.
    /// </summary>
    private string ReadByteBuffer()
    {
        PlmToken name = ExpectIdentifier();
        PlmVariable variable = GetVariable(name);
        if (!variable.IsArray || variable.CType != "uint8_t")
        {
            Error(name, "Output buffers must be declared BYTE arrays.");
        }
        return "(char*)" + variable.Name;
    }

    /// <summary>
    /// Runs before variable lookup in ParseExpression, so a declared variable whose name matches an
    /// intrinsic cannot be read in an expression.
    /// </summary>
    private static bool IsRuntimeIntrinsic(string name)
    {
        return name.StartsWith("JSON_", StringComparison.OrdinalIgnoreCase)
            || name.StartsWith("CRYPTO_", StringComparison.OrdinalIgnoreCase)
            || name.ToUpperInvariant() is "HANDLE_CREATE" or "HANDLE_COUNT" or "HANDLE_CLEAR" or "HANDLE_DESTROY"
            or "HANDLE_SET_II" or "HANDLE_GET_II" or "HANDLE_DELETE_INTEGER" or "HANDLE_HAS_INTEGER"
            or "PARSE_INT64" or "PARSE_UINT64" or "PARSE_REAL" or "PARSE_BOOLEAN"
            or "FORMAT_INT64" or "FORMAT_UINT64" or "FORMAT_REAL" or "BOOLEAN_TEXT" or "STRING_LENGTH"
            or "STRING_COPY" or "STRING_CONCAT" or "STRING_EQUALS" or "STRING_UTF8_VALID"
            or "REGEX_MATCH" or "REGEX_SEARCH" or "RANDOM_SEED" or "RANDOM_UINT32" or "RANDOM_RANGE"
            or "RANDOM_REAL";
    }

    /// <summary>
    /// Uses precedence climbing: it parses one primary (literal, parenthesized expression, unary
    /// operator, intrinsic, constant or variable), then folds in binary operators whose precedence
    /// is at least minimumPrecedence. The result is fully parenthesized C text.
    /// </summary>
    private string ParseExpression(int minimumPrecedence = 0)
    {
        string expression;
        PlmToken token = Take();
        if (token.Kind == PlmTokenKind.Number)
        {
            // Number tokens are copied unchanged, so 1.5E3 appears in the C output exactly as
            // written.
            expression = NormalizeNumber(token);
        }
        else if (token.Kind == PlmTokenKind.String)
        {
            Error(token, "String values are accepted only as PRINT literals.");
            return string.Empty;
        }
        else if (token.Text == "(")
        {
            expression = "(" + ParseExpression() + ")";
            Expect(")");
        }
        else if (IsWord(token, "NOT") || token.Text is "+" or "-")
        {
            // NOT parses its operand at level 3, so it covers a comparison but stops before AND
            // and OR: NOT A = B AND C gives (!((plm_a == plm_b)) && plm_c). Unary + and - use
            // level 7, above every binary operator, so -A * B gives (-(plm_a) * plm_b).
            expression = (IsWord(token, "NOT") ? "!" : token.Text) + "(" + ParseExpression(IsWord(token, "NOT") ? 3 : 7) + ")";
        }
        else if (token.Kind == PlmTokenKind.Identifier)
        {
            if (IsRuntimeIntrinsic(token.Text))
            {
                expression = ParseRuntimeIntrinsic(token);
            }
            else if (IsWord(token, "ARG_COUNT"))
            {
                Expect("(");
                Expect(")");
                _needsArgs = true;
                expression = "rb_args_count()";
            }
            else if (IsWord(token, "DATETIME_NOW"))
            {
                Expect("(");
                Expect(")");
                _needsDateTime = true;
                expression = "rb_datetime_now()";
            }
            else if (IsWord(token, "ARG"))
            {
                Error(token, "ARG(index) returns text and is supported as a PRINT item only.");
                return string.Empty;
            }
            else if (IsWord(token, "TRUE"))
            {
                expression = "1";
            }
            else if (IsWord(token, "FALSE"))
            {
                expression = "0";
            }
            else if (IsWord(token, "HANDLE_INTEGER_INTEGER"))
            {
                expression = "4";
            }
            else
            {
                // Any other identifier must be a declared variable. Arrays must be indexed with
                // parentheses, and scalars must not be.
                PlmVariable variable = GetVariable(token);
                if (Match("("))
                {
                    if (!variable.IsArray)
                    {
                        Error(token, "Only array variables may be indexed.");
                    }
                    expression = variable.Name + "[(" + ParseExpression() + ")]";
                    Expect(")");
                }
                else
                {
                    if (variable.IsArray)
                    {
                        Error(token, "An array must be indexed when used as a scalar.");
                    }
                    expression = variable.Name;
                }
            }
        }
        else
        {
            Error(token, $"Expected an expression; found '{token.Text}'.");
            return string.Empty;
        }

        // Right operands are parsed one level higher, which makes operators of equal precedence
        // left-associative: A - B - C becomes ((plm_a - plm_b) - plm_c). Comparisons share level
        // 3, so A < B < C is accepted and compares the 0 or 1 result of the first test with C.
        while (TryOperator(Current, out string op, out int precedence) && precedence >= minimumPrecedence)
        {
            Take();
            string right = ParseExpression(precedence + 1);
            expression = "(" + expression + " " + op + " " + right + ")";
        }
        return expression;
    }

    /// <summary>
    /// Maps a token to its C operator and precedence, from OR at 1 up to * and / at 5. Keywords
    /// match case-insensitively, and '==' and '!=' are aliases of '=' and '&lt;&gt;'. Any other
    /// token yields -1, which ends the operator loop.
    /// </summary>
    private static bool TryOperator(PlmToken token, out string op, out int precedence)
    {
        (op, precedence) = token.Text.ToUpperInvariant() switch
        {
            "OR" => ("||", 1),
            "AND" => ("&&", 2),
            "=" or "==" => ("==", 3),
            "<>" or "!=" => ("!=", 3),
            "<" => ("<", 3),
            "<=" => ("<=", 3),
            ">" => (">", 3),
            ">=" => (">=", 3),
            "+" => ("+", 4),
            "-" => ("-", 4),
            "*" => ("*", 5),
            "/" => ("/", 5),
            _ => (string.Empty, -1)
        };
        return precedence >= 0;
    }

    /// <summary>
    /// Throws instead of returning null, so callers can use the result directly.
    /// </summary>
    private PlmVariable GetVariable(PlmToken token)
    {
        return _variables.TryGetValue(Normalize(token.Text), out PlmVariable? variable)
            ? variable
            : throw Syntax(token, $"Variable '{token.Text}' is not declared.");
    }

    /// <summary>
    /// Lowercases the name, replaces every character outside a-z, 0-9 and '_' with '_', and
    /// prefixes plm_, so MyVar becomes plm_myvar. No C keyword starts with plm_, and the runtime
    /// names use rb_, so translated names cannot clash with either.
    /// </summary>
    private static string Normalize(string name)
    {
        return "plm_" + Regex.Replace(name.ToLowerInvariant(), "[^a-z0-9_]", "_");
    }

    /// <summary>
    /// The lexer only produces digits with an optional fraction and exponent, so the text is
    /// already valid as a C literal.
    /// </summary>
    private static string NormalizeNumber(PlmToken token)
    {
        return token.Text;
    }

    /// <summary>
    /// Re-indents a nested block by four spaces per level. Empty lines are dropped, and a trailing
    /// CR is removed before each line is ended again with AppendLine.
    /// </summary>
    private static string Indent(StringBuilder text, int levels)
    {
        string indent = new(' ', levels * 4);
        StringBuilder indented = new();
        foreach (string line in text.ToString().Split('\n'))
        {
            if (line.Length > 0)
            {
                indented.Append(indent).AppendLine(line.TrimEnd('\r'));
            }
        }
        return indented.ToString();
    }

    /// <summary>
    /// Splits the source into identifiers, numbers, string literals and symbols, skipping
    /// whitespace and both comment forms. Positions are 1-based, and the first unsupported
    /// character, unterminated comment or unterminated string throws immediately.
    /// </summary>
    private static List<PlmToken> Lex(string source)
    {
        List<PlmToken> tokens = [];
        int i = 0, line = 1, column = 1;

        // Advances one character and updates the position: a newline starts the next line at
        // column 1, and a carriage return leaves the column unchanged, so CRLF and LF files report
        // the same columns.
        void Advance(char c)
        {
            i++;
            if (c == '\n')
            {
                line++;
                column = 1;
            }
            else if (c != '\r')
            {
                column++;
            }
        }

        while (i < source.Length)
        {
            char c = source[i];
            if (char.IsWhiteSpace(c))
            {
                Advance(c);
            }
            else if (c == '/' && i + 1 < source.Length && source[i + 1] == '/')
            {
                // A line comment stops before the line break, which the whitespace branch then
                // consumes.
                while (i < source.Length && source[i] is not '\r' and not '\n')
                {
                    Advance(source[i]);
                }
            }
            else if (c == '/' && i + 1 < source.Length && source[i + 1] == '*')
            {
                // The start position is captured before skipping, so an unterminated comment is
                // reported where it opened.
                PlmToken start = new(PlmTokenKind.End, string.Empty, line, column);
                Advance('/');
                Advance('*');
                bool closed = false;
                while (i < source.Length)
                {
                    if (source[i] == '*' && i + 1 < source.Length && source[i + 1] == '/')
                    {
                        Advance('*');
                        Advance('/');
                        closed = true;
                        break;
                    }
                    Advance(source[i]);
                }
                if (!closed)
                {
                    throw Syntax(start, "Unterminated block comment.");
                }
            }
            else
            {
                int tokenLine = line, tokenColumn = column, start = i;
                // Identifiers start with a letter or underscore. Keywords have no token kind of
                // their own; they are recognized later by case-insensitive text comparison.
                if (char.IsLetter(c) || c == '_')
                {
                    Advance(c);
                    while (i < source.Length && (char.IsLetterOrDigit(source[i]) || source[i] == '_'))
                    {
                        Advance(source[i]);
                    }
                    tokens.Add(new PlmToken(PlmTokenKind.Identifier, source[start..i], tokenLine, tokenColumn));
                }
                else if (char.IsDigit(c))
                {
                    Advance(c);
                    // A dot joins the number only when a digit follows it, so 3.14 is one token,
                    // while in 3. the dot is left over and fails as an unsupported character.
                    while (i < source.Length && (char.IsDigit(source[i]) || source[i] == '.'
                                                && i + 1 < source.Length && char.IsDigit(source[i + 1])))
                    {
                        Advance(source[i]);
                    }
                    // An exponent marker is taken together with an optional sign and any digits
                    // that follow.
                    if (i < source.Length && source[i] is 'E' or 'e')
                    {
                        Advance(source[i]);
                        if (i < source.Length && source[i] is '+' or '-')
                        {
                            Advance(source[i]);
                        }
                        while (i < source.Length && char.IsDigit(source[i])) Advance(source[i]);
                    }
                    tokens.Add(new PlmToken(PlmTokenKind.Number, source[start..i], tokenLine, tokenColumn));
                }
                else if (c == '"')
                {
                    Advance(c);
                    bool closed = false;
                    while (i < source.Length)
                    {
                        // A doubled quote inside a literal stands for one quote character and does
                        // not end the literal.
                        if (source[i] == '"')
                        {
                            Advance('"');
                            if (i < source.Length && source[i] == '"')
                            {
                                Advance('"');
                                continue;
                            }
                            closed = true;
                            break;
                        }
                        // A backslash and the character after it are skipped as a pair, so a quote
                        // right after a backslash does not close the literal.
                        if (source[i] == '\\' && i + 1 < source.Length)
                        {
                            Advance(source[i]);
                            Advance(source[i]);
                        }
                        else
                        {
                            Advance(source[i]);
                        }
                    }
                    if (!closed)
                    {
                        throw Syntax(new PlmToken(PlmTokenKind.String, string.Empty, tokenLine, tokenColumn), "Unterminated string literal.");
                    }
                    // The stored text is a ready-made C string literal. Outer quotes are dropped,
                    // doubled quotes become one, then backslashes are doubled and quotes escaped,
                    // in that order so the added escapes are not escaped again. Source "say
                    // ""hi""" becomes the C literal "say \"hi\"", and a source backslash prints
                    // literally instead of acting as a C escape.
                    string literal = source[start..i];
                    tokens.Add(new PlmToken(PlmTokenKind.String,
                        "\"" + literal[1..^1].Replace("\"\"", "\"", StringComparison.Ordinal)
                            .Replace("\\", "\\\\", StringComparison.Ordinal)
                            .Replace("\"", "\\\"", StringComparison.Ordinal) + "\"",
                        tokenLine, tokenColumn));
                }
                else
                {
                    // Two-character operators are tried first, so ':=' is not split into ':' and
                    // '='.
                    string pair = i + 1 < source.Length ? source.Substring(i, 2) : string.Empty;
                    if (pair is ":=" or "<>" or "<=" or ">=" or "==" or "!=")
                    {
                        Advance(source[i]);
                        Advance(source[i]);
                        tokens.Add(new PlmToken(PlmTokenKind.Symbol, pair, tokenLine, tokenColumn));
                    }
                    else if (";:,()[]=+-*/<>".Contains(c, StringComparison.Ordinal))
                    {
                        Advance(c);
                        tokens.Add(new PlmToken(PlmTokenKind.Symbol, c.ToString(), tokenLine, tokenColumn));
                    }
                    else
                    {
                        throw Syntax(new PlmToken(PlmTokenKind.Symbol, c.ToString(), tokenLine, tokenColumn), $"Unsupported character '{c}'.");
                    }
                }
            }
        }
        // The End token carries the final position, so errors at end of input point just after the
        // last character.
        tokens.Add(new PlmToken(PlmTokenKind.End, "<end>", line, column));
        return tokens;
    }

    /// <summary>
    /// Current and Peek clamp to the last token, so looking past the end returns the End token;
    /// Take does not clamp.
    /// </summary>
    private PlmToken Current => _tokens[Math.Min(_position, _tokens.Count - 1)];
    private PlmToken Peek(int offset) => _tokens[Math.Min(_position + offset, _tokens.Count - 1)];
    private PlmToken Take() => _tokens[_position++];
    /// <summary>
    /// Keyword checks compare token text case-insensitively, whatever the token kind.
    /// </summary>
    private bool Is(string value) => Current.Text.Equals(value, StringComparison.OrdinalIgnoreCase);
    private bool IsIdentifier() => Current.Kind == PlmTokenKind.Identifier;
    private static bool IsWord(PlmToken token, string value) => token.Text.Equals(value, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Consumes the current token only when its text matches, so the same method serves for
    /// optional tokens.
    /// </summary>
    private bool Match(string value)
    {
        if (!Is(value))
        {
            return false;
        }
        _position++;
        return true;
    }

    private PlmToken ExpectIdentifier()
    {
        if (!IsIdentifier())
        {
            Error(Current, "Expected an identifier.");
        }
        return Take();
    }

    /// <summary>
    /// Used only for array sizes, which is why its message names them.
    /// </summary>
    private PlmToken ExpectNumber()
    {
        if (Current.Kind != PlmTokenKind.Number)
        {
            Error(Current, "Expected an integer array size.");
        }
        return Take();
    }

    /// <summary>
    /// Skips an optional label after the main block's END without comparing it to anything.
    /// </summary>
    private void MatchIdentifier()
    {
        if (IsIdentifier()) _position++;
    }

    private void Expect(string value)
    {
        if (!Match(value))
        {
            Error(Current, $"Expected '{value}', found '{Current.Text}'.");
        }
    }

    /// <summary>
    /// Error always throws. Code that needs a throw expression, such as a switch arm or a
    /// conditional, calls Syntax directly, because a void method cannot be used there.
    /// </summary>
    private static void Error(PlmToken token, string message)
    {
        throw Syntax(token, message);
    }

    private static LanguageSyntaxException Syntax(PlmToken token, string message)
    {
        // Each diagnostic carries the token's 1-based line and column and the severity text Error.
        return new LanguageSyntaxException(new LanguageDiagnostic(message, token.Line, token.Column, "Error"));
    }
}
