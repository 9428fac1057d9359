/*
 * Links the extension to an orchestration SignalR hub and relays traffic both ways. Connect builds
 * a hub connection from JSON settings and registers handlers for four hub messages and three
 * connection events. Start then opens the connection with retries, SendString pushes text to the
 * hub, and Stop and Disconnect close and release it. Incoming messages and connection events go to
 * the shared communication manager's Orch2Front, with inbound calls wrapped as camel-case JSON.
 * The connection and the last settings live in fields, so a Connect without settings reuses the
 * previous ones.
 */
using BesExtension.BeCommunication;
using BesExtension.BeCommunication.Domain;
using BesExtension.OrchCommunication.Domain;
using MessagePack;
using Microsoft.AspNetCore.SignalR;
using Microsoft.AspNetCore.SignalR.Client;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.VisualBasic;
using NetMQ;
using NetMQ.Sockets;
using Newtonsoft.Json;
using System;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using JsonSerializer = System.Text.Json.JsonSerializer;

namespace BesExtension.OrchCommunication.Providers.SignalR
{
    internal class OrchCommProviderSignalR : IOrchCommunicationProvider
    {
        /// <summary>
        /// Names of the hub messages handled in Connect; three of them are also written as
        /// methodName into the JSON passed to the front.
        /// </summary>
        static readonly String INVERSE_CALL = "InverseCall";
        static readonly String ORCH_2_FRONT_SEND_STRING = "Orch2FrontSendString";
        static readonly String LOGGING_OTHER_PLACE = "LoggingOtherPlace";
        static readonly String INVERSE_GENERIC_CALL = "InverseGenericCall";
        /// <summary>
        /// Gzip output is sent only when compressed bytes divided by original bytes fall below this
        /// value; for example, 1000 bytes compressing to 950 gives 0.95, so the plain text is sent
        /// instead.
        /// </summary>
        static readonly float MIN_COMPRESSED_RATIO = 0.9f;

        /// <summary>
        /// Used for the JSON sent to the front: null fields are dropped, so each message carries
        /// only the fields of its kind, and names become camel case (Params becomes params).
        /// </summary>
        static readonly JsonSerializerOptions JSON_SERIALIZER_OPTIONS = new JsonSerializerOptions
        {
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DictionaryKeyPolicy = JsonNamingPolicy.CamelCase,
            NumberHandling = JsonNumberHandling.AllowReadingFromString,
        };

        private readonly ILogger m_logger;
        private readonly IOrchCommunicationManager m_orchCommunicationManager;
        /// <summary>
        /// Null until Connect builds it and again after Disconnect; SendString, Start and Stop
        /// check it before use.
        /// </summary>
        private HubConnection? m_hubConnection = null;

        /// <summary>
        /// Kept across calls, so a later Connect with null settings reuses the last ones.
        /// </summary>
        private OrchCommSignalRConfigInfo? m_config;

        public OrchCommProviderSignalR(ILoggerFactory loggerFactory, IOrchCommunicationManager orchCommunicationManager)
        {
            m_logger = loggerFactory.CreateLogger("OrchCommProviderSignalR");
            m_orchCommunicationManager = orchCommunicationManager;
        }

