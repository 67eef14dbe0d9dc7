/*
 * Parses a JavaScript plugin as an ES module with Acornima so it can be run as a script and its
 * functions described. Parse records every comment, blanks out each import declaration and turns
 * its specifiers into const bindings over require_ values. GetFunctionsMeta pairs each JSDoc block
 * with the top-level function declaration right below it and reads its tags with the regular
 * expressions at the end. The JsParseContext that Parse returns is the input to both
 * GetFunctionsMeta and GetCodeByName.
 */
using System.Text.RegularExpressions;
using Acornima;
using Acornima.Ast;
using Microsoft.Extensions.Logging;

namespace NorsaTia.SemanticKernel.DocParser;

/// <summary>
/// The parsed source of a JavaScript plugin.
/// </summary>
public class JsParseContext
{
    public required string Code { get; init; }

    /// <summary>The source without its import declarations, to run as a script.</summary>
    public required string ScopeCode { get; init; }

    /// <summary>Script code that binds the imported names from the <c>require_{ModuleName}</c> values.</summary>
    public required string ImportCodeParts { get; init; }

    public bool IsIncludeImportDeclaration => ImportModuleList.Count > 0;

    public required HashSet<(string ModuleName, string ModulePath)> ImportModuleList { get; init; }

    public required Acornima.Ast.Program Program { get; init; }

    public required List<Comment> Comments { get; init; }
}

/// <summary>
/// Reads JavaScript plugins: their JSDoc-commented functions and their import declarations.
/// </summary>
public static partial class JsParser
{
    /// <summary>
    /// Parses the code (throws <see cref="ParseErrorException"/> on a syntax error).
    /// </summary>
    public static JsParseContext Parse(string code, string basePath, ILogger logger)
    {
        var comments = new List<Comment>();
        var program = new Parser(new ParserOptions { OnComment = (in Comment c) => comments.Add(c) }).ParseModule(code);

        var scopeCode = code.ToCharArray();
        var importCode = new List<string>();
        var imports = new HashSet<(string ModuleName, string ModulePath)>();
        foreach (var import in program.Body.OfType<ImportDeclaration>())
        {
            var modulePath = import.Source.Value;
            // The extension and any leading dots and slashes are dropped, and every other non-word
            // character becomes an underscore: ./utils/date-fmt.js gives utils_date_fmt.
            var moduleName = NonIdentifierRegex().Replace(Path.ChangeExtension(modulePath, null).TrimStart('.', '/'), "_");
            imports.Add((moduleName, modulePath));
            // Default imports take .default and namespace imports take the whole object. Named
            // imports destructure by the quoted imported name, so import { a as b } from './x.js'
            // gives const { "a": b } = require_x;.
            foreach (var s in import.Specifiers)
                importCode.Add(s switch
                {
                    ImportDefaultSpecifier => $"const {s.Local.Name} = require_{moduleName}.default;",
                    ImportNamespaceSpecifier => $"const {s.Local.Name} = require_{moduleName};",
                    ImportSpecifier i => $"const {{ \"{(i.Imported as Identifier)?.Name ?? ((StringLiteral)i.Imported).Value}\": {s.Local.Name} }} = require_{moduleName};",
                    _ => ""
                });
            // The declaration is overwritten with spaces rather than removed, so ScopeCode keeps
            // its length and every offset in the parsed tree still points at the same code.
            Array.Fill(scopeCode, ' ', import.Start, import.End - import.Start);
            logger.LogDebug("JS import {ModulePath} as require_{ModuleName} from {BasePath}", modulePath, moduleName, basePath);
        }

        return new JsParseContext
        {
            Code = code, ScopeCode = new string(scopeCode), ImportCodeParts = string.Join("\n", importCode),
            ImportModuleList = imports, Program = program, Comments = comments
        };
    }

