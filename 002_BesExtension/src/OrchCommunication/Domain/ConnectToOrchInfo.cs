/*
 * Pairs a communication provider type with optional connection settings kept as JSON text.
 */
using System;

namespace BesExtension.OrchCommunication.Domain
{
    internal class ConnectToOrchInfo
    {
        public eOrchCommunicationProviderType OrchCommunicationProviderType { get; set; }
        public String? ConnectionInfoJson { get; set; }
    }
}
