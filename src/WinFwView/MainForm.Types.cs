namespace WinFwView
{
    public class AttackDialogContext { }
    public class DialogHolder22 { }
    public class GroupStoreHolder { }
}
