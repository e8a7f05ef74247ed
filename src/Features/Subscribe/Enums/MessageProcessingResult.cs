/*
 * Outcome a message handler reports for one message: complete, abandon or dead-letter.
 */
namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Enums;

public enum MessageProcessingResult
{
    Complete,
    Abandon,
    DeadLetter
}
