using NorsaTia.Infrastructure;

namespace NorsaTia;

public interface IUserInfo
{
    /// <summary>
    /// 用户名
    /// </summary>
    string UserId { get; set; }

    /// <summary>
    /// 姓名
    /// </summary>
    string Name { get; set; }

    /// <summary>
    /// 角色
    /// </summary>
    string[] Roles { get; set; }

    /// <summary>
    /// 手机
    /// </summary>
    string Mobile { get; set; }

    /// <summary>
    /// 头像
    /// </summary>
    string Avatar { get; set; }

    /// <summary>
    /// 禁用状态
    /// </summary>
    bool IsDisabled { get; set; }
}

/// <summary>
/// A user as seen inside one workspace. It adds workspace id and name, gender, email and title to
/// the IUserInfo fields, but does not extend that interface.
/// </summary>
public interface IWorkspaceUserInfo
{
    /// <summary>
    /// 用户名
    /// </summary>
    string UserId { get; set; }

    /// <summary>
    /// 工作空间 ID
    /// </summary>
    string WorkspaceId { get; set; }

    /// <summary>
    /// 工作空间
    /// </summary>
    string WorkspaceName { get; set; }

    /// <summary>
    /// 姓名
    /// </summary>
    string Name { get; set; }

    /// <summary>
    /// 性别
    /// </summary>
    GenderType Gender { get; set; }

    /// <summary>
    /// 邮箱
    /// </summary>
    string Email { get; set; }

    /// <summary>
    /// 角色
    /// </summary>
    string[] Roles { get; set; }

    /// <summary>
    /// 手机
    /// </summary>
    string Mobile { get; set; }

    /// <summary>
    /// 职位
    /// </summary>
    string Title { get; set; }

    /// <summary>
    /// 用户头像
    /// </summary>
    string Avatar { get; set; }

    /// <summary>
    /// 禁用状态
    /// </summary>
    bool IsDisabled { get; set; }
}

/// <summary>
/// Role names are plain strings, so renaming a constant changes the value itself, not just the name
/// used in code.
/// </summary>
public static class AppRole
{
    /// <summary>
    /// 工作空间管理员
    /// </summary>
    public const string WORKSPACE_ADMIN = "workspace-admin";

    /// <summary>
    /// 工作空间所有者
    /// </summary>
    public const string WORKSPACE_OWNER = "workspace-owner";

    /// <summary>
    /// 应用管理员
    /// </summary>
    public const string APP_ADMIN = "app-admin";

    /// <summary>
    /// 系统管理员
    /// </summary>
    public const string SYSTEM_ADMIN = "system-admin";
}

/// <summary>
/// Values are set explicitly, so a new chat type needs its own number.
/// </summary>
public enum ChatType
{
    Chat = 0,
    GroupChat = 1,
}