        /// <summary>
        /// Only builds and wires the connection; nothing is opened until Start. On success the
        /// message holds JSON with the assembly version; a missing Url or a thrown exception leaves
        /// the error code set.
        /// </summary>
        public async Task<BeOrch2FrontResponse> Connect(String reqId, String jsonConnectionInfo)
        {
            BeOrch2FrontResponse retResponse = new BeOrch2FrontResponse()
            {
                reqId = reqId,
                responseCode = MessageResponseCode.BeCommandResponseError,
                message = "Connect unknown error"
            };

            m_logger.LogInformation($"Connect: reqId[{reqId}] jsonConnectionInfo[{jsonConnectionInfo}]");

            try
            {
                // Stops and disposes any earlier connection first, so its handlers stop feeding
                // Orch2Front before the new connection replaces it.
                await Disconnect(reqId);

                if (jsonConnectionInfo != null)
                {
                    m_config = JsonConvert.DeserializeObject<OrchCommSignalRConfigInfo>(jsonConnectionInfo);
                }

                // With null settings and no earlier config, or with JSON that has no Url, the else
                // branch reports an invalid config.
                if (m_config?.Url != null)
                {
                    var connectionBuilder = new HubConnectionBuilder()
                                .WithUrl(m_config.Url)
                                .WithAutomaticReconnect(new RetryPolicyLoop());

                    // Only this protocol switches the hub to MessagePack with the configured
                    // compression; any other value keeps the client's default JSON protocol.
                    if (m_config.Protocol == eOrchCommProtocol.BesSrMessagePack)
                    {
                        connectionBuilder = connectionBuilder.AddMessagePackProtocol(options =>
                        {
                            options.SerializerOptions = MessagePackSerializerOptions.Standard.WithCompression(m_config.MessagePackCompression);
                        });

                        m_logger.LogInformation($"Connect: reqId[{reqId}] adicionado MessagePackProtocol");
                    }

                    m_hubConnection = connectionBuilder.Build();

                    // Each handler's parameter types must match what the hub sends under that
                    // message name, or the payload cannot be bound.
                    m_hubConnection.On(ORCH_2_FRONT_SEND_STRING, (string requestId, Orchestration.Model.SendStringData data) =>
                    {
                        return On_Orch2FrontSendString(requestId, data);
                    });

                    m_hubConnection.On(INVERSE_CALL, (InverseCallSysParam inverseCallSysParam, InverseCallParam inverseCallParam) =>
                    {
                        return On_InverseCall(inverseCallSysParam, inverseCallParam);
                    });

                    m_hubConnection.On(LOGGING_OTHER_PLACE, (LoggingOtherPlaceParam loggingOtherPlaceParam) =>
                    {
                        return On_LoggingOtherPlace(loggingOtherPlaceParam);
                    });

                    m_hubConnection.On(INVERSE_GENERIC_CALL, (String genericMethodName, String genericParamJson) =>
                    {
                        return On_InverseGenericCall(genericMethodName, genericParamJson);
                    });

                    // Connection events go to the front with an empty request id. The message is
                    // the new connection id, or the exception message, or empty when there is
                    // none.
                    m_hubConnection.Reconnected += (string connectionId) =>
                    {
                        m_orchCommunicationManager.Orch2Front(String.Empty, MessageResponseCode.BeEventConnReconnected, connectionId);

                        m_logger.LogWarning($"**** m_hubConnection.Reconnected **** connectionId[{connectionId}]");

                        return Task.CompletedTask;
                    };

                    m_hubConnection.Reconnecting += (Exception exception) =>
                    {
                        m_orchCommunicationManager.Orch2Front(String.Empty, MessageResponseCode.BeEventConnReconnecting, (exception != null && exception.Message != null) ? exception.Message : String.Empty);

                        m_logger.LogWarning($"**** m_hubConnection.Reconnecting **** exception[{exception}]");

                        return Task.CompletedTask;
                    };

                    m_hubConnection.Closed += (Exception exception) =>
                    {
                        m_orchCommunicationManager.Orch2Front(String.Empty, MessageResponseCode.BeEventConnClosed, (exception != null && exception.Message != null) ? exception.Message : String.Empty);

                        m_logger.LogWarning($"**** m_hubConnection.Closed **** exception[{exception}]");

                        return Task.CompletedTask;
                    };

                    var responseConnect = new BeOrch2FrontResponseConnect()
                    {
                        Version = Assembly.GetExecutingAssembly().GetName().Version?.ToString(),
                    };

                    retResponse.responseCode = MessageResponseCode.BeCommandResponseSuccess;
                    retResponse.message = JsonSerializer.Serialize(responseConnect);

                    m_logger.LogInformation($"Connect: conectado ao SignalR Protocol[{m_config.Protocol}] MessagePackCompression[{m_config.MessagePackCompression}]");
                }
                else
                {
                    m_logger.LogError($"Connect: Config invalido jsonConnectionInfo[{jsonConnectionInfo}]");

                    retResponse.message = "Connect Invalid config";
                }
            }
            catch (Exception ex)
            {
                m_logger.LogError($"Connect: jsonConnectionInfo[{jsonConnectionInfo}] ex[{ex}]");

                retResponse.message = "Connect exception error";
            }

            return retResponse;
        }

