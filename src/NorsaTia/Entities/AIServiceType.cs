/*
 * Kinds of AI service: text generation is stored as 0 and embedding as 10.
 */
namespace NorsaTia.Entities;

public enum AIServiceType
{
    TextGeneration = 0,
    Embedding = 10
}
