/*
 * Keys for the default LLM settings: the provider and the default chat, embedding, TTS and STT
 * models.
 */
using NorsaTia.Models;

namespace NorsaTia.Entities;

public enum LlmConfigType
{
    Llm_DefaultProvider = 0,
    Llm_DefaultChatModel = 1,
    Llm_DefaultEmbeddingModel = 2,
    Llm_DefaultTtsModel = 3,
    Llm_DefaultSttModel = 4
}
