namespace WinFwView
{
    // A firewall change. The time is kept in UTC; Time converts it to and from local time.
    public sealed class FirewallChange
    {
        /// <summary>
        /// The stored value; Time converts it for display and input.
        /// </summary>
        public System.DateTime Utc;
        public System.DateTime Time
        {
            get { return WebFilter.DateTimeConvert.ToLocal(Utc); }
            set { Utc = WebFilter.DateTimeConvert.ToUtc(value); }
        }

        /// <summary>
        /// Fields start empty rather than null.
        /// </summary>
        public string Text = "";

        public string Rule = "";

        public string Program = "";

        public bool Alert;
    }
}