        /// <summary>
        /// Wraps the received log-routing parameters in the front envelope with methodName set; the
        /// other envelope fields stay null and are left out of the JSON.
        /// </summary>
        private bool On_LoggingOtherPlace(LoggingOtherPlaceParam loggingOtherPlaceParam)
        {
            var o2fParams = new InverseCallBes2FrontParams()
            {
                methodName = LOGGING_OTHER_PLACE,
                loggingOtherPlaceParam = loggingOtherPlaceParam
            };

            m_orchCommunicationManager.Orch2Front(
                String.Empty,
                MessageResponseCode.OrchestrationCommMessageReceiverSuccess,
                JsonSerializer.Serialize(o2fParams, JSON_SERIALIZER_OPTIONS));

            m_logger.LogDebug($"LoggingOtherPlace: recebida mensagem");

            return true; // Segundo a doc tem que retornar bool
        }

        /// <summary>
        /// Passes the generic method name and its JSON text through unchanged; the text is not
        /// parsed here, so it reaches the front as a string field.
        /// </summary>
        private bool On_InverseGenericCall(String genericMethodName, String genericParamJson)
        {
            var o2fParams = new InverseCallBes2FrontParams()
            {
                methodName = INVERSE_GENERIC_CALL,
                genericMethodName = genericMethodName,
                genericParamJson = genericParamJson,
            };

            m_orchCommunicationManager.Orch2Front(
                String.Empty,
                MessageResponseCode.OrchestrationCommMessageReceiverSuccess,
                JsonSerializer.Serialize(o2fParams, JSON_SERIALIZER_OPTIONS));

            m_logger.LogDebug($"On_InverseGenericCall: recebida e enviada para front mensagem genericMethodName[{genericMethodName}]");

            return true; // Segundo a doc tem que retornar bool
        }

        /// <summary>
        /// Forwards hub text to the front under the hub's request id. The text is unzipped first
        /// when it arrives gzipped in DataGzip; Data is used only when DataGzip is null.
        /// </summary>
        private bool On_Orch2FrontSendString(String requestId, Orchestration.Model.SendStringData data)
        {
            String senString;

            if (data.DataGzip != null)
            {
                DateTime iniTime = DateTime.UtcNow;
                using (var msGzip = new MemoryStream(data.DataGzip))
                {
                    using (var msUnzip = new MemoryStream())
                    {
                        // leaveOpen is true, so msGzip is closed by its own using block rather
                        // than by the GZipStream.
                        GzipDecompress(msGzip, msUnzip, true);
                        senString = Encoding.UTF8.GetString(msUnzip.ToArray());

                        // The logged ratio is compressed size over unzipped size; for example, 300
                        // gzip bytes from 1200 unzipped bytes give 0.25.
                        float ratio = ((float)data.DataGzip.Length) / msUnzip.Length;
                        m_logger.LogDebug($"IN#  getBesSrNsJsonGz64 SLen[{senString.Length}] GzRatio[{ratio:0.##}] duracao[{(long)(DateTime.UtcNow - iniTime).TotalMilliseconds}]ms On_Orch2FrontSendString");
                    }
                }

                m_orchCommunicationManager.Orch2Front(
                    requestId.ToString(),
                    MessageResponseCode.OrchestrationCommMessageReceiverSuccess,
                    senString);
            }
            else
            {
                senString = data.Data;
                m_logger.LogDebug($"IN#  getBesSrMessagePack SLen[{senString.Length}] On_Orch2FrontSendString");

                m_orchCommunicationManager.Orch2Front(
                    requestId.ToString(),
                    MessageResponseCode.OrchestrationCommMessageReceiverSuccess,
                    senString);
            }

            m_logger.LogInformation($"On_Orch2FrontSendString: recebido e enviando para front reqId[{requestId}] data[{senString}]");

            return true;
        }

