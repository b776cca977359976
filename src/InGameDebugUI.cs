/// <summary>
/// Holds the last text passed to SetLocalAuthority.
/// </summary>
public static class InGameDebugUI
{
    public static string localAuthority = string.Empty;

    public static void SetLocalAuthority(string text)
    {
        localAuthority = text;
    }
}
