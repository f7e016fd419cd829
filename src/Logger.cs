using System;
using System.IO;

/// <summary>
/// Serialises log writes from the service's threads and the Pubnub callback threads. Each distinct
/// date string gets its own file under Logs beside the executable.
/// </summary>
public static class Logger
{
	private static readonly object sync = new object();

	public static void Write(string message)
	{
		DateTime now = DateTime.Now;
		Logger.Write(message, now.ToString(StringResolver.GetString(-529993971)), now.ToString(StringResolver.GetString(-529993950)));
	}

	public static void Write(string message, string date, string time)
	{
		string folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
		// Creating the folder inside the lock means a deleted Logs folder is recreated on the next
		// write.
		lock (Logger.sync)
		{
			Directory.CreateDirectory(folder);
			File.AppendAllText(Path.Combine(folder, date + ".log"), time + " " + message + Environment.NewLine);
		}
	}
}
