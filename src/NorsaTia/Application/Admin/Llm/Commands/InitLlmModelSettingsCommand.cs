/*
 * Request to initialise model settings, answered with a success flag and a message.
 */
namespace NorsaTia.Application.Admin.Llm.Commands;

/// <summary>
/// 初始化模型设置
/// </summary>
public class InitLlmModelSettingsCommand : IRequest<(bool success, string message)>
{
    public bool Clear { get; set; }
}
