/*
 * Carries a key, a message text and a guid as one data object.
 */
using System;

namespace BesExtension.OrchCommunication.Domain
{
    internal class BeSendMessageOrchRequest
    {
        public String key { get; set; }
        public String msg { get; set; }
        public String guid { get; set; }
    }
}
