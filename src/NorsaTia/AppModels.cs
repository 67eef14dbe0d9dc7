using System;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace NorsaTia;

public class TokenUsage
{
    public int Input { get; set; }
    public int Output { get; set; }

    public int Total => Input + Output;

    public static TokenUsage New(int input, int output)
    {
        return new TokenUsage
        {
            Input = input,
            Output = output
        };
    }
}

public static class SmartApp
{
    public const string SYSTEM_USER = "zalralor";

    /// <summary>
    /// 系统工作空间
    /// </summary>
    public const string SYSTEM_WORKSPACE = "norsatia";

    /// <summary>
    /// 文档嵌入匹配率
    /// </summary>
    public const float EMBEDDINGS_MATCH_RATE = 0.72f;

    public const string APP_ID = "norsatia";

    public static bool IS_DEV
    {
        get
        {
#if DEBUG
            return true;
#else
			return false;
#endif
        }
    }

    public static AgentAppType AppType => AgentAppType.Standard;
    public static string VersionText => AppType switch
    {
        AgentAppType.Standard => $"标准版 {VERSION}",
        AgentAppType.Pro => $"企业版 {VERSION}",
        _ => $"标准版 {VERSION}",
    };

    private static string _version;

    /// <summary>
    /// 版本号
    /// </summary>
    public static string VERSION
    {
        get
        {
            if (!string.IsNullOrWhiteSpace(_version))
            {
                return _version;
            }
            var version = Assembly.GetEntryAssembly()
                ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
                ?.InformationalVersion?.Split('+')
                .FirstOrDefault() ?? "1.0.0";
            _version = version;
            if (string.IsNullOrWhiteSpace(_version))
            {
                return "DEV";
            }
            return _version;
        }
    }

    public static async Task<HostInfo> GetHostInfo()
    {
        var currentProcess = System.Diagnostics.Process.GetCurrentProcess();
        var info = new HostInfo
        {
            OSDescription = System.Runtime.InteropServices.RuntimeInformation.OSDescription,
            OSArchitecture = System.Runtime.InteropServices.RuntimeInformation.OSArchitecture,
            ProcessorArchitecture = System.Runtime.InteropServices.RuntimeInformation.ProcessArchitecture,
            ProcessorCount = Environment.ProcessorCount,
            FrameworkDescription = System.Runtime.InteropServices.RuntimeInformation.FrameworkDescription,
            MachineName = !string.IsNullOrWhiteSpace(Environment.MachineName) ? Environment.MachineName : currentProcess.MachineName,
            MainModuleName = currentProcess.MainModule?.ModuleName,
            MainModuleFileName = currentProcess.MainModule?.FileName,
            ProcessName = currentProcess.ProcessName,
            ProcessId = currentProcess.Id,
            StartTime = currentProcess.StartTime,
            ThreadsCount = currentProcess.Threads.Count,
            TotalProcessorTime = currentProcess.TotalProcessorTime,
            UserProcessorTime = currentProcess.UserProcessorTime,
            PrivilegedProcessorTime = currentProcess.PrivilegedProcessorTime,
            PhysicalMemoryUsage = currentProcess.WorkingSet64,
            PeakPhysicalMemoryUsage = currentProcess.PeakWorkingSet64,
            VirtualMemoryUsage = currentProcess.VirtualMemorySize64,
            PeakVirtualMemoryUsage = currentProcess.PeakVirtualMemorySize64,
            PrivateMemoryUsage = currentProcess.PrivateMemorySize64,
        };
        info.CpuUsage = await GetCpuUsageForProcess();

        return info;
    }

    private static async Task<double> GetCpuUsageForProcess()
    {
        var startTime = DateTime.UtcNow;
        var startCpuUsage = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime;
        await Task.Delay(500);  // 等待 500 毫秒
        var endTime = DateTime.UtcNow;
        var endCpuUsage = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime;
        var cpuUsedMs = (endCpuUsage - startCpuUsage).TotalMilliseconds;
        var totalMsPassed = (endTime - startTime).TotalMilliseconds;
        var cpuUsageTotal = cpuUsedMs / (Environment.ProcessorCount * totalMsPassed);
        return cpuUsageTotal * 100;  // 转换为百分比
    }
}

