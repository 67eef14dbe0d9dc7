/*
 * Content formats, each tagged with a lowercase Description name.
 */
using System.ComponentModel;

// ReSharper disable once CheckNamespace
namespace NorsaTia;

public enum ContentTypes
{
    [Description("text")]
    Text = 0,

    [Description("markdown")]
    Markdown = 1,

    [Description("html")]
    Html = 2,
}
