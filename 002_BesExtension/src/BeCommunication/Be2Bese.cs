/*
 * Receives commands from the BE over a ZeroMQ pull socket on a background loop, runs each one
 * through the orchestration communication manager, and hands the result back through Orch2Front.
 * The constructor reads the port from configuration, creates the socket and starts TaskComm.
 * TaskComm connects, then loops until the shared stop token is cancelled, and disposes the socket
 * when it exits. Each message has three frames: request id, numeric command type and data. A
 * failing handler still produces an error reply carrying the same reqId.
 */
using System.Reflection;
using System.Text;
using BesExtension.BeCommunication.Domain;
using BesExtension.OrchCommunication;
using BesExtension.Utils;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NetMQ;
using NetMQ.Sockets;
using Newtonsoft.Json;

namespace BesExtension.BeCommunication;

internal class Be2Bese : IBe2Bese
{
    private readonly ILogger m_logger;
    private readonly int m_beOutPort;
    private readonly PullSocket m_zmqBesExtensionInClient;
    private readonly IOrchCommunicationManager m_orchCommunicationManager;
    /// <summary>
    /// The three frames are reqId, command type and data; this value caps the receive and is
    /// checked again after it.
    /// </summary>
    private static readonly int EXPECTED_FRAME_COUNT = 3;

    public Be2Bese(ILoggerFactory loggerFactory, IConfiguration config, IOrchCommunicationManager orchCommunicationManager)
    {
        m_logger = loggerFactory.CreateLogger("Be2Bese");
        m_orchCommunicationManager = orchCommunicationManager;
        m_beOutPort = config.GetValue<int>(B2bCommon.BE_OUT_PORT_PARAM);

        m_logger.LogInformation($"Recebido parametros: beZmqOutPort[{m_beOutPort}]");

        m_zmqBesExtensionInClient = new PullSocket();
        // The loop starts in the background, so the constructor returns before the socket is
        // connected.
        Task.Factory.StartNew(async () => { await TaskComm(); }, TaskCreationOptions.LongRunning);
    }

    protected async Task TaskComm()
    {
        string zmqConnString = $"{B2bCommon.BE_HOST}:{m_beOutPort}";
        m_zmqBesExtensionInClient.Connect(zmqConnString);
        m_logger.LogInformation($"TaskComm: Conectado no [{zmqConnString}]");

        NetMQMessage msg = new(4);

        // The receive below has a timeout, so the token is checked again even when no messages
        // arrive.
        while (!ServiceCancellationToken.StopCancellationToken.Token.IsCancellationRequested)
        {
            try
            {
                // Returns false after waiting B2bCommon.Ts1Seg with nothing received, and the loop
                // goes round again.
                if (m_zmqBesExtensionInClient.TryReceiveMultipartMessage(B2bCommon.Ts1Seg, ref msg, EXPECTED_FRAME_COUNT))
                {
                    m_logger.LogInformation($"TaskComm: mensage recebida {msg}");

                    // Validar o numero de frames da mensagem
                    if (msg.FrameCount != EXPECTED_FRAME_COUNT)
                    {
                        // Pacote invalido
                        m_logger.LogError($"TaskComm: Recebida mensgem com numero de frames errado [{msg.FrameCount}]. Descartando. msg[{msg}]");
                        // The message is dropped without a reply, so the sender gets no response
                        // for it.
                        continue;
                    }

                    string reqId = msg.Pop().ConvertToString(Encoding.UTF8);
                    // A non-numeric frame throws here, and the outer catch logs it with no reply
                    // sent. Any integer casts to the enum, so "3" becomes Stop and an undefined
                    // value such as "99" reaches default.
                    eBeOrchCommandType cmdType = (eBeOrchCommandType)int.Parse(msg.Pop().ConvertToString(Encoding.UTF8));
                    string data = msg.Pop().ConvertToString(Encoding.UTF8);

                    // Every branch and the catch assign ret, so it is set when logged and sent
                    // below.
                    BeOrch2FrontResponse? ret = null;

                    try
                    {
                        switch (cmdType)
                        {
                            case eBeOrchCommandType.Connect:
                                ret = await m_orchCommunicationManager.Connect(reqId, data);
                                break;

                            case eBeOrchCommandType.Start:
                                ret = await m_orchCommunicationManager.Start(reqId);
                                break;

                            case eBeOrchCommandType.Stop:
                                ret = await m_orchCommunicationManager.Stop(reqId);
                                break;

                            case eBeOrchCommandType.Invoke:
                            // Both commands share SendString, and cmdType is passed along so the
                            // manager can tell them apart.
                            case eBeOrchCommandType.Send:
                                ret = await m_orchCommunicationManager.SendString(reqId, data, cmdType);
                                break;

                            // Answered locally from the running assembly's version, which may be
                            // null.
                            case eBeOrchCommandType.GetVersion:
                                ret = new BeOrch2FrontResponse
                                {
                                    reqId = reqId,
                                    responseCode = MessageResponseCode.BeCommandResponseSuccess,
                                    message = Assembly.GetExecutingAssembly().GetName().Version?.ToString()
                                };
                                break;

                            default:
                                // Also reached for None (0).
                                m_logger.LogError($"TaskComm: Recebida mensgem com tipo desconhecido. Descartando. msgType[{cmdType}] msg[{msg}]");
                                ret = new BeOrch2FrontResponse
                                {
                                    reqId = reqId,
                                    responseCode = MessageResponseCode.BeCommandResponseError,
                                    message = "Invalid command error"
                                };
                                break;
                        }
                    }
                    catch (Exception)
                    {
                        ret = new BeOrch2FrontResponse
                        {
                            reqId = reqId,
                            responseCode = MessageResponseCode.BeCommandResponseError,
                            message = "Invalid command exception"
                        };
                    }

                    m_logger.LogInformation($"TaskComm: reqId[{ret.reqId}] ret.responseCode[{ret.responseCode}] ret.message[{ret.message}]");
                    m_orchCommunicationManager.Orch2Front(ret.reqId, ret.responseCode, ret.message);
                }
            }
            catch (Exception ex)
            {
                // Errors from parsing or from Orch2Front are logged, and the loop continues with
                // the next message.
                m_logger.LogError($"Recebido: ex[{ex}]");
            }
        }

        m_zmqBesExtensionInClient.Dispose();
    }
}
