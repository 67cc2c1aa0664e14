// Stand-in for the BPMSoft platform (BPMSoft.Core.Scheduler, BPMSoft.Messaging.Common): the scheduler over
// Quartz (RAM store) and the message channels the host registers; only the members the 1C connector calls.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Quartz;
using Quartz.Impl;

namespace BPMSoft.Core.Scheduler
{
	public static class AppScheduler
	{
		private static IScheduler _instance;

		/// <summary>The host's connection that scheduled processes run through.</summary>
		public static UserConnection UserConnection { get; set; }

		public static IScheduler Instance
		{
			get
			{
				if (_instance == null)
				{
					_instance = new StdSchedulerFactory().GetScheduler().Result;
					_instance.Start().Wait();
				}
				return _instance;
			}
		}

		public static bool RemoveJob(string jobName, string jobGroup)
		{
			return Instance.DeleteJob(new JobKey(jobName, jobGroup)).Result;
		}

		public static IJobDetail CreateProcessJob(string jobName, string jobGroup, string processName,
			string workspaceName, string userName, IDictionary<string, object> parameters)
		{
			var data = new JobDataMap();
			data.Put("ProcessName", processName);
			data.Put("UserName", userName);
			data.Put("Parameters", new Dictionary<string, object>(parameters));
			return JobBuilder.Create<ProcessJob>().WithIdentity(jobName, jobGroup).UsingJobData(data).Build();
		}
	}

	public class ProcessJob : IJob
	{
		public Task Execute(IJobExecutionContext context)
		{
			var data = context.MergedJobDataMap;
			AppScheduler.UserConnection.ProcessEngine.ProcessExecutor.Execute((string)data["ProcessName"],
				(IDictionary<string, object>)data["Parameters"]);
			return Task.CompletedTask;
		}
	}
}

namespace BPMSoft.Messaging.Common
{
	public class MsgHeader
	{
		public string Sender { get; set; }
	}

	public interface IMsg
	{
		Guid Id { get; set; }

		object Body { get; set; }

		MsgHeader Header { get; }
	}

	public class SimpleMessage : IMsg
	{
		public Guid Id { get; set; }

		public object Body { get; set; }

		public MsgHeader Header { get; } = new MsgHeader();
	}

	public interface IMsgChannel
	{
		void PostMessage(IMsg message);
	}

	public class MsgChannelManager
	{
		public static MsgChannelManager Instance { get; } = new MsgChannelManager();

		public static bool IsRunning => Instance.Channels.Count > 0;

		public IDictionary<string, IMsgChannel> Channels { get; } = new Dictionary<string, IMsgChannel>();
	}
}
