/*
 * Each test starts a Front, and usually its own OrchServer, then drives BesExtension with command
 * numbers: 1 connects, 2 starts, 3 stops, and 4 and 6 send text. Replies carry code 48 on success
 * and 49 with an error text. Text relayed from the server arrives with code 47. Events with an
 * empty request id arrive with code 52 beside Stop OK, 51 after the server is killed, and 50 once
 * it is back. Tests do not run in parallel, so only one Front and one BesExtension run at a time.
 */
using System.Text.Json;
using Xunit;

namespace BesExtension.Tests;

/// <summary>
/// The front's commands against the orchestration server's stand-in.
/// </summary>
public class OrchestrationTests
{
    /// <summary>
    /// 300 copies of a 17-character object make 5100 characters, far above the
    /// BesSrNsJsonGz64MinLenToZip of 100 that ConnectInfo sets.
    /// </summary>
    static readonly string LongText = string.Concat(Enumerable.Repeat("{\"abc\":\"defghij\"}", 300));

    /// <summary>
    /// Two messages come back in no fixed order, hence Contains: the OK reply for reqId, and the
    /// server's echo, whose first frame is a fresh Guid from OrchHub, with code 47 and the same
    /// text.
    /// </summary>
    static void AssertSent(Front front, string reqId, int cmd, string text)
    {
        front.Send(reqId, cmd, text);
        var messages = front.Receive(2, 10);
        Assert.Contains(new[] { reqId, "48", "SendString OK" }, messages);
        Assert.Contains(messages, m => Guid.TryParse(m[0], out _) && m[1] == "47" && m[2] == text);
    }

    static void ConnectAndStart(Front front, OrchServer orch, int protocol)
    {
        // A successful connect answers with the version JSON, not a plain OK text.
        Assert.Equal(new[] { "c1", "48", "{\"Version\":\"1.0.0.0\"}" }, front.Request("c1", 1, orch.ConnectInfo(protocol)));
        Assert.Equal(new[] { "s1", "48", "Start OK" }, front.Request("s1", 2));
    }

    [Fact]
    public void ConnectErrors()
    {
        using var front = new Front();
        // The cases are, in order: an unknown provider type (2), a missing ConnectionInfoJson, a
        // config with no Url, and data that is not JSON.
        Assert.Equal(new[] { "e1", "49", "ConnectToOrch Unknown OrchCommProvider error" },
            front.Request("e1", 1, "{\"OrchCommunicationProviderType\":2,\"ConnectionInfoJson\":\"{}\"}"));
        Assert.Equal(new[] { "e2", "49", "ConnectToOrch ConnectionInfoJson null error" },
            front.Request("e2", 1, "{\"OrchCommunicationProviderType\":1}"));
        Assert.Equal(new[] { "e3", "49", "Connect Invalid config" },
            front.Request("e3", 1, "{\"OrchCommunicationProviderType\":1,\"ConnectionInfoJson\":\"{\\\"Protocol\\\":1}\"}"));
        Assert.Equal(new[] { "e4", "49", "Invalid command exception" }, front.Request("e4", 1, "{not json"));
    }

    [Fact]
    public void SendAndInvokeReachTheServerAndEchoBack()
    {
        using var orch = new OrchServer();
        using var front = new Front();
        ConnectAndStart(front, orch, 1);
        AssertSent(front, "d1", 6, "hello orchestration");
        AssertSent(front, "d2", 4, "invoked text");
    }

    [Theory]
    [InlineData(4)] // BesSrNsJsonGz64: gzipped both ways
    [InlineData(2)] // BesSrMessagePack
    public void LongTextArrivesIntactByProtocol(int protocol)
    {
        using var orch = new OrchServer();
        using var front = new Front();
        ConnectAndStart(front, orch, protocol);
        AssertSent(front, "g1", 6, LongText);
    }

    [Fact]
    public void StopClosesTheConnectionAndSendFails()
    {
        using var orch = new OrchServer();
        using var front = new Front();
        // Sending before any connect fails with one error, and sending after Stop fails with a
        // different one.
        Assert.Equal(new[] { "n1", "49", "SendString no OrchCommProvider error" }, front.Request("n1", 6, "early"));
        ConnectAndStart(front, orch, 1);
        // Send and Receive(2) are used instead of Request, because Stop produces both its reply
        // and a code 52 event.
        front.Send("x1", 3, "");
        var messages = front.Receive(2, 10);
        Assert.Contains(new[] { "x1", "48", "Stop OK" }, messages);
        Assert.Contains(new[] { "", "52", "" }, messages);
        Assert.Equal(new[] { "n2", "49", "SendString no connection error" }, front.Request("n2", 6, "late"));
    }

    [Fact]
    public void ServerCallsReachTheFront()
    {
        using var orch = new OrchServer();
        using var front = new Front();
        ConnectAndStart(front, orch, 1);
        orch.Type("InverseCall DoIt [1,\"a b\"]");
        orch.Type("LoggingOtherPlace 3f2504e0-4f89-11d3-9a0c-0305e82c3301 host1");
        orch.Type("InverseGenericCall Gen {\"a\":1}");
        // Calls are keyed by the methodName inside the data JSON, so the three may arrive in any
        // order. Two calls with the same name would make ToDictionary throw.
        var calls = front.Receive(3, 10).ToDictionary(m => JsonDocument.Parse(m[2]).RootElement.GetProperty("methodName").GetString()!);

        var inverse = calls["InverseCall"];
        var json = JsonDocument.Parse(inverse[2]).RootElement;
        Assert.Equal("47", inverse[1]);
        // The request id frame repeats sysParam.requestId from the server's InverseCall.
        Assert.Equal(json.GetProperty("sysParam").GetProperty("requestId").GetString(), inverse[0]);
        var param = json.GetProperty("param");
        Assert.Equal("DoIt", param.GetProperty("methodName").GetString());
        // The paramsJson text typed on the server arrives parsed under params.params, and no
        // paramsJson property is present.
        Assert.Equal("[1,\"a b\"]", param.GetProperty("params").GetProperty("params").GetRawText());
        Assert.False(param.TryGetProperty("paramsJson", out _));

        Assert.Equal(new[] { "", "47", "{\"methodName\":\"LoggingOtherPlace\",\"loggingOtherPlaceParam\":{\"agentId\":\"3f2504e0-4f89-11d3-9a0c-0305e82c3301\",\"hostName\":\"host1\"}}" },
            calls["LoggingOtherPlace"]);
        Assert.Equal(new[] { "", "47", "{\"methodName\":\"InverseGenericCall\",\"genericMethodName\":\"Gen\",\"genericParamJson\":\"{\\u0022a\\u0022:1}\"}" },
            calls["InverseGenericCall"]);
    }

    [Fact]
    public void ServerRestartReconnects()
    {
        using var orch = new OrchServer();
        using var front = new Front();
        ConnectAndStart(front, orch, 1);
        orch.Kill();
        // Only the first two frames are checked. The data frame of the code 51 event is not.
        Assert.Equal(new[] { "", "51" }, front.Receive()[..2]);
        orch.Start();
        // Reconnecting can take longer than one ordinary receive, so this waits up to 15 s.
        var reconnected = front.Receive(15);
        Assert.Equal(new[] { "", "50" }, reconnected[..2]);
        Assert.NotEmpty(reconnected[2]);
    }
}
