/*
 * Be2Bese casts frame integers here: None 0, Connect 1, through Send 6.
 */
namespace BesExtension.BeCommunication.Domain;

public enum eBeOrchCommandType
{
    None = 0,
    Connect,
    Start,
    Stop,
    Invoke,
    GetVersion,
    Send,
};
