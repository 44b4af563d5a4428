namespace App.Controls
{
    public class ScriptPackage { }
}
