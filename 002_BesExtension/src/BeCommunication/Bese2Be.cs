/*
 * Sends three-frame messages (reqId, response code, JSON payload) to the BE over a ZeroMQ push
 * socket built from the configured in-port. About one second after construction, a background task
 * sends an instance-start event carrying the assembly version. MessageReceivedFromOrchestration
 * forwards responses the same way. Every send locks on the socket because the startup task and
 * callers can send at the same time.
 */
using System.Reflection;
using System.Text;
using System.Text.Json;
using BesExtension.BeCommunication.Domain;
using BesExtension.Utils;
using MessagePack;
using MessagePack.Resolvers;
using Microsoft.AspNetCore.SignalR;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;
using NetMQ;
using NetMQ.Sockets;

namespace BesExtension.BeCommunication;

internal class Bese2Be : IBese2Be
{
    private readonly ILogger m_logger;
    private readonly PushSocket m_zmqBesExtensionOutClient;

    public Bese2Be(ILoggerFactory loggerFactory, IConfiguration config)
    {
        m_logger = loggerFactory.CreateLogger("Bese2Be");
        m_logger.LogInformation("Inicializando BesExtension");

        // Obter as variaveis de configuracoes da aplicacao
        int beZmqInPort = config.GetValue<int>(B2bCommon.BE_IN_PORT_PARAM);

        string zmqConnString = $"{B2bCommon.BE_HOST}:{beZmqInPort}";
        m_zmqBesExtensionOutClient = new PushSocket(zmqConnString);

        m_logger.LogInformation($"Recebido parametros: beZmqInPort[{beZmqInPort}]");

        Task.Factory.StartNew(async () =>
        {
            BeOrch2FrontInstanceStartRunningInfo info = new BeOrch2FrontInstanceStartRunningInfo
            {
                Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString()
            };

            await Task.Delay(1000);

            NetMQMessage msgToTheFront = new(4);
            // An empty reqId because this event answers no request.
            msgToTheFront.Append(string.Empty, Encoding.UTF8);
            // The response code is sent as its integer text, matching how Be2Bese parses command
            // types.
            msgToTheFront.Append(((int)MessageResponseCode.BeEventInstanceStartRunning).ToString(), Encoding.UTF8);
            msgToTheFront.Append(JsonSerializer.Serialize(info), Encoding.UTF8);

            lock (m_zmqBesExtensionOutClient)
            {
                m_zmqBesExtensionOutClient.SendMultipartMessage(msgToTheFront);
            }

            m_logger.LogInformation("Enviado evento BeEventInstanceStartRunning para front!");
        });
    }

    public void MessageReceivedFromOrchestration(string reqId, string responseCode, string jsonMsg)
    {
        NetMQMessage msgToTheFront = new(4);
        // Null reqId or payload become empty frames, so the message keeps three frames;
        // responseCode is not replaced.
        msgToTheFront.Append(reqId ?? string.Empty, Encoding.UTF8);
        msgToTheFront.Append(responseCode, Encoding.UTF8);
        msgToTheFront.Append(jsonMsg ?? string.Empty, Encoding.UTF8);

        lock (m_zmqBesExtensionOutClient)
        {
            m_zmqBesExtensionOutClient.SendMultipartMessage(msgToTheFront);
        }

        m_logger.LogDebug($"MessageReceivedFromOrchestration: END reqId[{reqId}] responseCode[{responseCode}] jsonMsg[{jsonMsg}]");
    }
}
