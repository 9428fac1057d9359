/*
 * Contract for sending a reqId, response code and JSON payload to the BE.
 */
using BesExtension.BeCommunication.Domain;

namespace BesExtension.BeCommunication;

internal interface IBese2Be
{
    public void MessageReceivedFromOrchestration(string reqId, string responseCode, string jsonMsg);
}
