/*
 * Holds the one-second time span and the local TCP host for the ZeroMQ link, plus the names of its
 * in and out port parameters.
 */
using System;

namespace BesExtension.BeCommunication
{
    /// <summary>
    /// Constants shared by the ZeroMQ communication
    /// </summary>
    internal class B2bCommon
    {
        public static readonly TimeSpan Ts1Seg = TimeSpan.FromMilliseconds(1000);

        public const string BE_OUT_PORT_PARAM = "beZmqOutPort";
        public const string BE_IN_PORT_PARAM = "beZmqInPort";
        public const string BE_HOST = "tcp://127.0.0.1";

    }
}