        /// <summary>
        /// When paramsJson is set and no parameter array exists yet, turns the JSON text into the
        /// array and clears the text, so the front gets only params. If an array is already
        /// present, the JSON text is kept as it is.
        /// </summary>
        private bool On_InverseCall(InverseCallSysParam inverseCallSysParam, InverseCallParam inverseCallParam)
        {
            if (inverseCallParam.paramsJson != null)
            {
                if (inverseCallParam.@params == null || inverseCallParam.@params.Params == null)
                {
                    if (inverseCallParam.@params == null)
                    {
                        inverseCallParam.@params = new InverseCallParamFront();
                    }
                    // Deserializing to object[] leaves each element as a JsonElement, which
                    // serializes back to the same JSON; for example, paramsJson [1,"a"] becomes
                    // params [1,"a"].
                    inverseCallParam.@params.Params = JsonSerializer.Deserialize<object[]>(inverseCallParam.paramsJson);

                    inverseCallParam.paramsJson = null;
                }
            }

            var o2fParams = new InverseCallBes2FrontParams()
            {
                methodName = INVERSE_CALL,
                sysParam = inverseCallSysParam,
                param = inverseCallParam
            };

            String serializedToSend = JsonSerializer.Serialize(o2fParams, JSON_SERIALIZER_OPTIONS);

            m_logger.LogDebug($"On_InverseCall: enviando para front reqId[{inverseCallSysParam?.requestId}] serializedToSend[{serializedToSend}]");

            // The request id, as text, lets the front match this call; when there is no system
            // part, null is passed.
            m_orchCommunicationManager.Orch2Front(
                        (inverseCallSysParam != null) ? inverseCallSysParam.requestId.ToString() : null,
                        MessageResponseCode.OrchestrationCommMessageReceiverSuccess,
                        serializedToSend);

            return true;
        }

        /// <summary>
        /// Copies the whole decompressed content into decompressedOut; leaveOpen decides whether
        /// streamGzippedIn is closed when the GZipStream is disposed.
        /// </summary>
        public static void GzipDecompress(Stream streamGzippedIn, Stream decompressedOut, bool leaveOpen)
        {
            using (var unZipStream = new GZipStream(streamGzippedIn, CompressionMode.Decompress, leaveOpen))
            {
                unZipStream.CopyTo(decompressedOut);
            }
        }

