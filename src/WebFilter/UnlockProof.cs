namespace WebFilter
{
    public class UnlockProof { }
    public class TokenInfo { }
}
