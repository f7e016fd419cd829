/// <summary>
/// Pending is the only value the wait loops poll on. A callback moves it to Success or Failed, and
/// only SubscribeToControlChannel ever sets Timeout.
/// </summary>
public enum OperationStatus
{
	Pending,
	Success,
	Failed,
	Timeout
}
