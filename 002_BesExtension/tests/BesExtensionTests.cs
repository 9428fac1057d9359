/*
 * Starts the built BesExtension through Front and checks the three frames it answers with: request
 * id, a numeric code as text, and data. It also checks that a copy launched with bad arguments, or
 * while another copy runs, exits within 5 s.
 */
using System.Diagnostics;
using Xunit;

namespace BesExtension.Tests;

public class BesExtensionTests
{
    [Fact]
    public void StartSendsInstanceStartRunningEvent()
    {
        using var front = new Front();
        // The start event has an empty request id, since no request caused it.
        Assert.Equal(new[] { "", "53", "{\"Version\":\"1.0.0.0\"}" }, front.StartEvent);
    }

    [Fact]
    public void GetVersionAnswersTheAssemblyVersion()
    {
        using var front = new Front();
        Assert.Equal(new[] { "v1", "48", "1.0.0.0" }, front.Request("v1", 5));
    }

    [Fact]
    public void UnknownCommandAnswersError()
    {
        using var front = new Front();
        Assert.Equal(new[] { "u1", "49", "Invalid command error" }, front.Request("u1", 9));
    }

    [Theory]
    [InlineData("")]
    [InlineData("beZmqInPort=0 beZmqOutPort=5557")]
    [InlineData("beZmqInPort=5556 beZmqOutPort=0")]
    [InlineData("beZmqInPort=5556 beZmqInPort=5557")]
    public void EndsAtOnceWithBadArguments(string args) => AssertEndsAtOnce(args);

    [Fact]
    public void SecondCopyEndsAtOnce()
    {
        using var front = new Front();
        AssertEndsAtOnce("beZmqInPort=5556 beZmqOutPort=5557");
    }

    static void AssertEndsAtOnce(string args)
    {
        using Process process = Front.Run("002_BesExtension/src", "BesExtension", args);
        bool ended = process.WaitForExit(5000);
        // A copy that did not exit is killed, so it cannot keep the named mutex and make later
        // tests' copies end at once.
        if (!ended)
        {
            Front.Stop(process);
        }
        Assert.True(ended);
    }
}
