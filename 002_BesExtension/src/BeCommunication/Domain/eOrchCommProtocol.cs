namespace BesExtension.BeCommunication.Domain;

/// <summary>
/// Wire formats for orchestration traffic; the comments show the path each format takes.
/// </summary>
public enum eOrchCommProtocol
{
    Unknown = 0,
    FrontSrJson,       // Front/BE <-> Signal R <-> BEs
    BesSrMessagePack,  // BE <-> Signal R <-> BEs
    BesSrNsJson,       // BE <-> NetMQ <-> Signal R <-> BEs
    BesSrNsJsonGz64,   // BE <-> NetMQ <-> Signal R <-> BEs Gziped Base 64 encoding 
};
