using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Braribex.Vita.Core.Json;
using Braribex.Vita.Core.Log;
using Braribex.Vita.Core.Util;

namespace Braribex.Tellemex.Platform.Net
{
    /// <summary>
    /// Service discovery over UDP datagrams. The provider announces each registered service,
    /// as JSON {"location","host","types"}, to the limited broadcast address (or the "address"
    /// option, e.g. 127.0.0.1) on the "port" option every "interval_in_milli"; the client listens
    /// on that port and reports each announced endpoint that offers a type it registered.
    /// </summary>
    internal class UdpBroadcastServiceDiscovery
    {
        public const string OptionAddress = "address";
        public const string OptionIntervalInMilli = "interval_in_milli";
        public const string OptionPort = "port";

        private static Dictionary<string, string> NewDefaultOptions()
        {
            return new Dictionary<string, string>
            {
                [OptionAddress] = IPAddress.Broadcast.ToString(),
                [OptionIntervalInMilli] = "1000",
                [OptionPort] = "15432"
            };
        }

        private static ServiceDiscovery.ServiceType? ParseServiceType(string description)
        {
            foreach (ServiceDiscovery.ServiceType serviceType in Enum.GetValues(typeof(ServiceDiscovery.ServiceType)))
            {
                if (serviceType.GetDescription() == description)
                {
                    return serviceType;
                }
            }

            return null;
        }

        public class Provider : ServiceDiscovery.Provider
        {
            private readonly object _lock = new object();
            private readonly Dictionary<string, string> _options = NewDefaultOptions();
            private readonly Dictionary<Uri, List<ServiceDiscovery.ServiceType>> _services =
                new Dictionary<Uri, List<ServiceDiscovery.ServiceType>>();
            private IPEndPoint _target;
            private Timer _timer;
            private UdpClient _udpClient;

            protected override Dictionary<string, string> OnCopyOptions()
            {
                lock (_lock)
                {
                    return new Dictionary<string, string>(_options);
                }
            }

            protected override bool OnIsRunning()
            {
                return _timer != null;
            }

            protected override bool OnSetOptions(Dictionary<string, string> options)
            {
                if (options == null)
                {
                    return false;
                }

                lock (_lock)
                {
                    foreach (var option in options)
                    {
                        _options[option.Key] = option.Value;
                    }
                }

                return true;
            }

            protected override bool OnRegisterService(Uri serviceUri, List<ServiceDiscovery.ServiceType> serviceTypeList)
            {
                lock (_lock)
                {
                    _services[serviceUri] = new List<ServiceDiscovery.ServiceType>(serviceTypeList);
                }

                return true;
            }

            protected override bool OnUnregisterService(Uri serviceUri)
            {
                lock (_lock)
                {
                    return _services.Remove(serviceUri);
                }
            }

            protected override bool OnStart()
            {
                lock (_lock)
                {
                    if (_timer != null)
                    {
                        return false;
                    }

                    _target = new IPEndPoint(IPAddress.Parse(_options[OptionAddress]), int.Parse(_options[OptionPort]));
                    _udpClient = new UdpClient {EnableBroadcast = true};
                    _timer = new Timer(_ => Announce(), null, 0, int.Parse(_options[OptionIntervalInMilli]));
                }

                return true;
            }

            protected override bool OnStop()
            {
                lock (_lock)
                {
                    if (_timer == null)
                    {
                        return false;
                    }

                    _timer.Dispose();
                    _udpClient.Dispose();
                    _timer = null;
                    _udpClient = null;
                }

                return true;
            }

