namespace App.Controls
{
    public class EntryListView : System.Windows.Forms.Control { }
    public class Q { }
    public class LoginGroup { }
}
