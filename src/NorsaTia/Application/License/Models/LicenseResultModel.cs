/*
 * Holds the license result message type, the limit and attribute records, and extension methods
 * that turn a LicenseCheckResult's string dictionaries into those typed records. GetAttributes
 * reads the Attributes dictionary and prefers an EndOn entry over the result's own ExpirationTime,
 * then computes the time left from whichever it picked. GetFeatures parses each limit from
 * Features as an integer. Missing or non-numeric entries become null rather than errors.
 */
using System.Xml.Serialization;
using NorsaTia.Infrastructure.Extensions;
using EzGrid.License;

namespace NorsaTia.Application.License.Models;

public class LicenseResultModel
{
    public string Message { get; set; }
    public LicenseResultModel(string message)
    {
        Message = message;
    }
}

/// <summary>
/// 许可证的功能中的限制
/// </summary>
public record LicenseFeatures
{
    /// <summary>
    /// 用户人数
    /// </summary>
    public int? UserLimit { get; set; }

    /// <summary>
    /// 应用数量限制
    /// </summary>
    public int? AppLimit { get; set; }

    /// <summary>
    /// 工作空间数量限制
    /// </summary>
    public int? WorkspaceLimit { get; set; }

    /// <summary>
    /// 插件数量限制
    /// </summary>
    public int? PluginLimit { get; set; }

    /// <summary>
    /// 知识数量限制
    /// </summary>
    public int? KnowledgeLimit { get; set; }
}

/// <summary>
/// 许可证属性
/// </summary>
public record LicenseAttributes
{
    /// <summary>
    /// 许可证ID
    /// </summary>
    public string LicId { get; set; }

    /// <summary>
    /// 信息展示页面
    /// </summary>
    public string InfoUrl { get; set; }

    /// <summary>
    /// 许可证管理页面
    /// </summary>
    public string LicUrl { get; set; }

    /// <summary>
    /// 到期时间
    /// </summary>
    public DateTime? ExpirationTime { get; set; }

    /// <summary>
    /// 校验到期剩余时间
    /// </summary>
    public int LicCheckDays { get; set; }

    /// <summary>
    /// 剩余时间
    /// </summary>
    public TimeSpan RemainingPeriod { get; set; } = TimeSpan.Zero;
}

public static class LicenseCheckResultExtensions
{
    /// <summary>
    /// Returns null when the dictionary is null, lacks the key, or holds text that is not an
    /// integer, so "abc" and an absent entry give the same result.
    /// </summary>
    private static int? GetIntValue(this IDictionary<string, string> features, string key)
    {
        if (features is not null && features.ContainsKey(key))
        {
            if (!int.TryParse(features[key], out var v))
            {
                return null;
            }

            return v;
        }

        return null;
    }

    public static LicenseAttributes GetAttributes(this LicenseCheckResult result)
    {
        // A null Attributes dictionary is replaced by an empty one, so each FirstOrDefault below
        // yields a default pair whose Value is null instead of throwing.
        var features = result.Attributes ?? new Dictionary<string, string>();
        var endTime = features.FirstOrDefault(x => x.Key == "EndOn").Value;
        // A non-blank EndOn entry overrides result.ExpirationTime; DateTime.Parse uses the current
        // culture and throws if the text is not a date.
        var expirationTime = endTime.IsNotNullAndWhiteSpace() ? DateTime.Parse(endTime) : result.ExpirationTime;

        // RemainingPeriod turns negative once the expiration has passed, so an expiration one day
        // ago gives about minus one day; with no expiration it stays zero. LicCheckDays falls back
        // to 0 when EndOnCheck is missing or not numeric.
        return new LicenseAttributes
        {
            LicId = features.FirstOrDefault(x => x.Key == "LicId").Value,
            InfoUrl = features.FirstOrDefault(x => x.Key == "InfoUrl").Value,
            LicUrl = features.FirstOrDefault(x => x.Key == "LicUrl").Value,
            ExpirationTime = expirationTime,
            LicCheckDays = features.GetIntValue("EndOnCheck") ?? 0,
            RemainingPeriod = expirationTime.HasValue ? expirationTime.Value.Subtract(DateTime.Now) : TimeSpan.Zero
        };
    }

    /// <summary>
    /// Each limit is null when Features is null, lacks the entry or holds non-integer text; for
    /// example, a UserLimit of "50" gives 50.
    /// </summary>
    public static LicenseFeatures GetFeatures(this LicenseCheckResult result)
    {
        return new LicenseFeatures
        {
            UserLimit = result.Features.GetIntValue("UserLimit"),
            AppLimit = result.Features.GetIntValue("AppLimit"),
            WorkspaceLimit = result.Features.GetIntValue("WorkspaceLimit"),
            PluginLimit = result.Features.GetIntValue("PluginLimit"),
            KnowledgeLimit = result.Features.GetIntValue("KnowledgeLimit"),
        };
    }
}
