using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.ServiceProcess;
using Newtonsoft.Json;
using System.Web.Script.Serialization;
using System.Data.Entity.Validation;

[RunInstaller(true)]
public sealed class ServiceHostInstaller : System.Configuration.Install.Installer
{
    private IContainer components = null;
    private ServiceProcessInstaller serviceProcessInstaller;
    private ServiceInstaller serviceInstaller;

    public ServiceHostInstaller()
    {
        this.InitializeComponent();
    }
    protected override void Dispose(bool disposing)
    {
        if (disposing && this.components != null)
            this.components.Dispose();
        base.Dispose(disposing);
    }
    private void InitializeComponent()
    {
        this.serviceProcessInstaller = new ServiceProcessInstaller();
        this.serviceInstaller = new ServiceInstaller();
        this.serviceProcessInstaller.Account = ServiceAccount.LocalSystem;
        this.serviceProcessInstaller.Password = null;
        this.serviceProcessInstaller.Username = null;
        this.serviceInstaller.Description = "AlveLix_Description";
        this.serviceInstaller.DisplayName = "AlveLix";
        this.serviceInstaller.ServiceName = "AlveLix";
        this.serviceInstaller.StartType = ServiceStartMode.Automatic;
        this.Installers.AddRange(new System.Configuration.Install.Installer[2]
        {
            this.serviceProcessInstaller,
            this.serviceInstaller
        });
    }
}

public sealed class DataRecord
{

    private string name;
    private DateTime last_updated;
    private Guid csum;
    private int version;

    public DataRecord() { }
    public DataRecord(string name, DateTime last_updated, Guid csum, int version)
    {
        this.SetLabel(name);
        this.SetTimestamp(last_updated);
        this.SetIdentifier(csum);
        this.SetSequence(version);
    }

    public string GetLabel()
    {
        return name;
    }
    public void SetLabel(string value)
    {
        name = value;
    }
    public DateTime GetTimestamp()
    {
        return last_updated;
    }
    public void SetTimestamp(DateTime value)
    {
        last_updated = value;
    }
    public Guid GetIdentifier()
    {
        return csum;
    }
    public void SetIdentifier(Guid value)
    {
        csum = value;
    }
    public int GetSequence()
    {
        return version;
    }
    public void SetSequence(int value)
    {
        version = value;
    }

}
