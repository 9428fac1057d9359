/*
 * Names a method and its optional argument array for one request.
 */
using System;

namespace BesExtension.OrchCommunication.Domain
{
    internal class BeSendMessageOrchRequestParam
    {
        public String methodName { get; set; }
        public object[]? args { get; set; }
    }
}
