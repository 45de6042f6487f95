/*
 * Stand-in for the parts of the Thrift C# library that the Evernote plug-in names: an HTTP
 * transport to a service URL and the binary protocol over it. The Evernote stand-in's clients take
 * the service URL from them.
 */
using System;

namespace Thrift.Transport
{
    public abstract class TTransport
    {
    }

    public class THttpClient : TTransport
    {
        public THttpClient(Uri uri)
        {
            Uri = uri;
        }

        public Uri Uri { get; private set; }
    }
}

namespace Thrift.Protocol
{
    using Thrift.Transport;

    public abstract class TProtocol
    {
        protected TProtocol(TTransport transport)
        {
            Transport = transport;
        }

        public TTransport Transport { get; private set; }
    }

    public class TBinaryProtocol : TProtocol
    {
        public TBinaryProtocol(TTransport transport) : base(transport)
        {
        }
    }
}

namespace OAuth
{
    /// <summary>
    /// Stand-in for the OAuthBase helper: the timestamp and nonce of an OAuth request.
    /// </summary>
    public class OAuthBase
    {
        private static readonly Random s_random = new Random();

        public virtual string GenerateTimeStamp()
        {
            return ((long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalSeconds).ToString();
        }

        public virtual string GenerateNonce()
        {
            lock (s_random)
                return s_random.Next(123400, 9999999).ToString();
        }
    }
}
