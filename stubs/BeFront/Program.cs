// Stand-in for BesExtension's front: binds PULL on the first port (BesExtension's beZmqInPort) and
// PUSH on the second (its beZmqOutPort). Each line typed, "reqId cmd data", goes out as three frames;
// each message that arrives is printed with its frames joined by '|'.
using NetMQ;
using NetMQ.Sockets;

using var pull = new PullSocket($"@tcp://127.0.0.1:{args[0]}");
using var push = new PushSocket($"@tcp://127.0.0.1:{args[1]}");

new Thread(() =>
{
    while (true)
    {
        Console.WriteLine(string.Join('|', pull.ReceiveMultipartStrings()));
    }
}) { IsBackground = true }.Start();

string? line;
while ((line = Console.ReadLine()) != null)
{
    var parts = line.Split(' ', 3);
    push.SendMoreFrame(parts[0]).SendMoreFrame(parts.Length > 1 ? parts[1] : "").SendFrame(parts.Length > 2 ? parts[2] : "");
}
