/*
 * Defines the payloads of calls pushed from the orchestrator. The system part holds the request
 * id, whether a return is sent, and the response method name. The call part holds a method name
 * and its parameters, either as JSON text or as an array. The Key numbers fix each field's
 * position in the MessagePack form.
 */
using MessagePack;
using System;

namespace BesExtension.OrchCommunication.Domain
{
    [MessagePackObject]
    public class InverseCallSysParamAndParam
    {
        [Key(0)]
        public InverseCallSysParam? inverseCallSysParam { get; set; }

        [Key(1)]
        public InverseCallParam? inverseCallParam { get; set; }
    }

    [MessagePackObject]
    public class InverseCallSysParam
    {
        [Key(0)]
        public Guid requestId { get; set; }

        /// <summary>
        /// Every new instance starts with this set to true.
        /// </summary>
        [Key(1)]
        public bool sendReturnFromInverseCall { get; set; } = true;

        [Key(2)]
        public string? responseOfMethodName { get; set; }
    }

    [MessagePackObject]
    public class InverseCallParam
    {
        [Key(0)]
        public string? methodName { get; set; }

        [Key(1)]
        public string? paramsJson { get; set; }

        [Key(2)]
        public InverseCallParamFront? @params { get; set; }
    }

    [MessagePackObject]
    public class InverseCallParamFront
    {
        [Key(0)]
        public Object?[]? Params { get; set; }
    }

    /// <summary>
    /// Has no MessagePack tags: the SignalR provider fills only the fields of one message kind and
    /// serializes it to JSON for the front.
    /// </summary>
    public class InverseCallBes2FrontParams
    {
        public String? methodName { get; set; }
        public InverseCallSysParam? sysParam { get; set; }
        public InverseCallParam? param { get; set; }
        public LoggingOtherPlaceParam? loggingOtherPlaceParam { get; set; }
        public String? genericMethodName { get; set; }
        public String? genericParamJson { get; set; }
    }
}
