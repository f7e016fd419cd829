using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Diagnostics;
using System.ServiceProcess;
using System.Threading;
using System.Timers;
using System.Text;
using System.Net;
using System.Web.Script.Serialization;

using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Collections.Concurrent;

using PubnubApi;
using Newtonsoft.Json.Linq;

using AlveLix;

/// <summary>
/// Joins a control channel to receive its working channel. It then elects one instance per channel
/// by presence join time. The elected instance replays channel history from the stored timetoken,
/// then processes live receipts into the database. The status fields are written by Pubnub
/// callbacks and polled by the blocking wait loops.
/// </summary>
public sealed class ReceiptSyncService
{
	public Guid ClientId;
	public string CurrentChannel;
	private bool keysExpire;
	private DateTime keysExpiry;
	private string controlChannel;
	private OperationStatus subscribeStatus;
	private OperationStatus publishStatus;
	private OperationStatus unsubscribeStatus;
	private OperationStatus hereNowStatus;
	private OperationStatus historyStatus;
	private OperationStatus timeStatus;
	private ConfigSetting pendingSetting;

	private ConcurrentQueue<SmsReceipt> historySmsQueue;
	private ConcurrentQueue<SmsReceipt> liveSmsQueue;
	private ConcurrentQueue<MmsReceipt> historyMmsQueue;
	private ConcurrentQueue<MmsReceipt> liveMmsQueue;
	private bool hereNowCompleted;
	private Guid instanceUuid;
	private bool droppedFromChannel;
	private long currentTimetoken;
	private long historyStart;
	public bool IsLegacyMode;
	public bool IsListening;
	public bool IsStandingAside;
	private bool hasMoreHistory = true;
	public bool NeedsPresenceSync = true;

	/// <summary>
	/// The instance UUID is persisted to the config file on first run so presence sees the same
	/// identity across restarts. A malformed stored value makes Guid.Parse throw here.
	/// </summary>
	public ReceiptSyncService()
	{
		this.controlChannel = StringResolver.GetString(-529994666);
		this.liveSmsQueue = new ConcurrentQueue<SmsReceipt>();
		this.historySmsQueue = new ConcurrentQueue<SmsReceipt>();
		this.liveMmsQueue = new ConcurrentQueue<MmsReceipt>();
		this.historyMmsQueue = new ConcurrentQueue<MmsReceipt>();
		if (string.IsNullOrEmpty(ConfigurationManager.AppSettings[StringResolver.GetString(-529994679)]))
		{
			this.instanceUuid = Guid.NewGuid();
			string path = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, StringResolver.GetString(-529994626));
			Logger.Write(StringResolver.GetString(-529994730) + path);
			Configuration config = ConfigurationManager.OpenExeConfiguration(path);
			config.AppSettings.Settings[StringResolver.GetString(-529994679)].Value = this.instanceUuid.ToString();
			config.Save();
		}
		else
		{
			this.instanceUuid = Guid.Parse(ConfigurationManager.AppSettings[StringResolver.GetString(-529994679)]);
		}

