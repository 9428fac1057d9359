/*
 * Command result; Be2Bese passes reqId, responseCode and message to Orch2Front.
 */
namespace BesExtension.BeCommunication.Domain;

public class BeOrch2FrontResponse
{
    public string reqId { get; set; }
    public MessageResponseCode responseCode { get; set; }
    public string message { set; get; }
}
