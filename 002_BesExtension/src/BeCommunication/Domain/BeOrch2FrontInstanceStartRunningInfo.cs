/*
 * JSON payload of the startup event, holding the running assembly version.
 */
namespace BesExtension.BeCommunication.Domain;

public class BeOrch2FrontInstanceStartRunningInfo
{
    public string Version { get; set; }
}
