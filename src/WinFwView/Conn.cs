namespace WinFwView
{
    public class Conn
    {
        public string Proto;
        public string Local;
        public string Remote;
        public int LocalPort;
        public string State;
        public int Pid;
        public string Process;
        public string Path;
    }
}
