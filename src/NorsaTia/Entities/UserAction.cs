/*
 * A logged user action with its type, optional source, content and time.
 */
namespace NorsaTia.Entities;

public class UserAction
{
    /// <summary>
    /// Sets every field except Id and WorkspaceId, which keep their defaults until assigned
    /// separately; actionSource is null when omitted.
    /// </summary>
    public UserAction(string userId, ActionType actionType, string content, DateTime createdOn, string? actionSource = null)
    {
        UserId = userId;
        ActionType = actionType;
        ActionSource = actionSource;
        Content = content;
        CreatedOn = createdOn;
    }

    public int Id { get; set; }

    public string? WorkspaceId { get; set; }

    public string? UserId { get; set; }

    public ActionType ActionType { get; set; }

    public string? ActionSource { get; set; }

    public string Content { get; set; }

    public DateTime CreatedOn { get; set; }
}
