using BesExtension.BeCommunication;
using BesExtension.OrchCommunication;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using NLog.Extensions.Logging;

namespace BesExtension
{
    /// <summary>
    /// Entry point for the single-instance helper; the two port fields stay at -1 until both
    /// arguments parse.
    /// </summary>
    public class Program
    {
        public static int BeInPort = -1;
        public static int BeOutPort = -1;

        /// <summary>
        /// Named mutex gate: a second process sees createdNew false and exits silently; holding the
        /// mutex for the process lifetime keeps the lock.
        /// </summary>
        public static void Main(string[] args)
        {
            // Evita mais que uma instância do programa em execução
            var mutex = new Mutex(true, "BesExtension", out bool createdNew);
            if (createdNew == false)
            {
                return;
            }

            ////////////////////////////////////////////////////////////////
            // Carrega os parâmatros de configuração de acordo com os enviados
            ////////////////////////////////////////////////////////////////
            if (GetParams(args) == false)
            {
                return;
            }

            ////////////////////////////////////////////////////////////////
            // Configuração do Host
            ////////////////////////////////////////////////////////////////
            var host = Host.CreateDefaultBuilder(args)
                .ConfigureServices(services =>
                {
                    // Singletons, so the manager and both messaging ports share one instance for
                    // the process.
                    services.AddSingleton<IBese2Be, Bese2Be>();
                    services.AddSingleton<IBe2Bese, Be2Bese>();
                    services.AddSingleton<IOrchCommunicationManager, OrchCommunicationManager>();
                })
                .ConfigureLogging(logging =>
                {
                    // Default providers are removed so NLog is the only sink; it reads
                    // "NLog.config" from the working directory.
                    logging.ClearProviders();
                    logging.AddNLog("NLog.config");
                    logging.SetMinimumLevel(LogLevel.Debug);
                })
                .Build();

            // Exemplo de como recuperar uma das instâncias de serviços configuradas
            // Can also access the service directly through the service provider
            host.Services.GetRequiredService<IBe2Bese>();

            // Inicia o Host
            host.Run();

            // Keeps the mutex reachable until the host ends, so the GC cannot release the lock early.
            GC.KeepAlive(mutex);
        }

        private static bool GetParams(string[] args)
        {
            string msg = "Parametros inválidos. Aguardando beZmqInPort=[beZmqInPort] beZmqOutPort=[beZmqOutPort]. Ex: beZmqInPort=5556 beZmqOutPort=5557";
            // Exactly two arguments are required, one per port; any other count exits without
            // starting the host.
            if (args.Length != 2)
            {
                return false;
            }

            // All stops at the first argument that fails, so later arguments are not parsed; an
            // argument that fails ends here even though its port field may hold the rejected value.
            bool paramsOk = args.All(p => GetParam(p));

            // Both ports must have parsed; a repeated key such as two beZmqInPort entries leaves
            // the other port at -1.
            if (paramsOk == false || BeInPort == -1 || BeOutPort == -1)
            {
                return false;
            }
            return true;
        }

        private static bool GetParam(string param)
        {
            string msg = "Parametros inválidos. Aguardando beZmqInPort=[beZmqInPort] beZmqOutPort=[beZmqOutPort]. Ex: beZmqInPort=5556 beZmqOutPort=5557";
            string[] parr = param.Split("=");
            if (parr.Length != 2)
            {
                return false;
            }

            // Keys are trimmed but values are not, so "beZmqInPort= 5556" still parses because
            // int.TryParse allows surrounding whitespace.
            switch (parr[0].Trim())
            {
                case B2bCommon.BE_IN_PORT_PARAM:
                    // TryParse writes the field even on failure, leaving 0, which the -1 check
                    // would not catch; the range test is what rejects it, keeping 1 to 65535.
                    if (int.TryParse(parr[1], out BeInPort) && BeInPort > 0 && BeInPort < 65536)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                case B2bCommon.BE_OUT_PORT_PARAM:
                    if (int.TryParse(parr[1], out BeOutPort) && BeOutPort > 0 && BeOutPort < 65536)
                    {
                        return true;
                    }
                    else
                    {
                        return false;
                    }
                default:
                    return false;
            }
        }
    }
}
