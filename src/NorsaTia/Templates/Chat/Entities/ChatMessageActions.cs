namespace NorsaTia.Templates.Chat.Entities;

/// <summary>
/// Const strings are inlined into callers, so changing a value needs dependent code rebuilt.
/// </summary>
public static class ChatMessageActions
{
    /// <summary>
    /// 思考过程
    /// </summary>
    public const string USER_INTENTION = "user_intention";

    /// <summary>
    /// 功能调用
    /// </summary>
    public const string FUNCTION_CALL = "function_call";

    /// <summary>
    /// 知识库检索
    /// </summary>
    public const string KB_REFERENCE = "kb_reference";

    /// <summary>
    /// JavaScript 执行
    /// </summary>
    public const string JS_CODE_INTERPRETER = "js_code_interpreter";
}
