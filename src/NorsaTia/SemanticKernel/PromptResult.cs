/*
 * Defines the input and result records for agent prompt generation, along with
 * AgentPromptGenerator, which runs the pipeline. The generator registers the analysis, prompt and
 * beautifier plugins on the kernel it is given. It then calls them by plugin and function name in
 * a fixed order: analyze, then generate the core prompt, then beautify. Each stage's text feeds
 * the next stage's arguments, and all three outputs are returned together. QuickGenerateAsync
 * instead makes a single call to the one-step function.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using System.ComponentModel;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Logging;
using Microsoft.SemanticKernel;
using Microsoft.SemanticKernel.ChatCompletion;

namespace NorsaTia.SemanticKernel;


/// <summary>
/// 智能体生成结果
/// 用于接收AI助手生成的智能体JSON数据
/// </summary>
public record PromptResult(
    [property: Description("生成的智能体提示词")]
    string Prompt
);

/// <summary>
/// 智能体生成输入参数
/// 用于接收用户在前端输入的智能体基础信息
/// </summary>
public record PromptInput(
    [property: Description("智能体名称")]
    string? Name = null,
    
    [property: Description("智能体描述")]
    string? Description = null,
    
    [property: Description("智能体初始提示词")]
    string? InitialPrompt = null,

    [property: Description("生成提示词的语言")]
    PromptLanguage Language = PromptLanguage.Chinese
)
{
    /// <summary>
    /// 验证输入是否有效 - 只需要锚定一个输入项
    /// </summary>
    public bool IsValid => !string.IsNullOrWhiteSpace(Name) || 
                          !string.IsNullOrWhiteSpace(Description) || 
                          !string.IsNullOrWhiteSpace(InitialPrompt);
    
    /// <summary>
    /// 获取输入摘要
    /// </summary>
    public string GetInputSummary()
    {
        // Only non-blank fields are included. For example, Name "Tutor" with the default language
        // gives "名称: Tutor | 语言: Chinese".
        var parts = new List<string>();
        
        if (!string.IsNullOrWhiteSpace(Name))
            parts.Add($"名称: {Name}");
        if (!string.IsNullOrWhiteSpace(Description))
            parts.Add($"描述: {Description}");
        if (!string.IsNullOrWhiteSpace(InitialPrompt))
            parts.Add($"初始提示词: {InitialPrompt}");

        // Language is always appended, so the summary is never empty, even when IsValid is false.
        parts.Add($"语言: {Language}");
        
        return string.Join(" | ", parts);
    }
}

/// <summary>
/// 高级提示词生成结果
/// 包含完整的生成流程结果和中间产物
/// </summary>
public record PromptAdvancedResult(
    [property: Description("原始输入内容")]
    PromptInput Input,
    
    [property: Description("需求分析JSON原始结果")]
    string Analysis,
    
    [property: Description("结构化核心提示词")]
    string CorePrompt,
    
    [property: Description("美化后的最终提示词")]
    string BeautifiedPrompt
);

/// <summary>
/// 智能体提示词生成器
/// 使用Semantic Kernel框架生成高质量的智能体提示词
/// </summary>
public class AgentPromptGenerator
{
    /// <summary>
    /// This kernel is shared with the caller, and the constructor adds plugins to it. Later lookups
    /// by plugin name depend on that registration.
    /// </summary>
    private readonly Kernel _kernel;
    private readonly IChatCompletionService _chatService;
    private readonly ILogger<AgentPromptGenerator> _logger;
    
    public AgentPromptGenerator(Kernel kernel)
    {
        // The logger comes from the kernel's own LoggerFactory, so logging follows whatever the
        // kernel was configured with.
        _logger = kernel.LoggerFactory.CreateLogger<AgentPromptGenerator>();

        // 添加插件到Kernel
        kernel.Plugins.AddFromType<AgentAnalysisPlugin>();
        // AddFromType names each plugin after its class. That is why the lookups below use the
        // strings "AgentAnalysisPlugin", "AgentPromptPlugin" and "AgentBeautifierPlugin".
        kernel.Plugins.AddFromType<AgentPromptPlugin>();
        kernel.Plugins.AddFromType<AgentBeautifierPlugin>();
        
        _kernel = kernel;
        // GetRequiredService throws when the kernel has no IChatCompletionService, so a
        // misconfigured kernel fails at construction.
        _chatService = _kernel.GetRequiredService<IChatCompletionService>();
    }
    
    /// <summary>
    /// 生成智能体提示词
    /// 使用完整的智能体生成流程：分析→核心→美化
    /// </summary>
    public async Task<PromptAdvancedResult> GenerateAgentPromptAsync(PromptInput input)
    {
        
        // Input is rejected only when all three text fields are null or whitespace. Language alone
        // does not make input valid.
        if (!input.IsValid)
        {
            throw new ArgumentException("至少需要提供 Name、Description 或 InitialPrompt 中的一个");
        }
        
        _logger.LogDebug($"🚀 开始分析智能体需求: {input.GetInputSummary()}");
        
        // Enum ToString gives the member name, such as "Chinese". That name is inserted into the
        // prompts as the target language.
        var languageString = input.Language.ToString();

        // 第一步：需求分析
        var analysisResult = await _kernel.Plugins["AgentAnalysisPlugin"]["AnalyzeAgentRequirements"]
            .InvokeAsync(_kernel, new KernelArguments
            {
                ["name"] = input.Name ?? "",
                ["description"] = input.Description ?? "",
                ["initialPrompt"] = input.InitialPrompt ?? "",
                ["language"] = languageString
            });
        
        // The analysis is kept as one string and reused unchanged by both later stages.
        var analysis = analysisResult.ToString();
        _logger.LogDebug("✅ 智能体需求分析完成");
        
        // 第二步：生成核心提示词
        var coreResult = await _kernel.Plugins["AgentPromptPlugin"]["GenerateCorePrompt"]
            .InvokeAsync(_kernel, new KernelArguments
            {
                ["name"] = input.Name ?? "",
                ["description"] = input.Description ?? "",
                ["initialPrompt"] = input.InitialPrompt ?? "",
                ["analysis"] = analysis,
                ["language"] = languageString
            });
        
        // The core prompt depends on the analysis above, so these awaits must stay sequential.
        var corePrompt = coreResult.ToString();
        _logger.LogDebug("✅ 核心提示词生成完成");
        
        // 第三步：美化提示词
        var beautifyResult = await _kernel.Plugins["AgentBeautifierPlugin"]["BeautifyAgentPrompt"]
            .InvokeAsync(_kernel, new KernelArguments
            {
                ["name"] = input.Name ?? "",
                ["description"] = input.Description ?? "",
                ["corePrompt"] = corePrompt,
                ["analysis"] = analysis,
                ["language"] = languageString
            });
        
        // The beautify call also receives the original analysis, not only the core prompt.
        var beautifiedPrompt = beautifyResult.ToString();
        _logger.LogDebug("✅ 智能体提示词美化完成");
        
        // All intermediate outputs are returned alongside the final prompt, so callers can inspect
        // each stage.
        return new PromptAdvancedResult(input, analysis, corePrompt, beautifiedPrompt);
    }
    
    /// <summary>
    /// 快速生成智能体提示词（跳过中间步骤）
    /// </summary>
    public async Task<string> QuickGenerateAsync(PromptInput input)
    {
        // This path does not check IsValid, so input with all fields empty still reaches the
        // model.
        var languageString = input.Language.ToString();
        var result = await _kernel.Plugins["AgentPromptPlugin"]["QuickGenerate"]
            .InvokeAsync(_kernel, new KernelArguments
            {
                ["name"] = input.Name ?? "",
                ["description"] = input.Description ?? "",
                ["initialPrompt"] = input.InitialPrompt ?? "",
                ["language"] = languageString
            });
        
        // The reply text is returned directly, with no intermediate stages attached.
        return result.ToString();
    }
}
