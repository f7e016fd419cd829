using System;
using System.Configuration;
using System.Diagnostics;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using PubnubApi;

public class ServiceHost : ServiceBase
{
    private Thread worker;

    public ServiceHost()
    {
        this.ServiceName = "AlveLix";
    }

    protected override void OnStart(string[] args)
    {
        ReceiptSyncService.IsRunning = true;
        this.worker = new Thread(this.RunWorker) { IsBackground = true };
        this.worker.Start();
    }

    protected override void OnStop()
    {
        ReceiptSyncService.IsRunning = false;
        this.worker.Join(TimeSpan.FromSeconds(20));
    }

    private void RunWorker()
    {
        try
        {
            ReceiptDbContext context = new ReceiptDbContext();
            ReceiptSyncService sync = new ReceiptSyncService();
            sync.ClientId = Guid.Parse(ConfigurationManager.AppSettings["ClientId"]);
            Logger.Write("Reading SystemData");
            sync.CurrentChannel = context.SystemDatas.First().PNChannelSMSReceipt;
            Pubnub pubnub = sync.CreatePubnub();
            if (string.IsNullOrEmpty(sync.CurrentChannel))
            {
                sync.IsLegacyMode = true;
                if (sync.SubscribeToControlChannel(ref pubnub) == OperationStatus.Success)
                    sync.RegisterDevice(ref context, ref pubnub);
                sync.UnsubscribeFromControlChannel(ref pubnub);
                sync.IsLegacyMode = false;
            }
            if (!string.IsNullOrEmpty(sync.CurrentChannel))
            {
                sync.SubscribeToChannel(ref pubnub);
                sync.MonitorPresence(ref context, ref pubnub);
                while (sync.IsListening && ReceiptSyncService.IsRunning)
                {
                    sync.RunHistoryLoop(ref context, ref pubnub);
                    sync.ProcessQueuedEvents(ref context, ref pubnub);
                }
                sync.UnsubscribeFromChannel(ref pubnub);
            }
            Logger.Write("Worker ended");
        }
        catch (Exception ex)
        {
            Logger.Write(ex.ToString());
            this.EventLog.WriteEntry(ex.ToString(), EventLogEntryType.Error);
        }
    }
}
