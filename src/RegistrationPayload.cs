public sealed class RegistrationPayload
{
	public string Name;
	public string Value;
	public string Enabled;

	public RegistrationPayload(string name, string value, string enabled)
	{
		this.Name = name;
		this.Value = value;
		this.Enabled = enabled;
	}
}