public record HostInfo
{
    /// <summary> 当前 Host 名称 </summary>
    public string MachineName { get; set; }
    /// <summary> 操作系统描述 </summary>
    public string OSDescription { get; set; }
    /// <summary> 操作系统架构 </summary>
    public System.Runtime.InteropServices.Architecture? OSArchitecture { get; set; }
    /// <summary> 进程架构 </summary>
    public System.Runtime.InteropServices.Architecture? ProcessorArchitecture { get; set; }
    /// <summary> 处理器数量 </summary>
    public int ProcessorCount { get; set; }
    /// <summary> 框架名称 </summary>
    public string FrameworkDescription { get; set; }
    /// <summary> 主模块 </summary>
    public string MainModuleName { get; set; }
    /// <summary> 主模块文件名 </summary>
    public string MainModuleFileName { get; set; }
    /// <summary> 进程名称 </summary>
    public string ProcessName { get; set; }
    /// <summary> 进程ID </summary>
    public int ProcessId { get; set; }
    /// <summary> 进程开始时间 </summary>
    public DateTime StartTime { get; set; }
    /// <summary> 线程数量 </summary>
    public int ThreadsCount { get; set; }
    /// <summary> 进程总处理时间 </summary>
    public TimeSpan TotalProcessorTime { get; set; }
    /// <summary> 进程用户处理时间 </summary>
    public TimeSpan UserProcessorTime { get; set; }
    /// <summary> 进程特权处理时间 </summary>
    public TimeSpan PrivilegedProcessorTime { get; set; }
    /// <summary> 物理内存使用量 </summary>
    public long PhysicalMemoryUsage { get; set; }
    /// <summary> 峰值物理内存使用量 </summary>
    public long PeakPhysicalMemoryUsage { get; set; }
    /// <summary> 虚拟内存使用量 </summary>
    public long VirtualMemoryUsage { get; set; }
    /// <summary> 峰值虚拟内存使用量 </summary>
    public long PeakVirtualMemoryUsage { get; set; }
    /// <summary> 私有内存使用量 </summary>
    public long PrivateMemoryUsage { get; set; }
    /// <summary> CPU 占用率 </summary>
    public double CpuUsage { get; set; }
}

public enum EmbeddingProviderType
{
    OpenAI = 0,
}

public enum AppStatus
{
    [Description("草稿")]
    Draft = 0,

    [Description("已发布")]
    Published = 8,

    [Description("已下架")]
    Offline = -1,
}

public enum ContentGroupType
{
    Private = 0,
    App = 1,
    Public = 10,
}

public enum ActionType
{
    Login = 1,
}

/// <summary>
/// 聊天模式
/// </summary>
public enum AppChatMode
{
    /// <summary>
    /// 文档对话
    /// </summary>
    [Description("chat_model:document_chat")]
    DocumentChat = 0,

    /// <summary>
    /// 模型优先回复
    /// </summary>
    [Description("chat_model:document_first_chat")]
    DocumentFirstChat = 1,

    /// <summary>
    /// 文档问答
    /// </summary>
    [Description("chat_model:document_qa")]
    DocumentQA = 5,

    /// <summary>
    /// 聊天模式
    /// </summary>
    [Description("chat_model:chat")]
    Chat = 10,

    /// <summary>
    /// 手动问答
    /// </summary>
    [Description("chat_model:qa")]
    QA = 15,

    /// <summary>
    /// 文生图
    /// </summary>
    [Description("chat_model:text_to_image")]
    TextToImage = 20,

    /// <summary>
    /// 指定文生图
    /// </summary>
    [Description("chat_model:text_to_image_chat")]
    TextToImageChat = 21,
}

/// <summary>
/// 应用类型
/// </summary>
public enum AgentAppType
{
    /// <summary>
    /// 基础版
    /// </summary>
    [Description("基础版")]
    Standard = 0,

    /// <summary>
    /// 企业版
    /// </summary>
    [Description("企业版")]
    Pro = 1,
}
