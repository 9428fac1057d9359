/*
 * Routes commands between the front and the orchestration side through one selected provider,
 * picked by type from a registry of providers. Connect turns the front's JSON into a
 * ConnectToOrchInfo and hands it to ConnectToOrch, which disconnects any current provider, looks
 * up the requested one and connects it. Start, Stop and SendString then forward to that provider,
 * or return an error response while none is selected. Replies travel the other way through
 * Orch2Front into the IBese2Be instance. Reads and writes of the registry take a lock on the
 * dictionary itself.
 */
using BesExtension.BeCommunication;
using BesExtension.BeCommunication.Domain;
using BesExtension.OrchCommunication.Domain;
using BesExtension.OrchCommunication.Providers;
using Microsoft.Extensions.Logging;
using System.Text.Json;

namespace BesExtension.OrchCommunication
{
    internal class OrchCommunicationManager : IOrchCommunicationManager
    {
        private readonly ILogger _logger;
        private readonly IBese2Be _b2bOut;

        // Orchestration Comunication Provider
        private IOrchCommunicationProvider? _commProvider = null;

        // Comunicação com a orquestração
        private Dictionary<eOrchCommunicationProviderType, IOrchCommunicationProvider> _dicOrchCommProviders;

        public OrchCommunicationManager(ILoggerFactory loggerFactory, IBese2Be b2bOut)
        {
            _logger = loggerFactory.CreateLogger("OrchCommunicationManager");
            _b2bOut = b2bOut;

            // SignalR is the only type registered at construction; the provider receives this
            // manager so it can call back into it.
            _dicOrchCommProviders = new Dictionary<eOrchCommunicationProviderType, IOrchCommunicationProvider>()
            {
                { eOrchCommunicationProviderType.SignalR, new Providers.SignalR.OrchCommProviderSignalR(loggerFactory, this) }
            };
        }

        public async Task<BeOrch2FrontResponse> ConnectToOrch(string reqId, ConnectToOrchInfo coi)
        {
            _logger.LogInformation($"ConnectToOrch: coi[{JsonSerializer.Serialize(coi)}]");

            // Any error from disconnecting the old provider is swallowed, so a reconnect always
            // goes on to the lookup.
            if (_commProvider != null)
            {
                try
                {
                    await _commProvider.Disconnect(reqId);
                }
                catch (Exception)
                {
                }
            }
            _commProvider = null;

            lock (_dicOrchCommProviders)
            {
                // When the type is not registered, TryGetValue writes null here, so later Start,
                // Stop and SendString calls return error responses.
                _dicOrchCommProviders.TryGetValue(coi.OrchCommunicationProviderType, out _commProvider);
            }
            // Providers are stored once and reused, so asking again for the current type
            // disconnects that instance and then connects the same instance again.
            if (_commProvider != null)
            {
                if (coi.ConnectionInfoJson != null)
                {
                    return await _commProvider.Connect(reqId, coi.ConnectionInfoJson);
                }
                else
                {
                    // The provider found above stays selected even though Connect was not called
                    // on it.
                    _logger.LogError($"ConnectToOrch: ConnectionInfoJson null, tipo provider[{coi.OrchCommunicationProviderType}]");
                    return new BeOrch2FrontResponse()
                    {
                        reqId = reqId,
                        responseCode = MessageResponseCode.BeCommandResponseError,
                        message = "ConnectToOrch ConnectionInfoJson null error"
                    };
                }
            }
            else
            {
                _logger.LogError($"ConnectToOrch: Erro ao encontrar OrchCommProvider tipo[{coi.OrchCommunicationProviderType}]");
                return new BeOrch2FrontResponse()
                {
                    reqId = reqId,
                    responseCode = MessageResponseCode.BeCommandResponseError,
                    message = "ConnectToOrch Unknown OrchCommProvider error"
                };
            }
        }

        public async Task<BeOrch2FrontResponse> Start(string reqId)
        {
            if (_commProvider != null)
            {
                return await _commProvider.Start(reqId);
            }
            else
            {
                _logger.LogError($"Start: Erro ao encontrar OrchCommProvider");
                return new BeOrch2FrontResponse()
                {
                    reqId = reqId,
                    responseCode = MessageResponseCode.BeCommandResponseError,
                    message = "Start no OrchCommProvider error"
                };
            }
        }

        public async Task<BeOrch2FrontResponse> Stop(string reqId)
        {
            if (_commProvider != null)
            {
                return await _commProvider.Stop(reqId);
            }
            else
            {
                _logger.LogError($"Stop: Erro ao encontrar OrchCommProvider");
                return new BeOrch2FrontResponse()
                {
                    reqId = reqId,
                    responseCode = MessageResponseCode.BeCommandResponseError,
                    message = "Stop no OrchCommProvider error"
                };
            }
        }

        /// <summary>
        /// The first registration for a type wins; a later one for the same type, including
        /// SignalR, is ignored without any error.
        /// </summary>
        public void RegisterOrchCommProvider(eOrchCommunicationProviderType orchCommunicationProviderType, IOrchCommunicationProvider orchCommunicationProvider)
        {
            lock (_dicOrchCommProviders)
            {
                if (!_dicOrchCommProviders.ContainsKey(orchCommunicationProviderType))
                {
                    _dicOrchCommProviders[orchCommunicationProviderType] = orchCommunicationProvider;
                }
            }
        }

        public async Task<BeOrch2FrontResponse> SendString(string reqId, string data, eBeOrchCommandType commandType)
        {
            if (_commProvider != null)
            {
                return await _commProvider.SendString(reqId, data, commandType);
            }
            else
            {
                _logger.LogError($"SendString: Erro ao encontrar OrchCommProvider");
                return new BeOrch2FrontResponse()
                {
                    reqId = reqId,
                    responseCode = MessageResponseCode.BeCommandResponseError,
                    message = "SendString no OrchCommProvider error"
                };
            }
        }

        /// <summary>
        /// Relays orchestrator replies to the front, sending the response code as its integer
        /// text.
        /// </summary>
        public void Orch2Front(string reqId, MessageResponseCode responseCode, string jsonMsg)
        {
            _logger.LogInformation($"Orch2Front: reqId[{reqId}] responseCode[{responseCode}] jsonMsg[{jsonMsg}]");

            // The response code goes out as its underlying number in decimal text; for example, a
            // member whose value is 3 is sent as "3".
            _b2bOut.MessageReceivedFromOrchestration(
                reqId,
                ((int)responseCode).ToString(),
                jsonMsg);
        }

        /// <summary>
        /// Entry point from the front with JSON connection info; malformed JSON makes Deserialize
        /// throw, while the literal null gives the error response below.
        /// </summary>
        public async Task<BeOrch2FrontResponse> Connect(string reqId, string jsonConnectionInfo)
        {
            _logger.LogInformation($"Connect: reqId[{reqId}] jsonConnectionInfo[{jsonConnectionInfo}]");

            // Malformed JSON throws here instead of returning the error response; only the literal
            // null reaches the check below.
            ConnectToOrchInfo? coi = JsonSerializer.Deserialize<ConnectToOrchInfo>(jsonConnectionInfo);
            if (coi != null)
            {
                return await ConnectToOrch(reqId, coi);
            }
            return new BeOrch2FrontResponse()
            {
                reqId = reqId,
                responseCode = MessageResponseCode.BeCommandResponseError,
                message = "Connect jsonConnectionInfo invalid error"
            };
        }
    }
}
