namespace App.Controls
{
    public class UsageTracker { }
    public class DisplayOptions { }
}
