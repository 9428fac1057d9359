/*
 * Plain data class with a single settable Version string.
 */
namespace BesExtension.BeCommunication.Domain;

public class BeOrch2FrontResponseConnect
{
    public string Version { get; set; }
}
