using UnityEngine;

/// <summary>
/// Loads another games banner, used in main menu.
/// </summary>
public class OtherGamesBannerLoader : BaseAsyncResourceImageLoader
{
    protected override string GetResourceFormat()
    {
        // A format string with one {0} slot, resolved under Common/OtherGames as a jpg.
        return "Common/OtherGames/{0}.jpg";
    }
}
