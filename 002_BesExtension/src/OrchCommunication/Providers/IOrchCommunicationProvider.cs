/*
 * Operations that one orchestration transport implements; every one except Disconnect returns a
 * BeOrch2FrontResponse.
 */
using BesExtension.BeCommunication.Domain;

namespace BesExtension.OrchCommunication.Providers;

interface IOrchCommunicationProvider
{
    public Task<BeOrch2FrontResponse> Connect(string reqId, string jsonConnectionInfo);
    public Task<BeOrch2FrontResponse> SendString(string reqId, string data, eBeOrchCommandType commandType);
    public Task Disconnect(string reqId);
    public Task<BeOrch2FrontResponse> Start(string reqId);
    public Task<BeOrch2FrontResponse> Stop(string reqId);
}
