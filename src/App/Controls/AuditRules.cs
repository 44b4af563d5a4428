namespace App.Controls
{
    public static class AuditRules { public class AuditSnapshot { } }
}
