/*
 * Runs a named IPC provider and client in one process. The provider's OnMessageHandled callback
 * reads the client's request from channel.Output and writes its reply to channel.Input, which
 * Request returns. A GUID in each name keeps a run from reaching another provider.
 */
using System;
using Braribex.Vita.Core.Diagnostics;
using Xunit;

namespace Braribex.Tests.CoreRuntime
{
    public class IpcChannelTests
    {
        [Fact]
        public void ProviderAnswersTheClientsRequest()
        {
            var name = "ipc_test_" + Guid.NewGuid().ToString("N");
            var called = false;
            FilePropertiesInfo callerInfo = null;
            var provider = IpcChannel.Provider.GetInstance().SetName(name);
            provider.OnMessageHandled = (channel, info) =>
            {
                called = true;
                callerInfo = info;
                // Output holds the incoming request and Input holds the answer sent back, so each
                // reply is the request text with a prefix.
                channel.Input = "reply to " + channel.Output;
            };
            Assert.True(provider.Start());
            try
            {
                Assert.True(provider.IsRunning());
                var client = IpcChannel.Client.GetInstance().SetName(name);
                Assert.True(client.IsReady());
                Assert.Equal("reply to {\"a\":1}", client.Request("{\"a\":1}"));
                Assert.Equal("reply to second", client.Request("second"));
                Assert.True(called);
                // The caller's executable is only known on Windows.
                Assert.Null(callerInfo);
            }
            finally
            {
                provider.Stop();
            }
            Assert.False(provider.IsRunning());
        }

        [Fact]
        public void RequestWithoutProviderReturnsNull()
        {
            var client = IpcChannel.Client.GetInstance();
            // With no name set and no provider running, IsReady is false and Request returns null
            // rather than throwing.
            Assert.False(client.IsReady());
            Assert.Null(client.SetName("ipc_test_none_" + Guid.NewGuid().ToString("N")).Request("x"));
        }
    }
}
