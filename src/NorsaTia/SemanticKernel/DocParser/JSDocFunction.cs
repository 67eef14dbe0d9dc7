namespace NorsaTia.SemanticKernel.DocParser;

/// <summary>
/// A JavaScript function as its JSDoc comment describes it.
/// </summary>
public class JSDocFunction
{
    /// <summary>
    /// Null when the JSDoc block is not directly above a top-level function declaration.
    /// </summary>
    public string? Name { get; set; }
    public string? Method { get; set; }
    public string? Description { get; set; }
    public string? Code { get; set; }
    public List<JSDocParameter> Parameters { get; set; } = [];
    public JSDocReturn? Returns { get; set; }
    public JSDocParameter? Modules { get; set; }
    public bool IsMcp { get; set; }
    public bool IsApi { get; set; }
}

/// <summary>
/// A <c>@param {type} [name=default] description</c> (or <c>@module</c>) tag.
/// </summary>
public class JSDocParameter
{
    public string? Name { get; set; }
    public string? Type { get; set; }
    public object? Default { get; set; }
    public string? Description { get; set; }
}

/// <summary>
/// A <c>@returns {type} description</c> tag.
/// </summary>
public class JSDocReturn
{
    public string? Type { get; set; }
    public string? Description { get; set; }
}
