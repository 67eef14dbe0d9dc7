/*
 * Lowercase keys naming model capabilities, such as chat, embedding, function calling, image
 * recognition and generation, TTS and STT.
 */
namespace NorsaTia;

public static class LlmModelAbilities
{
    public const string CHAT = "chat";
    public const string COMPLICATION = "complication";
    public const string EMBEDDING = "embedding";
    public const string FUNCTION_CALLING = "function-calling";
    public const string IMAGE_RECOGNITION = "image-recognition";
    public const string IMAGE_GENERATION = "image-generation";
    /// <summary>
    /// These two keys name limits of a model rather than features: no system message and no
    /// streaming.
    /// </summary>
    public const string NO_SYSTEM_MESSAGE = "no-system-message";
    public const string NO_STREAM = "no-stream";
    public const string TTS = "tts";
    public const string STT = "stt";
}
