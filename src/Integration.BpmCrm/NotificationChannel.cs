/*
 * Broadcasts text to every channel registered with the platform's MsgChannelManager and does
 * nothing while the manager is not running. PostMessage serializes an object to JSON with Json.NET
 * and passes it to PostMessageToAll. PostMessageToAll wraps the text in a new SimpleMessage for
 * each channel, with the given sender in the header.
 */
using System;
using BPMSoft.Core;
using BPMSoft.Messaging.Common;
using Newtonsoft.Json;

namespace Integration.BpmCrm
{
    public class NotificationChannel
    {
        private static void PostMessageInternal(IMsgChannel channel, string sender, string msg)
        {
            IMsg createdMsg = new SimpleMessage {
                Id = default(Guid),
                Body = msg
            };
            createdMsg.Header.Sender = sender;
            channel.PostMessage(createdMsg);
        }

        private static bool CheckCanPostMessage()
        {
            if (!MsgChannelManager.IsRunning)
            {
                return false;
            }
            return true;
        }

        public static void PostMessage(UserConnection userConnection, string senderName, object message)
        {
            if (!CheckCanPostMessage()) {
                return;
            }
            // The running check is repeated in PostMessageToAll; doing it here first skips
            // serialization when nothing can be sent.
            string msg = JsonConvert.SerializeObject(message);
            PostMessageToAll(senderName, msg);
        }

        public static void PostMessageToAll(string senderName, string messageText)
        {
            if (!CheckCanPostMessage()) {
                return;
            }
            MsgChannelManager msgChannelManager = MsgChannelManager.Instance;
            foreach (IMsgChannel current in msgChannelManager.Channels.Values)
            {
                PostMessageInternal(current, senderName, messageText);
            }
        }
    }
}
