// Stands in for the Pusher .NET client library (PusherClient): its options, authorizer
// interface, connection states, exception and event handler delegates.
using System;

namespace PusherClient
{
    public class PusherOptions
    {
        public IAuthorizer Authorizer { get; set; }
        public bool Encrypted { get; set; }
    }

    public interface IAuthorizer
    {
        // Returns the auth endpoint's reply body: {"auth": "...", "channel_data": "..."}.
        string Authorize(string channelName, string socketId);
    }

    public enum ConnectionState
    {
        Initialized,
        Connecting,
        Connected,
        Disconnected
    }

    public class PusherException : Exception
    {
        public PusherException(string message) : base(message)
        {
        }
    }

    public delegate void ConnectionStateChangedEventHandler(object sender, ConnectionState state);

    public delegate void ErrorEventHandler(object sender, PusherException error);

    public delegate void SubscriptionEventHandler(object sender);
}
