public sealed class MmsReceipt
{
	private int id;
	private string date;
	private string mobileNo;
	private int message;
	private string subject;
	private string month;
	private string url;

	public MmsReceipt(int id, string date, string mobileNo, int message, string subject, string month, string url)
	{
		this.SetId(id);
		this.SetDate(date);
		this.SetMobileNo(mobileNo);
		this.SetMessage(message);
		this.SetSubject(subject);
		this.SetMonth(month);
		this.SetUrl(url);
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
	public string GetSubject()
	{
		return subject;
	}
	public void SetSubject(string value)
	{
		subject = value;
	}
	public string GetMonth()
	{
		return month;
	}
	public void SetMonth(string value)
	{
		month = value;
	}
	public string GetUrl()
	{
		return url;
	}
	public void SetUrl(string value)
	{
		url = value;
	}

	/// <summary>
	/// Two receipts are equal only when all seven fields match; SaveMmsReceipts relies on this for
	/// Distinct.
	/// </summary>
	public override bool Equals(object obj)
	{
		MmsReceipt other = obj as MmsReceipt;
		return other != null && id == other.id && date == other.date && mobileNo == other.mobileNo && message == other.message && subject == other.subject && month == other.month && url == other.url;
	}

	/// <summary>
	/// Only id and message are hashed. Equal receipts always share both, so the hash agrees with
	/// Equals. Receipts differing in other fields just share a bucket.
	/// </summary>
	public override int GetHashCode()
	{
		return id ^ message;
	}
}
