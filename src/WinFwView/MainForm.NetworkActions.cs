namespace WinFwView
{
    public partial class MainForm
    {
    }
}