        /// <summary>
        /// Needs a built, Connected hub connection and non-null data. Each failing check gives its
        /// own error message, and nothing is sent.
        /// </summary>
        public async Task<BeOrch2FrontResponse> SendString(String reqId, String data, eBeOrchCommandType commandType)
        {
            BeOrch2FrontResponse retResponse = new BeOrch2FrontResponse()
            {
                reqId = reqId,
                responseCode = MessageResponseCode.BeCommandResponseError,
                message = "Start unknown error"
            };

            if (m_hubConnection != null && data != null)
            {
                if (m_hubConnection.State == HubConnectionState.Connected)
                {
                    Orchestration.Model.SendStringData p = new Orchestration.Model.SendStringData
                    {
                        Data = data,
                    };

                    // Compression is tried only for this protocol with a positive threshold, which
                    // is compared with the character count. For example, with a threshold of 2048,
                    // a 3000-character string is gzipped and a 1000-character one is not; a
                    // threshold of 0 or less turns compression off.
                    if (
                        m_config?.Protocol == eOrchCommProtocol.BesSrNsJsonGz64 &&
                        m_config.BesSrNsJsonGz64MinLenToZip > 0 &&
                        data.Length >= m_config.BesSrNsJsonGz64MinLenToZip
                    )
                    {
                        DateTime iniTime = DateTime.UtcNow;
                        byte[] toSendDataGzip;
                        using (var compressedStream = new MemoryStream())
                        {
                            byte[] bytesToCompress = Encoding.UTF8.GetBytes(data);

                            // leaveOpen true keeps compressedStream usable after the GZipStream is
                            // disposed. Disposal at the end of this using block writes the gzip
                            // trailer, so the Length read below counts the complete output.
                            using (GZipStream gzipStream = new GZipStream(compressedStream, m_config.BesSrNsJsonGz64CompressionLevel, true))
                            {
                                gzipStream.Write(bytesToCompress);
                                gzipStream.Flush();
                            }

                            float ratio = ((float)compressedStream.Length) / bytesToCompress.Length;
                            m_logger.LogDebug($"OUT# getBesSrNsJsonGz64 SLen[{data.Length}] GzRatio[{ratio:0.##}] duracao[{(long)(DateTime.UtcNow - iniTime).TotalMilliseconds}]ms UsaGz64?[{ratio < MIN_COMPRESSED_RATIO}] reqId[{reqId}]");

                            // The compressed form replaces the text only when the gain is large
                            // enough: DataGzip is set and Data cleared, so the receiver takes the
                            // gzip path. Otherwise the plain text is sent as it is.
                            if (ratio < MIN_COMPRESSED_RATIO)
                            {
                                p.DataGzip = compressedStream.ToArray();
                                p.Data = null;
                            }
                        }

                    }

                    try
                    {
                        // Invoke waits for the hub method's bool result; any other command type
                        // uses SendAsync, which completes once the message is sent, with no result
                        // from the hub.
                        if (commandType == eBeOrchCommandType.Invoke)
                        {
                            bool bInvokeRet = await m_hubConnection.InvokeAsync<bool>("SendString", p);  // Primerio parametro é o nome do metodo do hub

                            if (bInvokeRet)
                            {
                                m_logger.LogDebug($"SendString: Invoke chamado OK data[{data}] reqId[{reqId}] bInvokeRet[{bInvokeRet}]");
                            }
                            else
                            {
                                m_logger.LogError($"SendString: Invoke chamado, mas DEU ERRO NO SERVIDOR data[{data}] reqId[{reqId}] bInvokeRet[{bInvokeRet}]");
                            }
                        }
                        else
                        {
                            await m_hubConnection.SendAsync("SendString", p);  // Primerio parametro é o nome do metodo do hub

                            m_logger.LogDebug($"SendString: SendAsync chamado OK data[{data}] reqId[{reqId}]");
                        }

                        // Reached whenever no exception was thrown, so a false result from Invoke
                        // is logged but still reported as success.
                        retResponse.responseCode = MessageResponseCode.BeCommandResponseSuccess;
                        retResponse.message = "SendString OK";

                    }
                    catch (Exception ex)
                    {
                        m_logger.LogError($"SendString: Exception chamando {((commandType == eBeOrchCommandType.Invoke) ? "InvokeAsync" : "SendAsync")}. m_hubConnection.State[{m_hubConnection?.State}] Dados nao enviados data[{data}] ex[{ex}] reqId[{reqId}]");

                        retResponse.message = "SendString exception error";
                    }

                }
                else
                {
                    m_logger.LogError($"SendString: Sem conexao m_hubConnection.State[{m_hubConnection?.State}]. Dados nao enviados data[{data}] reqId[{reqId}]");

                    retResponse.message = "SendString no connection error";
                }
            }
            else
            {
                if (data == null)
                {
                    retResponse.message = "SendString data null error";
                }
                else
                {
                    retResponse.message = "SendString no hub connection error";
                }

                m_logger.LogError($"SendString: {retResponse.message} Dados nao enviados data[{data}] reqId[{reqId}]");
            }

            return retResponse;
        }
        /// <summary>
        /// Tries up to 10 times, 6 seconds apart, and stops early when the service stop token is
        /// cancelled. A connection in any state other than Disconnected counts as started, and
        /// StartAsync is not called.
        /// </summary>
        public async Task<BeOrch2FrontResponse> Start(String reqId)
        {
            m_logger.LogInformation($"Start: reqId[{reqId}]");

            const int ANT_RETRYS = 10;

            BeOrch2FrontResponse retResponse = new BeOrch2FrontResponse()
            {
                reqId = reqId,
                responseCode = MessageResponseCode.BeCommandResponseError,
                message = "Start unknown error"
            };

            int iRetrys = ANT_RETRYS;

            while (iRetrys > 0 && !BesExtension.Utils.ServiceCancellationToken.StopCancellationToken.Token.IsCancellationRequested)
            {
                try
                {
                    // With no connection built, the loop neither succeeds nor fails at once: it
                    // waits and retries, and after all 10 tries (about a minute) the unknown-error
                    // response is returned.
                    if (m_hubConnection != null)
                    {
                        if (m_hubConnection.State == HubConnectionState.Disconnected)
                        {
                            await m_hubConnection.StartAsync();

                            m_logger.LogInformation($"Start: Conectando com hub Orchestration m_hubConnection.State[{m_hubConnection?.State}]");
                        }
                        else
                        {
                            m_logger.LogInformation($"Start: NAO ESTA DESCONECTADO!!! m_hubConnection.State[{m_hubConnection.State}] Nao chamamos StartAsync");
                        }

                        retResponse.responseCode = MessageResponseCode.BeCommandResponseSuccess;
                        retResponse.message = "Start OK";

                        break;
                    }
                }
                catch (Exception ex)
                {
                    m_logger.LogError($"Start: ERROR Conectando com hub Orchestration m_hubConnection?.State[{m_hubConnection?.State}] ex[{ex}]");

                    retResponse.message = "Start exception error";
                }

                // Reached only after a failure or a missing connection; success leaves through the
                // break above.
                await Task.Delay(6000); // Espera para tentar novamente

                iRetrys--;
            }

            return retResponse;
        }
        /// <summary>
        /// With no connection there is nothing to stop, and success is returned.
        /// </summary>
        public async Task<BeOrch2FrontResponse> Stop(String reqId)
        {
            m_logger.LogInformation($"Stop: reqId[{reqId}]");

            BeOrch2FrontResponse retResponse = new BeOrch2FrontResponse()
            {
                reqId = reqId,
                responseCode = MessageResponseCode.BeCommandResponseError,
                message = "Start unknown error"
            };

            if (m_hubConnection != null)
            {
                try
                {
                    await m_hubConnection.StopAsync();

                    retResponse.responseCode = MessageResponseCode.BeCommandResponseSuccess;
                    retResponse.message = "Stop OK";

                    m_logger.LogInformation($"Stop: Desconectando do hub Orchestration");
                }
                catch (Exception ex)
                {
                    m_logger.LogError($"Stop: ERROR StopAsync com hub Orchestration ex[{ex}]");

                    retResponse.message = "Stop exception error";
                }
            }
            else
            {
                retResponse.responseCode = MessageResponseCode.BeCommandResponseSuccess;
                retResponse.message = "Stop OK";
            }

            return retResponse;
        }