    /// <summary>
    /// One entry per JSDoc block (<c>/** */</c>); <see cref="JSDocFunction.Name"/> is null when the block is not
    /// right above a top-level function declaration.
    /// </summary>
    public static JSDocFunction[] GetFunctionsMeta(JsParseContext context)
    {
        return context.Comments
            .Where(c => c.Kind == CommentKind.Block && c.GetContent(context.Code).StartsWith("*"))
            .Select(c =>
            {
                // The match is the first top-level declaration starting after the comment with
                // only whitespace in between. Any other code or comment in between leaves Name and
                // Code null.
                var function = context.Program.Body.OfType<FunctionDeclaration>().FirstOrDefault(f =>
                    f.Start >= c.End && string.IsNullOrWhiteSpace(context.Code[c.End..f.Start]));
                var meta = ParseJSDoc(c.GetContent(context.Code).ToString());
                meta.Name = function?.Id?.Name;
                meta.Code = function == null ? null : context.Code[function.Start..function.End];
                return meta;
            })
            .ToArray();
    }

    /// <summary>
    /// The source of the top-level function declaration of that name.
    /// </summary>
    public static string? GetCodeByName(JsParseContext context, string name)
    {
        var function = context.Program.Body.OfType<FunctionDeclaration>().FirstOrDefault(f => f.Id?.Name == name);
        return function == null ? null : context.Code[function.Start..function.End];
    }

    private static JSDocFunction ParseJSDoc(string comment)
    {
        var meta = new JSDocFunction();
        var description = new List<string>();
        var tags = new List<string>();
        // Lines before the first tag form the description. Every later untagged line is appended
        // to the tag above it, so a tag's text can span lines.
        foreach (var line in comment.Split('\n').Select(l => l.Trim().TrimStart('*').Trim()))
        {
            if (line.StartsWith('@')) tags.Add(line);
            else if (tags.Count > 0) tags[^1] += "\n" + line;
            else description.Add(line);
        }

        foreach (var tag in tags)
        {
            var m = TagRegex().Match(tag);
            var type = NormalizeType(m.Groups["type"].Value);
            var rest = m.Groups["rest"].Value.Trim();
            // Tag names are lower-cased and lose leading underscores, so @_Param counts as a param
            // tag. Unknown tags are ignored.
            switch (m.Groups["tag"].Value.ToLower().TrimStart('_'))
            {
                case "param" or "arg" or "argument":
                    meta.Parameters.Add(ParseParameter(type, rest));
                    break;
                case "module":
                    meta.Modules = ParseParameter(type, rest);
                    break;
                case "return" or "returns":
                    // A return tag without a type defaults to object, and a leading dash is
                    // dropped from its description.
                    meta.Returns = new JSDocReturn { Type = type ?? "object", Description = rest.TrimStart('-').Trim() };
                    break;
                case "description" or "desc":
                    description.Add(rest);
                    break;
                case "method":
                    meta.Method = rest;
                    break;
                case "api":
                    meta.IsApi = true;
                    break;
                case "mcp":
                    meta.IsMcp = true;
                    break;
            }
        }

        meta.Description = string.Join("\n", description).Trim();
        return meta;
    }

    // "[name=default] description" or "name description"
    private static JSDocParameter ParseParameter(string? type, string text)
    {
        // For example, [count=10] how many gives name count, default 10 and description how many.
        // A name without brackets has no default.
        var m = ParameterRegex().Match(text);
        return new JSDocParameter
        {
            Name = m.Groups["name"].Value,
            Type = type,
            Default = m.Groups["default"].Success ? m.Groups["default"].Value.Trim() : null,
            Description = m.Groups["description"].Value.Trim()
        };
    }

    // "Array.<string>" and "Array<string>" give "array.string"
    private static string? NormalizeType(string type)
    {
        // Missing or empty braces give null. Otherwise, for example, Array.<String> becomes
        // array.string.
        return type == "" ? null : ArrayTypeRegex().Replace(type.Trim().ToLower(), "array.$1");
    }

    /// <summary>
    /// Singleline lets rest run across the continuation lines joined onto a tag.
    /// </summary>
    [GeneratedRegex(@"^@(?<tag>\w+)\s*(?:\{(?<type>[^}]*)\})?(?<rest>.*)$", RegexOptions.Singleline)]
    private static partial Regex TagRegex();

    [GeneratedRegex(@"^(?:\[\s*(?<name>[^\]=\s]+)\s*(?:=(?<default>[^\]]*))?\]|(?<name>\S+))(?<description>.*)$", RegexOptions.Singleline)]
    private static partial Regex ParameterRegex();

    [GeneratedRegex(@"^array\.?<(.+)>$")]
    private static partial Regex ArrayTypeRegex();

    [GeneratedRegex(@"\W")]
    private static partial Regex NonIdentifierRegex();
}
