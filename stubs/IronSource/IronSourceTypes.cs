// Stand-in for the IronSource SDK's small types, written from their callers AdMediation.cs and
// InterstitialAd.cs: IronSourceConfig (client-side callbacks), IronSourcePlacement (a placement's reward)
// and IronSourceError (why a load failed).
public class IronSourceConfig
{
	static IronSourceConfig instance;

	public static IronSourceConfig Instance
	{
		get { return instance ?? (instance = new IronSourceConfig()); }
	}

	/// <summary>True when rewards are told to the app rather than only to the app's server.</summary>
	public bool clientSideCallbacks { get; private set; }

	public void setClientSideCallbacks(bool status)
	{
		clientSideCallbacks = status;
	}
}

public class IronSourcePlacement
{
	readonly string placementName;
	readonly string rewardName;
	readonly int rewardAmount;

	public IronSourcePlacement(string placementName, string rewardName, int rewardAmount)
	{
		this.placementName = placementName;
		this.rewardName = rewardName;
		this.rewardAmount = rewardAmount;
	}

	public string getRewardName() { return rewardName; }
	public int getRewardAmount() { return rewardAmount; }
}

public class IronSourceError
{
	readonly int code;
	readonly string description;

	public IronSourceError(int code, string description)
	{
		this.code = code;
		this.description = description;
	}

	public int getCode() { return code; }
	public string getDescription() { return description; }
}
