/*
 * Describes an app template by key and name, with an optional description and the model abilities
 * it lists.
 */
using System.ComponentModel.DataAnnotations;

namespace NorsaTia.Models;

public class AppTemplateModel
{
    public required string Key { get; set; }
    public required string Name { get; set; }

    // 描述
    public string? Description { get; set; }
    public string[] ModelAbilities { get; set; } = [];
}
