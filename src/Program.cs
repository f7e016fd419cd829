/*
 * Runs a ServiceHost under ServiceBase.Run and defines a setting record whose flag and level are
 * parsed from strings.
 */
using System;
using System.ServiceProcess;
using System.Net.Mail;

public sealed class ConfigSetting
{
    public string Name;
    public string Value;
    public bool Enabled;
    public int Level;

    public ConfigSetting() { }
    /// <summary>
    /// Enabled text other than true or false, or level text that is not an integer, throws
    /// FormatException; null gives false and 0.
    /// </summary>
    public ConfigSetting(string name, string value, string enabled, string level)
    {
        this.Name = name;
        this.Value = value;
        this.Enabled = System.Convert.ToBoolean(enabled);
        this.Level = System.Convert.ToInt32(level);
    }
}

public static class Program
{
    public static void Main()
    {
        ServiceBase.Run(new ServiceHost());
    }
}
