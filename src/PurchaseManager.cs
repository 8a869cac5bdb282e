/// <summary>
/// In-app purchases. Only the remove-ads product id is used: LaunchManager reads it as a
/// PlayerPrefs key, which a purchase would set.
/// </summary>
public class PurchaseManager
{
    public static string kProductIDRemoveAds = "removeads";
}
