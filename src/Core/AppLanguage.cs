namespace PelviLio.Core
{
    /// <summary>
    /// Explicit values keep stored settings stable if members are reordered.
    /// </summary>
    public enum AppLanguage
    {
        Korean = 0,
        Chinese = 1,
    }
}
