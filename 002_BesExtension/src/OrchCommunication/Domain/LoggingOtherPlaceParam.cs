/*
 * Identifies the agent and host of a log entry routed from elsewhere; the Key numbers fix the
 * MessagePack field order.
 */
using MessagePack;
using System;

namespace BesExtension.OrchCommunication.Domain
{
    [MessagePackObject]
    public class LoggingOtherPlaceParam
    {
        [Key(0)]
        public Guid agentId { get; set; }

        [Key(1)]
        public String? hostName { get; set; }
    }
}
