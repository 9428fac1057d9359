// Stand-in for the orchestration server: a SignalR hub at /orch (JSON and MessagePack protocols)
// that echoes SendString back to its caller and sends typed calls typed on standard input.
using System.Text;
using BesExtension.OrchCommunication.Domain;
using BesExtension.Utils;
using MessagePack;
using Microsoft.AspNetCore.SignalR;
using Orchestration.Model;

var builder = WebApplication.CreateBuilder(args);
var compression = builder.Configuration.GetValue("MessagePackCompression", MessagePackCompression.None);
builder.Services.AddSignalR().AddMessagePackProtocol(options =>
    options.SerializerOptions = MessagePackSerializerOptions.Standard.WithCompression(compression));

var app = builder.Build();
app.MapHub<OrchHub>("/orch");

// Each line sends one call to every connected client: "InverseCall <methodName> <paramsJson>",
// "LoggingOtherPlace <agentId> <hostName>" or "InverseGenericCall <genericMethodName> <genericParamJson>".
var clients = app.Services.GetRequiredService<IHubContext<OrchHub>>().Clients.All;
_ = Task.Run(async () =>
{
    string? line;
    while ((line = Console.ReadLine()) != null)
    {
        var parts = line.Split(' ', 3);
        if (parts.Length < 3)
        {
            Console.WriteLine($"? {line}");
            continue;
        }
        switch (parts[0])
        {
            case "InverseCall":
                var sysParam = new InverseCallSysParam { requestId = Guid.NewGuid() };
                await clients.SendAsync("InverseCall", sysParam, new InverseCallParam { methodName = parts[1], paramsJson = parts[2] });
                Console.WriteLine($"InverseCall sent requestId {sysParam.requestId}");
                break;
            case "LoggingOtherPlace":
                await clients.SendAsync("LoggingOtherPlace", new LoggingOtherPlaceParam { agentId = Guid.Parse(parts[1]), hostName = parts[2] });
                Console.WriteLine("LoggingOtherPlace sent");
                break;
            case "InverseGenericCall":
                await clients.SendAsync("InverseGenericCall", parts[1], parts[2]);
                Console.WriteLine("InverseGenericCall sent");
                break;
            default:
                Console.WriteLine($"? {line}");
                break;
        }
    }
});
await app.RunAsync();

class OrchHub : Hub
{
    public async Task<bool> SendString(SendStringData data)
    {
        string? text = data.Data;
        if (data.DataGzip != null)
        {
            using var unzipped = new MemoryStream();
            GZipUtils.GzipDecompress(new MemoryStream(data.DataGzip), unzipped, false);
            text = Encoding.UTF8.GetString(unzipped.ToArray());
        }
        Console.WriteLine($"SendString {text}");
        await Clients.Caller.SendAsync("Orch2FrontSendString", Guid.NewGuid().ToString(), data);
        return true;
    }
}
