namespace SC.Common
{
    /// <summary>
    /// The protection products the agent manages.
    /// </summary>
    public enum AlertProducts
    {
        Core,
        Exploit,
        Ransom
    }
}
