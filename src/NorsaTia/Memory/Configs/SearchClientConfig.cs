namespace NorsaTia.Memory.Configs;

public class SearchClientConfig
{
    /// <summary>
    /// Partitions returned by a search without a limit, and read by Ask.
    /// </summary>
    public int MaxMatchesCount { get; set; } = 100;

    public int AnswerTokens { get; set; } = 300;

    /// <summary>
    /// What the model answers when the facts don't hold the answer.
    /// </summary>
    public string EmptyAnswer { get; set; } = "INFO NOT FOUND";

    /// <summary>
    /// {1:P1} shows relevance as a percentage with one decimal, e.g. 0.8234 as 82.3%.
    /// </summary>
    public string FactTemplate { get; set; } = "==== [File:{0};Relevance:{1:P1}]:\n{2}\n";

    /// <summary>
    /// Fills the {{$facts}}, {{$notFound}} and {{$input}} placeholders. notFound should match
    /// EmptyAnswer.
    /// </summary>
    public string AnswerPrompt { get; set; } = """
        Facts:
        {{$facts}}
        ======
        Given only the facts above, provide a comprehensive/detailed answer.
        You don't know where the knowledge comes from, just answer.
        If you don't have sufficient information, reply with '{{$notFound}}'.
        Question: {{$input}}
        Answer:
        """;
}