		// Every status starts as Success, so nothing looks in flight before the first request.
		this.subscribeStatus = OperationStatus.Success;
		this.publishStatus = OperationStatus.Success;
		this.unsubscribeStatus = OperationStatus.Success;
		this.hereNowStatus = OperationStatus.Success;
		this.historyStatus = OperationStatus.Success;
		this.timeStatus = OperationStatus.Success;
	}

	public static bool IsRunning = true;

	public Pubnub CreatePubnub()
	{
		PNConfiguration pnConfiguration = new PNConfiguration();
		// If the configured expiry is missing or unparsable, a fixed fallback is used.
		if (!DateTime.TryParse(ConfigurationManager.AppSettings[StringResolver.GetString(-529994706)], out this.keysExpiry))
		{
			this.keysExpiry = new DateTime(2019, 10, 1, 1, 0, 0);
		}

		if (DateTime.Now > this.keysExpiry)
		{
			// keysExpire records which key set was chosen. ProcessQueuedEvents stops the service
			// once it is true and keysExpiry has passed.
			this.keysExpire = false;
			pnConfiguration.PublishKey = StringResolver.GetString(-529994554);
			pnConfiguration.SubscribeKey = StringResolver.GetString(-529994601);
			pnConfiguration.SecretKey = StringResolver.GetString(-529994588);
		}
		else
		{
			this.keysExpire = true;
			pnConfiguration.PublishKey = StringResolver.GetString(-529994399);
			pnConfiguration.SubscribeKey = StringResolver.GetString(-529994442);
			pnConfiguration.SecretKey = StringResolver.GetString(-529994297);
		}
		pnConfiguration.CipherKey = string.Empty;
		pnConfiguration.Secure = true;
		Pubnub pubnub = new Pubnub(pnConfiguration);
		// Set before any subscribe, so presence events and here-now occupants carry instanceUuid.
		// HandlePresenceEvent and HandleHereNowResult compare against it.
		pubnub.ChangeUUID(this.instanceUuid.ToString());
		pubnub.AddListener(new SubscribeCallbackExt((x, y) => HandleMessage(x, y), (x, y) => HandlePresenceEvent(x, y), (x, y) => HandleStatus(x, y)));
		return pubnub;
	}

	public OperationStatus SubscribeToControlChannel(ref Pubnub pubnub)
	{
		this.subscribeStatus = OperationStatus.Pending;
		pubnub.Subscribe<string>().Channels(new string[] { this.controlChannel }).Execute();

		// About 30 polls at one second each. The Pending re-check skips the sleep once a callback
		// has answered. Unlike the other waits, this one returns Timeout instead of exiting the
		// process.
		int timeout = 0;
		while (this.subscribeStatus == OperationStatus.Pending)
		{
			timeout++;
			if (timeout >= 30)
			{
				this.subscribeStatus = OperationStatus.Timeout;
				break;
			}
			if (this.subscribeStatus == OperationStatus.Pending)
			{
				Thread.Sleep(1000);
			}
		}

		return this.subscribeStatus;
	}

	public bool RegisterDevice(ref ReceiptDbContext context, ref Pubnub pubnub)
	{
		bool registered = false;
		// true.ToString() sends "True".
		RegistrationPayload payload = new RegistrationPayload(this.ClientId.ToString(), null, true.ToString());
		if (this.PublishMessage(this.controlChannel, payload, ref pubnub) == OperationStatus.Success)
			registered = this.WaitForSetting(ref context);
		return registered;
	}

	/// <summary>
	/// Loops until a setting arrives, so it waits indefinitely while IsRunning stays true. A
	/// setting whose level is not 1, or whose value is blank, ends the wait with false. A database
	/// failure retries each second with the same setting.
	/// </summary>
	private bool WaitForSetting(ref ReceiptDbContext context)
	{
		bool saved = false;
		bool done = false;
		while (ReceiptSyncService.IsRunning && !done)
		{
			if (this.pendingSetting != null)
			{
				if (this.pendingSetting.Level != 1 || string.IsNullOrWhiteSpace(this.pendingSetting.Value))
				{
					this.pendingSetting = null;
					done = true;
				}
				else
				{
					try
					{
						this.CurrentChannel = this.pendingSetting.Value.Trim();
						context.SaveChannel(this.CurrentChannel);
						done = saved = true;
					}
					catch
					{
						Thread.Sleep(1000);
					}
				}
			}
			else
				Thread.Sleep(1000);
		}
		return saved;
	}

	public OperationStatus SubscribeToChannel(ref Pubnub pubnub)
	{
		// Captured before subscribing. It becomes this instance's join time in presence state, and
		// HandleHereNowResult picks the earliest one.
		DateTime dateTime = DateTime.Now;
		this.subscribeStatus = OperationStatus.Pending;
		Logger.Write(StringResolver.GetString(-529994368) + this.CurrentChannel);
		pubnub.Subscribe<string>().Channels(new string[] { this.CurrentChannel }).WithPresence().Execute();

		int timeout = 0;
		while (this.subscribeStatus == OperationStatus.Pending)
		{
			timeout++;
			if (timeout >= 30)
			{
				this.LeaveChannels(ref pubnub);
				// Environment.Exit ends the whole process with code 1. Nothing after this line
				// runs.
				Environment.Exit(1);
			}
			else if (this.subscribeStatus == OperationStatus.Pending)
			{
				Thread.Sleep(1000);
			}
		}

		// If the subscribe ended Failed, no presence state is set and Failed is returned.
		if (this.subscribeStatus == OperationStatus.Success)
		{
			// subscribeStatus is reused here to track the SetPresenceState result.
			this.subscribeStatus = OperationStatus.Pending;
			Dictionary<string, object> state = new Dictionary<string, object>();
			state.Add(StringResolver.GetString(-529994153), dateTime);
			pubnub.SetPresenceState().Channels(new string[1] { this.CurrentChannel }).State(state).Async(new PNSetStateResultExt((x, y) => HandleSetStateResult(x, y)));

			timeout = 0;
			while (this.subscribeStatus == OperationStatus.Pending)
			{
				timeout++;
				if (timeout >= 30)
				{
					this.LeaveChannels(ref pubnub);
					Environment.Exit(1);
				}
				else if (this.subscribeStatus == OperationStatus.Pending)
				{
					Thread.Sleep(1000);
				}
			}
		}

		return this.subscribeStatus;
	}

	public void UnsubscribeFromChannel(ref Pubnub pubnub)
	{
		Logger.Write(StringResolver.GetString(-529994172) + this.CurrentChannel);
		pubnub.Unsubscribe<string>().Channels(new string[] { this.CurrentChannel }).Execute();
	}

	public void UnsubscribeFromControlChannel(ref Pubnub pubnub)
	{
		Logger.Write(StringResolver.GetString(-529994233) + this.controlChannel);
		pubnub.Unsubscribe<string>().Channels(new string[] { this.controlChannel }).Execute();
	}

	/// <summary>
	/// publishStatus is only moved off Pending by a PNPublishOperation callback. Any other result
	/// lets the loop run out and exit.
	/// </summary>
	public OperationStatus PublishMessage(string channel, object message, ref Pubnub pubnub)
	{
		Logger.Write(StringResolver.GetString(-529994048));
		this.publishStatus = OperationStatus.Pending;
		pubnub.Publish().Message(message).Channel(this.controlChannel).Async(new PNPublishResultExt((x, y) => HandlePublishResult(x, y)));

		int timeout = 0;
		while (this.publishStatus == OperationStatus.Pending)
		{
			timeout++;
			if (timeout >= 30)
			{
				Environment.Exit(1);
			}
			else if (this.publishStatus == OperationStatus.Pending)
			{
				Thread.Sleep(1000);
			}
		}

		return this.publishStatus;
	}

	public OperationStatus UnsubscribePresenceChannel(ref Pubnub pubnub)
	{
		this.unsubscribeStatus = OperationStatus.Pending;
		Logger.Write(StringResolver.GetString(-529993986) + this.CurrentChannel);
		// The suffix forms the presence channel paired with CurrentChannel. Success is reported by
		// HandleStatus on a disconnect category.
		pubnub.Unsubscribe<string>().Channels(new string[1] { this.CurrentChannel + StringResolver.GetString(-529994058) }).Execute();

		int timeout = 0;
		while (this.unsubscribeStatus == OperationStatus.Pending)
		{
			timeout++;
			if (timeout >= 30)
			{
				Environment.Exit(1);
			}
			else if (this.unsubscribeStatus == OperationStatus.Pending)
			{
				Thread.Sleep(1000);
			}
		}

		return this.unsubscribeStatus;
	}

	/// <summary>
	/// Runs until this instance is elected (IsListening), dropped, or the service stops. Standing
	/// aside ends it after the presence unsubscribe succeeds.
	/// </summary>
	public void MonitorPresence(ref ReceiptDbContext context, ref Pubnub pubnub)
	{
		while (!this.IsListening && (ReceiptSyncService.IsRunning && !this.droppedFromChannel))
		{
			// NeedsPresenceSync starts true and is set again by HandlePresenceEvent. An exception
			// before it is cleared leaves it true, so the election is retried on the next pass.
			if (this.NeedsPresenceSync)
			{
				DateTime now = DateTime.Now;
				string log = StringResolver.GetString(-529994080);
				this.hereNowCompleted = false;
				this.hereNowStatus = OperationStatus.Pending;
				try
				{
					log += StringResolver.GetString(-529993915);

					pubnub.HereNow().Channels(new string[] { this.CurrentChannel }).IncludeState(true).IncludeUUIDs(true).Async(new PNHereNowResultEx((x, y) => HandleHereNowResult(x, y)));
					int timeout = 0;
					while (this.hereNowStatus == OperationStatus.Pending)
					{
						timeout++;
						if (timeout >= 30)
						{
							this.LeaveChannels(ref pubnub);
							Environment.Exit(1);
						}
						else if (this.hereNowStatus == OperationStatus.Pending)
						{
							Thread.Sleep(1000);
						}
					}

					if (this.hereNowStatus == OperationStatus.Success)
					{
						log += StringResolver.GetString(-529993966);
						Logger.Write(log, now.ToString(StringResolver.GetString(-529993971)), now.ToString(StringResolver.GetString(-529993950)) + StringResolver.GetString(-529993771) + DateTime.Now.ToString(StringResolver.GetString(-529993950)));
						this.NeedsPresenceSync = false;
						// HandleHereNowResult reports Success before it evaluates the occupants.
						// hereNowCompleted is its last step, so this wait ensures IsListening or
						// IsStandingAside is decided.
						while (!this.hereNowCompleted)
						{
							Thread.Sleep(new TimeSpan(0, 0, 1));
						}
					}
					else
					{
						log += StringResolver.GetString(-529993789);
						Logger.Write(log, now.ToString(StringResolver.GetString(-529993971)), now.ToString(StringResolver.GetString(-529993950)) + StringResolver.GetString(-529993771) + DateTime.Now.ToString(StringResolver.GetString(-529993950)));
					}
				}
				catch
				{
				}
			}
			else if (this.IsStandingAside)
			{
				OperationStatus status;
				do
				{
					try
					{
						status = this.UnsubscribePresenceChannel(ref pubnub);
					}
					catch
					{
						status = OperationStatus.Failed;
					}
					if (status != OperationStatus.Success)
					{
						// A failed presence unsubscribe is retried every 15 minutes. A stop
						// request is checked after each attempt.
						Thread.Sleep(new TimeSpan(0, 15, 0));
					}
					if (!ReceiptSyncService.IsRunning)
						return;

				} while (status != OperationStatus.Success);
				return;
			}
			else
			{
				Thread.Sleep(new TimeSpan(0, 0, 15));
			}
		}
	}

	/// <summary>
	/// Pages forward in 100-message batches, oldest first, from one past the stored timetoken up to
	/// the current server timetoken. HandleHistoryResult advances historyStart and clears
	/// hasMoreHistory on an empty page. A Failed page leaves both unchanged, so the same page is
	/// requested again.
	/// </summary>
	public void RunHistoryLoop(ref ReceiptDbContext context, ref Pubnub pubnub)
	{
		this.hasMoreHistory = true;
		// Sets the end bound first. If the time request fails, the end is long.MaxValue.
		this.RefreshTimetoken(ref pubnub);
		this.historyStart = this.LoadStoredTimetoken(ref context);
		while (this.hasMoreHistory)
		{
			this.historyStatus = OperationStatus.Pending;
			pubnub.History().Channel(this.CurrentChannel).Reverse(true).Start(this.historyStart).End(this.currentTimetoken).Count(100).Async(new PNHistoryResultExt((x, y) => HandleHistoryResult(x, y)));
			int timeout = 0;
			while (this.historyStatus == OperationStatus.Pending)
			{
				timeout++;
				if (timeout >= 30)
				{
					this.LeaveChannels(ref pubnub);
					Environment.Exit(1);
				}
				else if (this.historyStatus == OperationStatus.Pending)
				{
					Thread.Sleep(1000);
				}
			}
		}
	}

	/// <summary>
	/// Drains the history queues once, then the live queues, until listening ends or the service
	/// stops. Each save is followed by storing the current timetoken so a restart resumes history
	/// from there.
	/// </summary>
	public void ProcessQueuedEvents(ref ReceiptDbContext context, ref Pubnub pubnub)
	{
		bool historyPending = true;
		bool hasLiveSms = false;
		bool hasLiveMms = false;
		while (this.IsListening && ReceiptSyncService.IsRunning)
		{
			bool limitHours;
			// When the configured flag is true, running outside 06:00–21:00 stops the whole
			// service, not just this loop.
			if (bool.TryParse(ConfigurationManager.AppSettings[StringResolver.GetString(-529993729)], out limitHours) && limitHours)
			{
				TimeSpan timeOfDay = DateTime.Now.TimeOfDay;
				if (timeOfDay < new TimeSpan(6, 0, 0) || timeOfDay > new TimeSpan(21, 0, 0))
				{
					ReceiptSyncService.IsRunning = false;
					this.IsListening = false;
					break;
				}
			}
			if (this.keysExpire && DateTime.Now > this.keysExpiry)
			{
				ReceiptSyncService.IsRunning = false;
				this.IsListening = false;
				break;
			}

			// historyPending is cleared only after a non-empty save, so history keeps priority
			// until something is written.
			if (historyPending && (this.historySmsQueue.Count > 0 || this.historyMmsQueue.Count > 0))
			{
				Logger.Write(StringResolver.GetString(-529993839));
				List<SmsReceipt> smsReceipts = new List<SmsReceipt>();
				List<MmsReceipt> mmsReceipts = new List<MmsReceipt>();
				int index = 0;
				SmsReceipt sms;
				MmsReceipt mms;
				while (ReceiptSyncService.IsRunning && this.historySmsQueue.TryDequeue(out sms))
				{
					smsReceipts.Add(sms);
					index++;
					// Pauses 50 ms after every 200 items, for example at items 200 and 400.
					if (index % 200 == 0)
						Thread.Sleep(50);
				}
				while (ReceiptSyncService.IsRunning && this.historyMmsQueue.TryDequeue(out mms))
				{
					mmsReceipts.Add(mms);
					index++;
					if (index % 200 == 0)
						Thread.Sleep(50);
				}
				if (ReceiptSyncService.IsRunning && smsReceipts.Count > 0)
				{
					this.SaveSmsReceipts(smsReceipts, ref context);
					this.StoreTimetoken(this.currentTimetoken, ref context);
					this.historySmsQueue = new ConcurrentQueue<SmsReceipt>();
					historyPending = false;
					Thread.Sleep(new TimeSpan(0, 0, 1));
				}

				if (ReceiptSyncService.IsRunning && mmsReceipts.Count > 0)
				{
					this.SaveMmsReceipts(mmsReceipts, ref context);
					this.StoreTimetoken(this.currentTimetoken, ref context);
					this.historyMmsQueue = new ConcurrentQueue<MmsReceipt>();
					historyPending = false;
					Thread.Sleep(new TimeSpan(0, 0, 1));
				}
				continue;
			}

			SmsReceipt peekedSms;
			hasLiveSms = this.liveSmsQueue.TryPeek(out peekedSms);
			if (hasLiveSms)
			{
				Logger.Write(StringResolver.GetString(-529993797));
				List<SmsReceipt> smsReceipts = new List<SmsReceipt>();
				int index = 0;
				do
				{
					this.RefreshTimetoken(ref pubnub);
					// Zero, negative and the long.MaxValue failure value from RefreshTimetoken are
					// invalid. The request is retried every 15 seconds until a usable token
					// arrives or the service stops.
					if (this.currentTimetoken <= 0L || this.currentTimetoken == long.MaxValue)
					{
						Thread.Sleep(new TimeSpan(0, 0, 15));
					}
					if (!ReceiptSyncService.IsRunning)
						break;
				}
				while (this.currentTimetoken <= 0L || this.currentTimetoken == long.MaxValue);
				SmsReceipt sms;
				while (ReceiptSyncService.IsRunning && this.liveSmsQueue.TryDequeue(out sms))
				{
					smsReceipts.Add(sms);
					index++;
					if (index % 200 == 0)
						Thread.Sleep(50);
				}

				if (ReceiptSyncService.IsRunning)
				{
					this.SaveSmsReceipts(smsReceipts, ref context);
					this.StoreTimetoken(this.currentTimetoken, ref context);
					Thread.Sleep(new TimeSpan(0, 0, 1));
				}
			}
			MmsReceipt peekedMms;
			hasLiveMms = this.liveMmsQueue.TryPeek(out peekedMms);
			if (hasLiveMms)
			{
				Logger.Write(StringResolver.GetString(-529993797));
				List<MmsReceipt> mmsReceipts = new List<MmsReceipt>();
				int index = 0;
				do
				{
					this.RefreshTimetoken(ref pubnub);
					if (this.currentTimetoken <= 0L || this.currentTimetoken == long.MaxValue)
					{
						Thread.Sleep(new TimeSpan(0, 0, 15));
					}
					if (!ReceiptSyncService.IsRunning)
						break;
				}
				while (this.currentTimetoken <= 0L || this.currentTimetoken == long.MaxValue);
				MmsReceipt mms;
				while (ReceiptSyncService.IsRunning && this.liveMmsQueue.TryDequeue(out mms))
				{
					mmsReceipts.Add(mms);
					index++;
					if (index % 200 == 0)
						Thread.Sleep(50);
				}

				if (ReceiptSyncService.IsRunning)
				{
					this.SaveMmsReceipts(mmsReceipts, ref context);
					this.StoreTimetoken(this.currentTimetoken, ref context);
					Thread.Sleep(new TimeSpan(0, 0, 1));
				}
			}
			if (!hasLiveSms && !hasLiveMms)
				Thread.Sleep(new TimeSpan(0, 0, 5));
		}
		// Listening ended while still running, which happens when this instance was dropped from
		// the channel. Leftover history is discarded.
		if (ReceiptSyncService.IsRunning && !this.IsListening)
		{
			this.historySmsQueue = new ConcurrentQueue<SmsReceipt>();
			this.historyMmsQueue = new ConcurrentQueue<MmsReceipt>();
			Logger.Write(StringResolver.GetString(-529995709));
		}
	}

	/// <summary>
	/// Updates only receipts whose SMSMsgID already exists and whose date has at least 14
	/// characters; the rest are only logged. The date is read as UTC digits: year in chars 0–3,
	/// then month, day, hour, minute and second in pairs. It is stored as local time. Non-digit
	/// characters make Convert.ToInt32 throw out of this method.
	/// </summary>
	private void SaveSmsReceipts(List<SmsReceipt> receipts, ref ReceiptDbContext context)
	{
		int count = 0;
		string log = string.Empty;
		Logger.Write(StringResolver.GetString(-529995724) + receipts.Count + StringResolver.GetString(-529995738));
		DateTime now = DateTime.Now;

		// Distinct relies on SmsReceipt equality.
		receipts = receipts.Distinct().ToList();

		// One query fetches every existing ID instead of one lookup per receipt.
		List<int> idList = receipts.Select(item => item.GetId()).ToList();
		var query = from smm in context.SMSMsgs
					where idList.Contains(smm.SMSMsgID)
					select smm.SMSMsgID;
		List<int> existingIds = query.ToList();

		// The attached stub has only its key set. Validation would check the whole entity, so it
		// is turned off.
		context.Configuration.ValidateOnSaveEnabled = false;
		foreach (SmsReceipt item in receipts)
		{
			log += StringResolver.GetString(-529995535) + item.GetId() + StringResolver.GetString(-529995628) + item.GetDate() + StringResolver.GetString(-529995640) + item.GetMobileNo() + StringResolver.GetString(-529995615) + item.GetStatus() + StringResolver.GetString(-529995427) + item.GetMessage() + StringResolver.GetString(-529995407);
			if (existingIds.Contains(item.GetId()) && item.GetDate().Length >= 14)
			{
				log += StringResolver.GetString(-529995393);
				count++;
				DateTime universalTime = new DateTime(Convert.ToInt32(item.GetDate().Substring(0, 4)), Convert.ToInt32(item.GetDate().Substring(4, 2)), Convert.ToInt32(item.GetDate().Substring(6, 2)), Convert.ToInt32(item.GetDate().Substring(8, 2)), Convert.ToInt32(item.GetDate().Substring(10, 2)), Convert.ToInt32(item.GetDate().Substring(12, 2)), DateTimeKind.Utc);
				DateTime localTime = universalTime.ToLocalTime();

				SMSMsg smsMsg = new SMSMsg
				{
					SMSMsgID = item.GetId()
				};

				// Attaching a key-only stub and then assigning properties marks just those
				// properties modified. SaveChanges then updates DeliveryStatus and
				// DeliveryTimeStamp without loading the row.
				context.SMSMsgs.Attach(smsMsg);

				smsMsg.DeliveryStatus = item.GetStatus();
				smsMsg.DeliveryTimeStamp = localTime;

				if (!string.IsNullOrWhiteSpace(item.GetStatus()))
					if (item.GetStatus().ToLower().Trim() == StringResolver.GetString(-529995488) || item.GetStatus().ToLower().Trim() == StringResolver.GetString(-529995480)
						|| item.GetStatus().ToLower().Trim() == StringResolver.GetString(-529995312) || item.GetStatus().ToLower().Trim() == StringResolver.GetString(-529995304))
					{
						log += StringResolver.GetString(-529995328);
						try
						{
							string sql = StringResolver.GetString(-529995183) + DateTime.Now.ToString(StringResolver.GetString(-529995235)) + StringResolver.GetString(-529995207) + item.GetId().ToString() + StringResolver.GetString(-529995222) + item.GetId().ToString() + StringResolver.GetString(-529995052);
							context.Database.ExecuteSqlCommand(sql);
						}
						catch
						{
							log += StringResolver.GetString(-529995039);
						}
					}
				// count covers only matched receipts. Changes are flushed every 300, for example
				// after the 300th and 600th, and the final SaveChanges writes the remainder.
				if (count % 300 == 0)
				{
					log += StringResolver.GetString(-529994883);
					context.SaveChanges();
					Thread.Sleep(new TimeSpan(0, 0, 1));
				}
			}
			else
				log += StringResolver.GetString(-529994953);
		}
		log += StringResolver.GetString(-529994786);
		context.SaveChanges();
		Logger.Write(log, now.ToString(StringResolver.GetString(-529993971)), now.ToString(StringResolver.GetString(-529993950)) + StringResolver.GetString(-529993771) + DateTime.Now.ToString(StringResolver.GetString(-529993950)));
	}

	/// <summary>
	/// Each receipt is handled in its own try, so one failed download or insert is logged and the
	/// loop continues. The date is parsed with the same digit layout as SMS receipts but is not
	/// converted from UTC.
	/// </summary>
	private void SaveMmsReceipts(List<MmsReceipt> receipts, ref ReceiptDbContext context)
	{
		string log = string.Empty;
		int count = 0;
		Logger.Write(StringResolver.GetString(-529995724) + receipts.Count + StringResolver.GetString(-529994854));
		DateTime now = DateTime.Now;

		receipts = receipts.Distinct().ToList();

		foreach (MmsReceipt item in receipts)
		{
			log += StringResolver.GetString(-529994818) + item.GetId() + StringResolver.GetString(-529996736) + item.GetMessage() + StringResolver.GetString(-529996687) + item.GetMonth() + StringResolver.GetString(-529996691) + item.GetSubject() + StringResolver.GetString(-529996800) + item.GetUrl() + StringResolver.GetString(-529996746) + item.GetMobileNo() + StringResolver.GetString(-529996760) + item.GetDate() + StringResolver.GetString(-529995407);
			count++;
			try
			{
				DateTime dateTime = new DateTime(Convert.ToInt32(item.GetDate().Substring(0, 4)), Convert.ToInt32(item.GetDate().Substring(4, 2)), Convert.ToInt32(item.GetDate().Substring(6, 2)), Convert.ToInt32(item.GetDate().Substring(8, 2)), Convert.ToInt32(item.GetDate().Substring(10, 2)), Convert.ToInt32(item.GetDate().Substring(12, 2)));
				// This sets the protocol for every connection in the process, not just this
				// download.
				ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
				byte[] buffer;
				using (WebClient wc = new WebClient())
				{
					buffer = wc.DownloadData(item.GetUrl());
				}
				// The downloaded bytes go in as a parameter. Only the text fields are inlined
				// through EscapeSqlLiteral.
				SqlParameter imageParameter = new SqlParameter(StringResolver.GetString(-529996606), SqlDbType.Image)
				{
					Direction = ParameterDirection.Input,
					Size = buffer.Length,
					Value = buffer
				};
				string sql = string.Concat(new string[]
				{
					StringResolver.GetString(-529996560),
					EscapeSqlLiteral(item.GetMonth()),
					StringResolver.GetString(-529996427),
					EscapeSqlLiteral(item.GetSubject()),
					StringResolver.GetString(-529996445),
					EscapeSqlLiteral(item.GetMobileNo()),
					StringResolver.GetString(-529996518),
					dateTime.ToString(StringResolver.GetString(-529995235)),
					StringResolver.GetString(-529996518),
					DateTime.Now.ToString(StringResolver.GetString(-529995235)),
					StringResolver.GetString(-529996543)
				});
				context.Database.ExecuteSqlCommand(sql, imageParameter);
			}
			catch (Exception ex)
			{
				log = log + StringResolver.GetString(-529996530) + ex.ToString();
			}
			// Pauses one second after every 50 receipts, counting failed ones.
			if (count % 50 == 0)
				Thread.Sleep(new TimeSpan(0, 0, 1));
		}
		Logger.Write(log, now.ToString(StringResolver.GetString(-529993971)), now.ToString(StringResolver.GetString(-529993950)) + StringResolver.GetString(-529993771) + DateTime.Now.ToString(StringResolver.GetString(-529993950)));
	}

	/// <summary>
	/// Doubles single quotes for inlining inside a quoted literal, so "it's" becomes "it''s". Null
	/// becomes an empty string.
	/// </summary>
	private static string EscapeSqlLiteral(object value)
	{
		return value == null ? string.Empty : value.ToString().Replace("'", "''");
	}

	private void RefreshTimetoken(ref Pubnub pubnub)
	{
		this.timeStatus = OperationStatus.Pending;
		pubnub.Time().Async(new PNTimeResultExt((x, y) => HandleTimeResult(x, y)));
		int timeout = 0;
		while (this.timeStatus == OperationStatus.Pending)
		{
			timeout++;
			if (timeout >= 30)
			{
				this.LeaveChannels(ref pubnub);
				Environment.Exit(1);
			}
			else if (this.timeStatus == OperationStatus.Pending)
			{
				Thread.Sleep(1000);
			}
		}
		// long.MaxValue marks a failed time request. The live paths retry on it, and history uses
		// it as an open end bound.
		if (this.timeStatus != OperationStatus.Success)
		{
			this.currentTimetoken = long.MaxValue;
		}
		Logger.Write(StringResolver.GetString(-529996508) + this.currentTimetoken.ToString());
	}

	/// <summary>
	/// Retries every minute until the first SystemData row can be read. An empty table makes First
	/// throw, so the retries continue indefinitely. A blank stored value starts from 1.
	/// </summary>
	private long LoadStoredTimetoken(ref ReceiptDbContext context)
	{
		long timetoken = 0L;
		bool loaded = false;
		while (!loaded)
		{
			try
			{
				string stored = context.SystemDatas.First<SystemData>().PNDeliveryReceiptTimeToken;
				if (!string.IsNullOrWhiteSpace(stored))
					timetoken = Convert.ToInt64(stored);
				loaded = true;
				Logger.Write(StringResolver.GetString(-529996339) + stored);
			}
			catch
			{ }
			if (!loaded)
				Thread.Sleep(new TimeSpan(0, 1, 0));
		}
		// Start one past the stored value.
		++timetoken;
		return timetoken;
	}

	/// <summary>
	/// Retries every minute until the write succeeds. The caller is blocked meanwhile.
	/// </summary>
	private void StoreTimetoken(long timetoken, ref ReceiptDbContext context)
	{
		bool stored = false;
		while (!stored)
		{
			try
			{
				context.SaveDeliveryReceiptTimeToken(timetoken.ToString());
				stored = true;
				Logger.Write(StringResolver.GetString(-529996392) + timetoken.ToString());
			}
			catch { }
			if (!stored)
				Thread.Sleep(new TimeSpan(0, 1, 0));
		}
	}

	private void LeaveChannels(ref Pubnub pubnub)
	{
		// A failed presence unsubscribe is swallowed so the channel unsubscribe still runs.
		// UnsubscribePresenceChannel can itself exit the process on timeout.
		try
		{
			this.UnsubscribePresenceChannel(ref pubnub);
		}
		catch
		{ }
		this.UnsubscribeFromChannel(ref pubnub);
	}

	public void HandleStatus(Pubnub pubnub, PNStatus status)
	{
		// Any error status marks subscribeStatus Failed, whatever operation it belongs to.
		if (status.Error)
		{
			Logger.Write(StringResolver.GetString(-529996355) + this.instanceUuid + StringResolver.GetString(-529996194) + status.StatusCode.ToString());
			if (EventLog.SourceExists(StringResolver.GetString(-529996171)))
				EventLog.WriteEntry(StringResolver.GetString(-529996171), StringResolver.GetString(-529996191) + status.ErrorData.Information + StringResolver.GetString(-529996276) + status.StatusCode);
			this.subscribeStatus = OperationStatus.Failed;
		}
		else
		{
			if (this.IsLegacyMode)
			{
				try
				{
					switch (status.Operation)
					{
						case PNOperationType.PNSubscribeOperation:
							switch (status.Category)
							{
								case PNStatusCategory.PNConnectedCategory:
								case PNStatusCategory.PNReconnectedCategory:
									this.subscribeStatus = OperationStatus.Success;
									break;
								default:
									this.subscribeStatus = OperationStatus.Failed;
									break;
							}
							break;
						case PNOperationType.PNUnsubscribeOperation:
							if (status.Category == PNStatusCategory.PNDisconnectedCategory)
								this.unsubscribeStatus = OperationStatus.Success;
							else
								this.unsubscribeStatus = OperationStatus.Failed;
							break;
					}
				}
				catch (Exception ex)
				{
					Logger.Write(StringResolver.GetString(-529996250) + ex.ToString());
				}
				return;
			}
			try
			{
				switch (status.Operation)
				{
					case PNOperationType.PNSubscribeOperation:
						switch (status.Category)
						{
							case PNStatusCategory.PNConnectedCategory:
							case PNStatusCategory.PNReconnectedCategory:
								this.subscribeStatus = OperationStatus.Success;
								break;
							default:
								this.subscribeStatus = OperationStatus.Failed;
								break;
						}
						break;
					case PNOperationType.PNUnsubscribeOperation:
						if (status.Category == PNStatusCategory.PNDisconnectedCategory)
							this.unsubscribeStatus = OperationStatus.Success;
						else
							this.unsubscribeStatus = OperationStatus.Failed;
						break;
				}
			}
			catch (Exception ex)
			{
				Logger.Write(StringResolver.GetString(-529996250) + ex.ToString());
			}
		}
	}

	public void HandlePublishResult(PNPublishResult result, PNStatus status)
	{
		try
		{
			switch (status.Operation)
			{
				case PNOperationType.PNPublishOperation:
					if (!status.Error)
					{
						this.publishStatus = OperationStatus.Success;
					}
					else
					{
						Logger.Write(StringResolver.GetString(-529996034) + this.instanceUuid + StringResolver.GetString(-529996194) + status.StatusCode.ToString());
						if (EventLog.SourceExists(StringResolver.GetString(-529996171)))
							EventLog.WriteEntry(StringResolver.GetString(-529996171), StringResolver.GetString(-529996191) + status.ErrorData.Information + StringResolver.GetString(-529996276) + status.StatusCode);
						this.publishStatus = OperationStatus.Failed;
					}
					break;
			}
		}
		catch (Exception ex)
		{
			Logger.Write(StringResolver.GetString(-529996250) + ex.ToString());
		}
	}

	public void HandleMessage(Pubnub pubnub, PNMessageResult<object> result)
	{
		if (this.IsLegacyMode)
		{
			try
			{
				string message = result.Message.ToString();
				if (message.Contains(StringResolver.GetString(-529996136)) && message.Contains(StringResolver.GetString(-529996160))
					&& message.Contains(StringResolver.GetString(-529996152)))
				{
					Dictionary<string, object> dictionary = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(message);
					ConfigSetting setting = new ConfigSetting(dictionary[StringResolver.GetString(-529996107)].ToString(), dictionary[StringResolver.GetString(-529996128)].ToString(), dictionary[StringResolver.GetString(-529995950)].ToString(), dictionary[StringResolver.GetString(-529996152)].ToString());
					// Only a setting addressed to this ClientId with Enabled false is accepted. A
					// Name that is not a GUID throws and is logged below.
					if (new Guid(setting.Name) == this.ClientId && !setting.Enabled)
					{
						// A non-blank value must be exactly 7 characters after trimming.
						if (!string.IsNullOrWhiteSpace(setting.Value) && setting.Value.Trim().Length != 7)
							throw new Exception(StringResolver.GetString(-529995940));
						this.pendingSetting = setting;
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Write(StringResolver.GetString(-529995926) + ex.ToString());
			}
		}
		else
		{
			try
			{
				string log = StringResolver.GetString(-529995995) + result.Message.ToString();
				DateTime now = DateTime.Now;
				// Receipts are parsed only while this instance holds the channel. Otherwise the
				// message is just logged.
				if (this.IsListening)
				{
					foreach (string json in Regex.Replace(result.Message.ToString(), StringResolver.GetString(-529995793), string.Empty).Replace(StringResolver.GetString(-529995874), string.Empty).Split(new string[] { StringResolver.GetString(-529995898) }, StringSplitOptions.RemoveEmptyEntries))
					{
						// Lowercased before any key test, so every key lookup below works on
						// lowercase text.
						string message = json.ToLower().Replace(StringResolver.GetString(-529995892), string.Empty).Replace(StringResolver.GetString(-529995852), string.Empty).Trim();

						if (!(message.Contains(StringResolver.GetString(-529995844)) && message.Contains(StringResolver.GetString(-529995858))
							&& message.Contains(StringResolver.GetString(-529997757)) && message.Contains(StringResolver.GetString(-529997701))
							&& message.Contains(StringResolver.GetString(-529997717))
							|| message.Contains(StringResolver.GetString(-529997808)) && message.Contains(StringResolver.GetString(-529997817))
							&& message.Contains(StringResolver.GetString(-529997776)) && message.Contains(StringResolver.GetString(-529997784))
							&& message.Contains(StringResolver.GetString(-529997605)) && message.Contains(StringResolver.GetString(-529997627))
							&& message.Contains(StringResolver.GetString(-529997573))))
							return;

						if (message.IndexOf(StringResolver.GetString(-529996136)) != 0)
							message = StringResolver.GetString(-529996136) + message;
						if (!message.Contains(StringResolver.GetString(-529996160)))
							message += StringResolver.GetString(-529996160);
						if (message.Contains(StringResolver.GetString(-529995844)))
						{
							Dictionary<string, object> dictionary = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(message);
							SmsReceipt smsReceipt = new SmsReceipt(Convert.ToInt32(dictionary[StringResolver.GetString(-529995844)].ToString()), dictionary[StringResolver.GetString(-529995858)].ToString(), dictionary[StringResolver.GetString(-529997757)].ToString(), Convert.ToInt32(dictionary[StringResolver.GetString(-529997701)].ToString()),
								dictionary[StringResolver.GetString(-529997717)].ToString());
							this.liveSmsQueue.Enqueue(smsReceipt);
							log = log + StringResolver.GetString(-529997591) + smsReceipt.GetId() + StringResolver.GetString(-529997648) + smsReceipt.GetDate() + StringResolver.GetString(-529995640) + smsReceipt.GetMobileNo() + StringResolver.GetString(-529995615) + smsReceipt.GetStatus() + StringResolver.GetString(-529995427) + smsReceipt.GetMessage();
						}
						else
						{
							Dictionary<string, object> dictionary = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(message);
							MmsReceipt mmsReceipt = new MmsReceipt(Convert.ToInt32(dictionary[StringResolver.GetString(-529997808)].ToString()), dictionary[StringResolver.GetString(-529997817)].ToString(), dictionary[StringResolver.GetString(-529997776)].ToString(), Convert.ToInt32(dictionary[StringResolver.GetString(-529997784)].ToString()),
								dictionary[StringResolver.GetString(-529997605)].ToString(), dictionary[StringResolver.GetString(-529997627)].ToString(), dictionary[StringResolver.GetString(-529997573)].ToString());
							this.liveMmsQueue.Enqueue(mmsReceipt);
							log = log + StringResolver.GetString(-529997657) + mmsReceipt.GetId() + StringResolver.GetString(-529996736) + mmsReceipt.GetMessage() + StringResolver.GetString(-529996687) + mmsReceipt.GetMonth() + StringResolver.GetString(-529996691) + mmsReceipt.GetSubject() + StringResolver.GetString(-529996800) + mmsReceipt.GetUrl() + StringResolver.GetString(-529996746) + mmsReceipt.GetMobileNo() + StringResolver.GetString(-529996760) + mmsReceipt.GetDate();
						}
					}
				}

				Logger.Write(log, now.ToString(StringResolver.GetString(-529993971)), now.ToString(StringResolver.GetString(-529993950)) + StringResolver.GetString(-529993771) + DateTime.Now.ToString(StringResolver.GetString(-529993950)));
			}
			catch (Exception ex)
			{
				Logger.Write(StringResolver.GetString(-529997451) + ex.ToString());
			}
		}
	}

	public void HandlePresenceEvent(Pubnub pubnub, PNPresenceEventResult presenceEvent)
	{
		try
		{
			string log = StringResolver.GetString(-529997515);
			DateTime now = DateTime.Now;
			// This event type requests a new election in MonitorPresence.
			if (presenceEvent.Event.ToLower() == StringResolver.GetString(-529997348))
			{
				this.NeedsPresenceSync = true;
				log += StringResolver.GetString(-529997365);
			}
			// presenceEvent.Uuid is compared with the lowercase form of instanceUuid. A matching
			// event of either kind while listening drops this instance, which ends
			// ProcessQueuedEvents.
			if (this.IsListening && presenceEvent.Uuid == this.instanceUuid.ToString().ToLower())
			{
				if (presenceEvent.Event.ToLower() == StringResolver.GetString(-529997333) || presenceEvent.Event.ToLower() == StringResolver.GetString(-529997419))
				{
					this.droppedFromChannel = true;
					this.IsListening = false;
					log += StringResolver.GetString(-529997439);
				}
			}
			Logger.Write(log, now.ToString(StringResolver.GetString(-529993971)), now.ToString(StringResolver.GetString(-529993950)) + StringResolver.GetString(-529993771) + DateTime.Now.ToString(StringResolver.GetString(-529993950)));
		}
		catch (Exception ex)
		{
			Logger.Write(StringResolver.GetString(-529997451) + ex.ToString());
		}
	}

	public void HandleSetStateResult(PNSetStateResult result, PNStatus status)
	{
		try
		{
			if (!status.Error)
				this.subscribeStatus = OperationStatus.Success;
			else
			{
				Logger.Write(StringResolver.GetString(-529997194) + status.ErrorData.Information);
				this.subscribeStatus = OperationStatus.Failed;
			}
		}
		catch (Exception ex)
		{
			Logger.Write(StringResolver.GetString(-529997451) + ex.ToString());
		}
	}

	public void HandleHereNowResult(PNHereNowResult result, PNStatus status)
	{
		string log = string.Empty;
		try
		{
			if (status.Error)
			{
				Logger.Write(StringResolver.GetString(-529997306) + status.ErrorData.Information);
				this.hereNowStatus = OperationStatus.Failed;
				return;
			}
			// Set before the occupants are evaluated. MonitorPresence then waits for
			// hereNowCompleted, not this status.
			this.hereNowStatus = OperationStatus.Success;
			log = StringResolver.GetString(-529997265);
			DateTime now = DateTime.Now;
			// Starting at now means only joins earlier than now can win. Strict less-than keeps
			// the first occupant on a tie.
			DateTime earliestJoin = DateTime.Now;
			bool isEarliest = false;
			foreach (KeyValuePair<string, PNHereNowChannelData> channel in result.Channels)
			{
				if (channel.Key == this.CurrentChannel)
				{
					foreach (PNHereNowOccupantData occupant in channel.Value.Occupants)
					{
						// Occupants without join state or with a non-GUID uuid take no part in the
						// election.
						if (occupant.State != null && ((Dictionary<string, object>)occupant.State).ContainsKey(StringResolver.GetString(-529994153)))
						{
							Guid occupantId;
							if (Guid.TryParse(occupant.Uuid, out occupantId))
							{
								// DateTime.Parse throws on unreadable state. The catch logs it,
								// and hereNowCompleted is still set so MonitorPresence stops
								// waiting.
								DateTime? joinedAt = DateTime.Parse(((Dictionary<string, object>)occupant.State)[StringResolver.GetString(-529994153)].ToString());
								log = log + StringResolver.GetString(-529997111) + occupantId.ToString() + StringResolver.GetString(-529997061) + (joinedAt.HasValue ? joinedAt.ToString() : StringResolver.GetString(-529997073)) + StringResolver.GetString(-529997163);
								if (joinedAt.HasValue && joinedAt.Value < earliestJoin)
								{
									earliestJoin = joinedAt.Value;
									isEarliest = occupantId == this.instanceUuid;
									log += StringResolver.GetString(-529997155);
									if (isEarliest)
										log += StringResolver.GetString(-529996963);
									else
										log += StringResolver.GetString(-529997163);
								}
							}
						}
					}
				}
			}
			if (isEarliest)
			{
				this.IsListening = true;
				log += StringResolver.GetString(-529996948);
			}
			else
			{
				this.IsStandingAside = true;
				TimeSpan timeOfDay = DateTime.Now.TimeOfDay;
				string period = timeOfDay > new TimeSpan(5, 0, 0) && timeOfDay < new TimeSpan(19, 0, 0) ? StringResolver.GetString(-529996851) : StringResolver.GetString(-529996833);
				log = log + StringResolver.GetString(-529996830) + period;
			}
			Logger.Write(log, now.ToString(StringResolver.GetString(-529993971)), now.ToString(StringResolver.GetString(-529993950)) + StringResolver.GetString(-529993771) + DateTime.Now.ToString(StringResolver.GetString(-529993950)));
		}
		catch (Exception ex)
		{
			Logger.Write(StringResolver.GetString(-529990577) + log + StringResolver.GetString(-529990628) + ex.ToString());
		}
		// Always reached, even after an exception, and after the status-error return is not; that
		// path only sets hereNowStatus to Failed.
		this.hereNowCompleted = true;
	}

	public void HandleTimeResult(PNTimeResult result, PNStatus status)
	{
		if (status.Error)
		{
			Logger.Write(StringResolver.GetString(-529990395) + status.ErrorData.Information);
			this.timeStatus = OperationStatus.Failed;
		}
		else
		{
			// Timetokens are in 100-nanosecond units, so 120 is 12 µs. For example,
			// 15000000000000000 becomes 14999999999999880.
			this.currentTimetoken = result.Timetoken - 120L;
			this.timeStatus = OperationStatus.Success;
		}
	}

	public void HandleHistoryResult(PNHistoryResult result, PNStatus status)
	{
		string message;
		string log = StringResolver.GetString(-529990605);
		try
		{
			if (status.Error)
			{
				Logger.Write(StringResolver.GetString(-529990611) + status.ErrorData.Information);
				this.historyStatus = OperationStatus.Failed;
			}
			else
			{
				DateTime now = DateTime.Now;

				if (result.Messages.Count > 0)
				{
					// The next page starts at this message's timetoken plus one, added below, so
					// the last message is not read twice.
					this.historyStart = result.Messages.Last().Timetoken;
					foreach (PNHistoryItemResult pnHistory in result.Messages)
					{
						// Each history entry has its own try, so one unparsable entry does not
						// lose the rest of the page.
						try
						{
							foreach (string item in Regex.Replace(pnHistory.Entry.ToString().ToLower(), StringResolver.GetString(-529995793), string.Empty).Replace(StringResolver.GetString(-529995874), string.Empty).Split(new string[]
							{
								StringResolver.GetString(-529995898)
							}, StringSplitOptions.RemoveEmptyEntries))
							{
								message = item.Replace(StringResolver.GetString(-529995892), string.Empty).Replace(StringResolver.GetString(-529995852), string.Empty).Trim();

								if (message.Contains(StringResolver.GetString(-529995844)) && message.Contains(StringResolver.GetString(-529995858)) &&
										message.Contains(StringResolver.GetString(-529997757)) && message.Contains(StringResolver.GetString(-529997701)) &&
										message.Contains(StringResolver.GetString(-529997717)) || message.Contains(StringResolver.GetString(-529997808)) &&
										message.Contains(StringResolver.GetString(-529997817)) && message.Contains(StringResolver.GetString(-529997776)) &&
										message.Contains(StringResolver.GetString(-529997784)) && message.Contains(StringResolver.GetString(-529997605)) &&
										message.Contains(StringResolver.GetString(-529997627)) && message.Contains(StringResolver.GetString(-529997573)))
								{
									if (message.IndexOf(StringResolver.GetString(-529996136)) != 0)
										message = StringResolver.GetString(-529996136) + message;
									if (!message.Contains(StringResolver.GetString(-529996160)))
										message += StringResolver.GetString(-529996160);
									if (message.Contains(StringResolver.GetString(-529995844)))
									{
										Dictionary<string, object> dictionary = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(message);
										SmsReceipt smsReceipt = new SmsReceipt(Convert.ToInt32(dictionary[StringResolver.GetString(-529995844)].ToString()), dictionary[StringResolver.GetString(-529995858)].ToString(), dictionary[StringResolver.GetString(-529997757)].ToString(), Convert.ToInt32(dictionary[StringResolver.GetString(-529997701)].ToString()),
											dictionary[StringResolver.GetString(-529997717)].ToString());
										this.historySmsQueue.Enqueue(smsReceipt);
										log = log + StringResolver.GetString(-529990406) + smsReceipt.GetId() + StringResolver.GetString(-529997648) + smsReceipt.GetDate() + StringResolver.GetString(-529995640) + smsReceipt.GetMobileNo() + StringResolver.GetString(-529995615) + smsReceipt.GetStatus() + StringResolver.GetString(-529995427) + smsReceipt.GetMessage();
									}
									else
									{
										Dictionary<string, object> dictionary = (Dictionary<string, object>)new JavaScriptSerializer().DeserializeObject(message);
										MmsReceipt mmsReceipt = new MmsReceipt(Convert.ToInt32(dictionary[StringResolver.GetString(-529997808)].ToString()), dictionary[StringResolver.GetString(-529997817)].ToString(), dictionary[StringResolver.GetString(-529997776)].ToString(), Convert.ToInt32(dictionary[StringResolver.GetString(-529997784)].ToString()),
											dictionary[StringResolver.GetString(-529997605)].ToString(), dictionary[StringResolver.GetString(-529997627)].ToString(), dictionary[StringResolver.GetString(-529997573)].ToString());
										this.historyMmsQueue.Enqueue(mmsReceipt);
										log = log + StringResolver.GetString(-529997657) + mmsReceipt.GetId() + StringResolver.GetString(-529996736) + mmsReceipt.GetMessage() + StringResolver.GetString(-529996687) + mmsReceipt.GetMonth() + StringResolver.GetString(-529996691) + mmsReceipt.GetSubject() + StringResolver.GetString(-529996800) + mmsReceipt.GetUrl() + StringResolver.GetString(-529996746) + mmsReceipt.GetMobileNo() + StringResolver.GetString(-529996760) + mmsReceipt.GetDate();
									}
								}
							}
						}
						catch (Exception ex)
						{
							Logger.Write(StringResolver.GetString(-529990284) + log + StringResolver.GetString(-529990628) + ex.ToString());
						}
					}
					Thread.Sleep(50);
				}
				else
				{
					this.hasMoreHistory = false;
					log = log + StringResolver.GetString(-529990524);
				}
				// A zero start means nothing was stored and no page advanced it, so paging ends.
				if (this.historyStart == 0L)
				{
					this.hasMoreHistory = false;
				}
				else
				{
					++this.historyStart;
				}
				this.historyStatus = OperationStatus.Success;
				Logger.Write(log, now.ToString(StringResolver.GetString(-529993971)), now.ToString(StringResolver.GetString(-529993950)) + StringResolver.GetString(-529993771) + DateTime.Now.ToString(StringResolver.GetString(-529993950)));
			}
		}
		catch (Exception ex)
		{
			// An exception here leaves historyStatus Pending, so RunHistoryLoop times out and
			// exits the process.
			Logger.Write(StringResolver.GetString(-529990284) + log + StringResolver.GetString(-529990628) + ex.ToString());
		}
	}
}
