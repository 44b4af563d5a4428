namespace WinFwView
{
    public class SafeDnsSwitcher { public class AdapterState { } }
}
