public sealed class SmsReceipt
{
	private int id;
	private string date;
	private string mobileNo;
	private int message;
	private string status;

	public SmsReceipt(int id, string date, string mobileNo, int message, string status)
	{
		this.SetId(id);
		this.SetDate(date);
		this.SetMobileNo(mobileNo);
		this.SetMessage(message);
		this.SetStatus(status);
	}

	public int GetId()
	{
		return id;
	}
	public void SetId(int value)
	{
		id = value;
	}
	public string GetDate()
	{
		return date;
	}
	public void SetDate(string value)
	{
		date = value;
	}
	public string GetMobileNo()
	{
		return mobileNo;
	}
	public void SetMobileNo(string value)
	{
		mobileNo = value;
	}
	public int GetMessage()
	{
		return message;
	}
	public void SetMessage(int value)
	{
		message = value;
	}
	public string GetStatus()
	{
		return status;
	}
	public void SetStatus(string value)
	{
		status = value;
	}

	public override bool Equals(object obj)
	{
		SmsReceipt other = obj as SmsReceipt;
		return other != null && id == other.id && date == other.date && mobileNo == other.mobileNo && message == other.message && status == other.status;
	}

	public override int GetHashCode()
	{
		return id ^ message;
	}
}
