public static class MarketUI
{
    // Whether the market opens by itself the next time the menu shows (set when a game is left).
    public static bool defaultOpen = false;
}