        /// <summary>
        /// Stops the connection, then disposes it, pausing 500 ms after each step. Errors from
        /// disposal are ignored and the field is cleared either way, so the next Connect starts
        /// from null.
        /// </summary>
        public async Task Disconnect(string reqId)
        {
            m_logger.LogInformation($"Disconnect: reqId[{reqId}]");

            if (m_hubConnection != null)
            {
                await Stop(reqId);

                await Task.Delay(500);

                try
                {
                    await m_hubConnection.DisposeAsync();

                    await Task.Delay(500);
                }
                catch (Exception) { }

                m_hubConnection = null;
            }
        }
    }

    /// <summary>
    /// Retry policy for automatic reconnect. It returns a delay on every call, and SignalR stops
    /// reconnecting only when it gets null, so attempts go on every five seconds for as long as the
    /// connection exists.
    /// </summary>
    internal class RetryPolicyLoop : IRetryPolicy
    {
        private static readonly TimeSpan ReconnectTimeSpan = TimeSpan.FromSeconds(5);

        public TimeSpan? NextRetryDelay(RetryContext retryContext)
        {
            return ReconnectTimeSpan;
        }
    }
}

namespace BesExtension.OrchCommunication.Providers.SignalR
{
    /// <summary>
    /// Connection settings read from the JSON passed to Connect. MessagePackCompression applies
    /// only to BesSrMessagePack, and the last two fields only to BesSrNsJsonGz64.
    /// </summary>
    internal class OrchCommSignalRConfigInfo
    {
        public String? Url { get; set; }
        public eOrchCommProtocol Protocol { get; set; }
        public MessagePackCompression MessagePackCompression { get; set; }
        public Int32 BesSrNsJsonGz64MinLenToZip { get; set; }
        public CompressionLevel BesSrNsJsonGz64CompressionLevel { get; set; }
    }
}
