namespace SC.Common.SCHelper
{
    /// <summary>
    /// Signature versions come in two forms: the real form is the bare dotted number the core
    /// client records (2026.12.14.01), the display form carries a leading 'v' (v2026.12.14.01).
    /// </summary>
    public static class SCHelper
    {
        public static string GetSignatureDisplayVersion(string version)
        {
            string real = GetSignatureRealVersion(version);
            return real.Length == 0 ? real : "v" + real;
        }

        public static string GetSignatureRealVersion(string version)
        {
            return (version ?? string.Empty).Trim().TrimStart('v', 'V');
        }
    }
}
