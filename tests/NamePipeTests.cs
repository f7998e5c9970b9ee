using System;
using System.ServiceModel;
using Q_Midi.WCFService;
using Q_Midi.WCFService.Service;
using Xunit;

namespace Q_Midi.Tests
{
    // Mono's WCF has no duplex session channel over named pipes, so the client's round trip to the server runs on Windows only.
    public class NamePipeTests
    {
        [Fact]
        public void ServerOpensAndClosesItsPipe()
        {
            var server = new NamePipeServer(Guid.NewGuid());
            Assert.True(server.Open());
            Assert.Equal(CommunicationState.Opened, server.ServiceHost.State);
            server.Close();
            Assert.Equal(CommunicationState.Closed, server.ServiceHost.State);
        }

        [Fact]
        public void ClientWithoutServerFailsToOpen()
        {
            var client = new NamePipeClient(new NamePipeCallbackService(), Guid.NewGuid().ToString("N")) { ClientName = "copy", Parameters = new object[] { "" } };
            Assert.False(client.Open());
            Assert.False(client.ChecakServerOpend());
        }
    }
}
