/*
 * Checks the network helpers against their configured service paths, plus the UDP discovery pair
 * on loopback. The constructor points each of the three Net settings at its service path. GeoIP
 * and country are the answers the service gives for the caller at 127.0.0.1. The discovery test
 * binds a provider and a client to the same loopback port and awaits the first endpoint the client
 * reports.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using Braribex.Tellemex.Platform.Net;
using Xunit;

namespace Braribex.Tests.Platform
{
    public class NetTests
    {
        public NetTests()
        {
            WebStandIn.Point("BraribexTellemexPlatformNetGeoIpUri", "api/whoami/v1/ip");
            WebStandIn.Point("BraribexTellemexPlatformNetGeoLocationUri", "api/whichcountry/v1/headeronly");
            WebStandIn.Point("BraribexTellemexPlatformNetNetworkTimeUri", "api/whattime/v1/json");
        }

        [Fact]
        public async Task GeoIP_and_country_are_those_of_the_caller_address()
        {
            var geoIp = await GeoIP.CheckAsync();
            var country = await GeoLocation.CheckAsync();

            Assert.Equal("127.0.0.1", geoIp.IPAddress);
            Assert.Equal("Taoyuan", geoIp.City);
            Assert.Equal("TW", country.CountryCode);
        }

        [Fact]
        public void Country_stays_unknown_when_the_service_uri_is_not_one()
        {
            // The setting holds text that is not a URI, and Check is expected to report "Unknown"
            // instead of failing.
            Environment.SetEnvironmentVariable("BraribexTellemexPlatformNetGeoLocationUri", "not a uri");

            Assert.Equal("Unknown", GeoLocation.Check().CountryCode);
        }

        [Fact]
        public async Task Network_time_is_the_service_clock()
        {
            var networkTime = await NetworkTime.CheckAsync();

            Assert.Equal(NetworkTime.NetworkTimeStatus.Ok, networkTime.Status);
            // The service clock may differ from the local clock by up to one minute either way.
            Assert.InRange(networkTime.UtcTime, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        }

        [Fact]
        public async Task Discovery_client_receives_the_provider_announcements_on_loopback()
        {
            int port;
            // Binding to port 0 lets the operating system choose a free port. The probe is closed
            // at once so that discovery can bind that port.
            using (var probe = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                port = ((IPEndPoint) probe.Client.LocalEndPoint).Port;
            }
            var options = new Dictionary<string, string>
            {
                [UdpBroadcastServiceDiscovery.OptionAddress] = "127.0.0.1",
                [UdpBroadcastServiceDiscovery.OptionPort] = port.ToString(),
                [UdpBroadcastServiceDiscovery.OptionIntervalInMilli] = "100"
            };
            var streaming = new List<ServiceDiscovery.ServiceType> {ServiceDiscovery.ServiceType.LanStreaming};
            var provider = ServiceDiscovery.Provider.GetInstance();
            var client = ServiceDiscovery.Client.GetInstance();
            var received = new TaskCompletionSource<ServiceDiscovery.EndPoint>();
            client.OnEndPointReceived += endPoint => received.TrySetResult(endPoint);
            var location = new Uri("http://127.0.0.1:8123/stream");
            Assert.True(provider.SetOptions(options) && client.SetOptions(options));
            // A service with an empty type list still registers. The client listens only for
            // LanStreaming, and the first endpoint it reports must be the streaming location.
            Assert.True(provider.RegisterService(new Uri("http://127.0.0.1:8124/other"), new List<ServiceDiscovery.ServiceType>()));
            Assert.True(provider.RegisterService(location, streaming) && client.RegisterServiceTypeList(streaming));

            Assert.True(client.Start() && provider.Start());
            // A second Start returns false while the provider runs, and the same holds for the
            // last Stop below.
            Assert.False(provider.Start());
            // WaitAsync throws a TimeoutException after ten seconds if no endpoint arrives, which
            // fails the test.
            var endPointReceived = await received.Task.WaitAsync(TimeSpan.FromSeconds(10));
            Assert.True(provider.Stop() && client.Stop());

            Assert.Equal(location, endPointReceived.Location);
            Assert.Equal(IPAddress.Loopback, endPointReceived.Address);
            Assert.Equal(streaming, endPointReceived.TypeList);
            Assert.False(provider.Stop());
        }
    }
}
