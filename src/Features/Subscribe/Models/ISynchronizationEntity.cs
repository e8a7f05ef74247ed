/*
 * Marks synchronized models as carrying a settable Guid Id.
 */
using System;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Subscribe.Models;

public interface ISynchronizationEntity
{
    Guid Id { get; set; }
}
