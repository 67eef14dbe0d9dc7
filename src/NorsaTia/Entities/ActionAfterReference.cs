/*
 * What to do after a reference lookup: one enum for a hit, one for a miss.
 */
namespace NorsaTia.Entities;

public enum ActionAfterHitReference
{
    SummarizeWithReference = 0,
    ReturnReference = 1
}

public enum ActionAfterMissReference
{
    AskAI = 0,
    ReturnNull = 1
}
