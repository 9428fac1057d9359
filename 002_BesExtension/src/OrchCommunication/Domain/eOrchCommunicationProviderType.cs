/*
 * Provider kinds that serve as keys when registering providers with the manager.
 */
namespace BesExtension.OrchCommunication.Domain;

enum eOrchCommunicationProviderType
{
    None = 0,
    SignalR,
    ServiceBus,
};