            private void Announce()
            {
                lock (_lock)
                {
                    foreach (var service in _services)
                    {
                        var types = JsonFactory.GetInstance().CreateJsonArray();
                        service.Value.ForEach(serviceType => types.Append(serviceType.GetDescription()));
                        var bytes = Encoding.UTF8.GetBytes(JsonFactory.GetInstance().CreateJsonObject()
                            .Put("location", service.Key.ToString())
                            .Put("host", Dns.GetHostName())
                            .Put("types", types).ToString());
                        try
                        {
                            _udpClient?.Send(bytes, bytes.Length, _target);
                        }
                        catch (Exception ex)
                        {
                            Logger.GetInstance(typeof(Provider)).Error(ex.ToString(), "Announce");
                        }
                    }
                }
            }
        }

        public class Client : ServiceDiscovery.Client
        {
            private readonly object _lock = new object();
            private readonly Dictionary<string, string> _options = NewDefaultOptions();
            private List<ServiceDiscovery.ServiceType> _serviceTypeList = new List<ServiceDiscovery.ServiceType>();
            private UdpClient _udpClient;

            protected override Dictionary<string, string> OnCopyOptions()
            {
                lock (_lock)
                {
                    return new Dictionary<string, string>(_options);
                }
            }

            protected override bool OnIsRunning()
            {
                return _udpClient != null;
            }

            protected override bool OnRegisterServiceTypeList(List<ServiceDiscovery.ServiceType> serviceTypeList)
            {
                _serviceTypeList = new List<ServiceDiscovery.ServiceType>(serviceTypeList);
                return true;
            }

            protected override bool OnSetOptions(Dictionary<string, string> options)
            {
                lock (_lock)
                {
                    foreach (var option in options)
                    {
                        _options[option.Key] = option.Value;
                    }
                }

                return true;
            }

            protected override bool OnStart()
            {
                UdpClient udpClient;
                lock (_lock)
                {
                    if (_udpClient != null)
                    {
                        return false;
                    }

                    udpClient = new UdpClient {ExclusiveAddressUse = false};
                    udpClient.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
                    udpClient.Client.Bind(new IPEndPoint(IPAddress.Any, int.Parse(_options[OptionPort])));
                    _udpClient = udpClient;
                }

                Task.Run(() => ReceiveAsync(udpClient));
                return true;
            }

            protected override bool OnStop()
            {
                lock (_lock)
                {
                    if (_udpClient == null)
                    {
                        return false;
                    }

                    _udpClient.Dispose();
                    _udpClient = null;
                }

                return true;
            }

            private async Task ReceiveAsync(UdpClient udpClient)
            {
                while (true)
                {
                    UdpReceiveResult received;
                    try
                    {
                        received = await udpClient.ReceiveAsync().ConfigureAwait(false);
                    }
                    catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException)
                    {
                        return;
                    }

                    var endPoint = ParseEndPoint(Encoding.UTF8.GetString(received.Buffer));
                    if (endPoint == null)
                    {
                        continue;
                    }

                    endPoint.Address = received.RemoteEndPoint.Address;
                    NotifyEndPointReceived(endPoint);
                }
            }

            /// <summary>Null for a datagram that is not an announcement of a registered type.</summary>
            private ServiceDiscovery.EndPoint ParseEndPoint(string data)
            {
                var announcement = JsonFactory.GetInstance().GetJsonObject(data);
                var types = announcement?.ParseJsonArray("types");
                if (types == null || !Uri.TryCreate(announcement.ParseString("location"), UriKind.Absolute, out var location))
                {
                    Logger.GetInstance(typeof(Client)).Warn("Not an announcement: " + data, "ParseEndPoint");
                    return null;
                }

                var typeList = new List<ServiceDiscovery.ServiceType>();
                for (var i = 0; i < types.Size(); i++)
                {
                    var serviceType = ParseServiceType(types.ParseString(i));
                    if (serviceType.HasValue && _serviceTypeList.Contains(serviceType.Value))
                    {
                        typeList.Add(serviceType.Value);
                    }
                }

                return typeList.Any()
                    ? new ServiceDiscovery.EndPoint
                    {
                        HostName = announcement.ParseString("host"), Location = location, TypeList = typeList
                    }
                    : null;
            }
        }
    }
}
