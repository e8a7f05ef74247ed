/*
 * Message body for a publish request: tenant id and PIM product id.
 */
using System;

namespace Jalnotec.Pim.B2B.Subscriber.Features.Publish.Models;

public class PublishProductDto
{
    public Guid TenantId { get; set; }

    public Guid ProductId { get; set; }
}
