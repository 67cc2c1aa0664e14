/*
 * Broadcasts text messages to every channel registered with the platform's MsgChannelManager,
 * serializing objects to JSON first. When the manager is not running, posting does nothing and
 * reports nothing.
 */
using System;
using Newtonsoft.Json;
using Terrasoft.Core;
using Terrasoft.Messaging.Common;

namespace Integration.BpmOnline
{
	public class NotificationChannel
	{
		private static void PostMessageInternal(IMsgChannel channel, string sender, string msg)
		{
			IMsg bpmMessage = new SimpleMessage()
			{
				Id = default(Guid),
				Body = msg,
			};
			bpmMessage.Header.Sender = sender;
			channel.PostMessage(bpmMessage);
		}

		private static bool CheckCanPostMessage()
		{
			if (!MsgChannelManager.IsRunning)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// userConnection is not read; the serialized message goes to all channels.
		/// </summary>
		public static void PostMessage(UserConnection userConnection, string senderName, object message)
		{
			if (!CheckCanPostMessage())
			{
				return;
			}
			var messageText = JsonConvert.SerializeObject(message);
			PostMessageToAll(senderName, messageText);
		}

		/// <summary>
		/// The running check is repeated here because callers may use this method directly.
		/// </summary>
		public static void PostMessageToAll(string senderName, string messageText)
		{
			if (!CheckCanPostMessage())
			{
				return;
			}
			foreach (var channel in MsgChannelManager.Instance.Channels.Values)
			{
				PostMessageInternal(channel, senderName, messageText);
			}
		}
	}
}
