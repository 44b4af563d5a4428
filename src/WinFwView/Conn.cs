namespace WinFwView
{
    public class Conn { }
}
