namespace BesExtension.BeCommunication;

/// <summary>
/// Receives the front's requests; resolving it starts the receive loop.
/// </summary>
internal interface IBe2Bese
{
}
