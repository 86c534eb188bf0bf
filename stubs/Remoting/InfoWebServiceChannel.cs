// Stand-in for the product's remoting channel of the scheme InfoWebServiceIPCchannel://<machine>/<uri>:
// such URLs are mapped onto the local IPC port PortName (this machine only; the machine part is
// ignored). The SQL Server stand-in listens on it; what calls the agent registers it without
// listening.
using System;
using System.Collections;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Remoting.Messaging;

namespace StandIn.Remoting
{
    public class InfoWebServiceChannel : IChannelSender, IChannelReceiver
    {
        public const string Scheme = "InfoWebServiceIPCchannel";
        public const string PortName = "InfoWebServiceIPCchannel";
        private readonly IpcChannel _channel;

        public InfoWebServiceChannel(bool listen)
        {
            var properties = new Hashtable {["name"] = Scheme};
            if (listen)
            {
                properties["portName"] = PortName;
            }

            _channel = new IpcChannel(properties, new BinaryClientFormatterSinkProvider(), new BinaryServerFormatterSinkProvider());
        }

        public string ChannelName => Scheme;

        public int ChannelPriority => 1;

        public object ChannelData => _channel.ChannelData;

        /// <summary>InfoWebServiceIPCchannel://machine/uri as ipc://PortName/uri; other URLs as they are.</summary>
        public static string Map(string url)
        {
            if (url == null || !url.StartsWith(Scheme + "://", StringComparison.OrdinalIgnoreCase))
            {
                return url;
            }

            var path = url.IndexOf('/', Scheme.Length + 3);
            return "ipc://" + PortName + (path < 0 ? "" : url.Substring(path));
        }

        public string Parse(string url, out string objectURI)
        {
            return _channel.Parse(Map(url), out objectURI);
        }

        public IMessageSink CreateMessageSink(string url, object remoteChannelData, out string objectURI)
        {
            var sink = _channel.CreateMessageSink(Map(url), remoteChannelData, out objectURI);
            return sink == null || Map(url) == url ? sink : new MappingSink(sink);
        }

        public string[] GetUrlsForUri(string objectURI)
        {
            return _channel.GetUrlsForUri(objectURI);
        }

        public void StartListening(object data)
        {
            _channel.StartListening(data);
        }

        public void StopListening(object data)
        {
            _channel.StopListening(data);
        }

        /// <summary>Sends each call to the mapped URL, since the server knows only that one.</summary>
        private class MappingSink : IMessageSink
        {
            private readonly IMessageSink _next;

            public MappingSink(IMessageSink next)
            {
                _next = next;
            }

            public IMessageSink NextSink => _next;

            public IMessage SyncProcessMessage(IMessage msg)
            {
                return _next.SyncProcessMessage(Mapped(msg));
            }

            public IMessageCtrl AsyncProcessMessage(IMessage msg, IMessageSink replySink)
            {
                return _next.AsyncProcessMessage(Mapped(msg), replySink);
            }

            private static IMessage Mapped(IMessage msg)
            {
                msg.Properties["__Uri"] = Map((string) msg.Properties["__Uri"]);
                return msg;
            }
        }
    }
}
