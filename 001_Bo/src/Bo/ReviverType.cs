/*
 * Names the pages a Reviver link can open; Reviver.GetReferrerString maps each member to its own
 * referrer code.
 */
namespace Bo
{
    /// <summary>
    /// Enum ReviverType
    /// </summary>
    public enum ReviverType
    {
        Purchase,
        PostInstall,
        PostUninstall,
        Support,
        About,
        Home,
        Renew,
        Banner,
        ProductPage,
        Eula,
        PrivacyPolicy,
        UninstallInstructions
    }
}
