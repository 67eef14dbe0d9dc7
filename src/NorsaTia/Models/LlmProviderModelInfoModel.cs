/*
 * Extends the provider model entity with default-chat, TTS, STT and embedding flags and the
 * provider name, all marked Write(false).
 */
using NorsaTia.Entities;
using Dapper.Smoothie;

namespace NorsaTia.Models;

public class LlmProviderModelInfoModel : LlmProviderModelInfo
{
    [Write(false)]
    public bool IsDefaultTts { get; set; }

    [Write(false)]
    public bool IsDefaultStt { get; set; }

    [Write(false)]
    public bool IsDefaultEmbedding { get; set; }

    [Write(false)]
    public bool IsDefaultChat { get; set; }

    [Write(false)]
    public string? ProviderName { get; set; }
}
