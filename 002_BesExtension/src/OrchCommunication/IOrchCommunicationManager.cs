/*
 * Contract that Be2Bese relies on: it calls Connect, Start, Stop or SendString for each incoming
 * command and passes the result to Orch2Front. Transports are added through
 * RegisterOrchCommProvider, keyed by provider type.
 */
using BesExtension.BeCommunication.Domain;
using BesExtension.OrchCommunication.Domain;
using BesExtension.OrchCommunication.Providers;

namespace BesExtension.OrchCommunication;

interface IOrchCommunicationManager
{
    public void Orch2Front(string reqId, MessageResponseCode responseCode, string jsonMsg);
    public Task<BeOrch2FrontResponse> SendString(string reqId, string data, eBeOrchCommandType commandType);

    public void RegisterOrchCommProvider(eOrchCommunicationProviderType orchCommunicationProviderType, IOrchCommunicationProvider orchCommunicationProvider);
    public Task<BeOrch2FrontResponse> Connect(string reqId, string jsonConnectionInfo);
    public Task<BeOrch2FrontResponse> Start(string reqId);
    public Task<BeOrch2FrontResponse> Stop(string reqId);
}
