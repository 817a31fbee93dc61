// Stands in for the Pusher .NET client library (PusherClient): a channel the connection is
// subscribed to, and a presence channel with its members.
using System;
using System.Collections.Generic;

using Newtonsoft.Json.Linq;

namespace PusherClient
{
    public class Channel
    {
        private readonly Pusher m_pusher;
        private readonly List<Action<string, dynamic>> m_listeners = new List<Action<string, dynamic>>();

        internal Channel(string name, Pusher pusher)
        {
            Name = name;
            m_pusher = pusher;
        }

        public string Name { get; }

        public bool IsSubscribed { get; private set; }

        public event SubscriptionEventHandler Subscribed;

        public void BindAll(Action<string, dynamic> listener)
        {
            lock (m_listeners)
            {
                m_listeners.Add(listener);
            }
        }

        public void Trigger(string eventName, object obj)
        {
            m_pusher.Send(new JObject
            {
                ["event"] = eventName,
                ["channel"] = Name,
                ["data"] = JToken.FromObject(obj)
            });
        }

        // Called on the connection's dispatch thread, one message at a time.
        internal virtual void Receive(string eventName, JToken data)
        {
            if (eventName == "pusher_internal:subscription_succeeded")
            {
                IsSubscribed = true;
                Subscribed?.Invoke(this);
            }
            else if (!eventName.StartsWith("pusher"))
            {
                Action<string, dynamic>[] listeners;
                lock (m_listeners)
                {
                    listeners = m_listeners.ToArray();
                }
                foreach (Action<string, dynamic> listener in listeners)
                {
                    listener(eventName, data);
                }
            }
        }
    }

    public class PresenceChannel : Channel
    {
        internal PresenceChannel(string name, Pusher pusher) : base(name, pusher)
        {
        }

        // user_id -> user_info
        public Dictionary<string, dynamic> Members { get; } = new Dictionary<string, dynamic>();

        internal override void Receive(string eventName, JToken data)
        {
            if (eventName == "pusher_internal:subscription_succeeded")
            {
                Members.Clear();
                foreach (JProperty member in ((JObject)data["presence"]["hash"]).Properties())
                {
                    Members[member.Name] = member.Value;
                }
            }
            else if (eventName == "pusher_internal:member_added")
            {
                Members[(string)data["user_id"]] = data["user_info"];
            }
            else if (eventName == "pusher_internal:member_removed")
            {
                Members.Remove((string)data["user_id"]);
            }
            base.Receive(eventName, data);
        }
    }
}
