namespace Firewall
{
    public static class RelayClient { public class RelayTimings { } }
}
