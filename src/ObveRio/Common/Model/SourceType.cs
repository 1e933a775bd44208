namespace Common.Model
{
    /// <summary>
    /// Who started the program, from its first argument; None when there is none.
    /// </summary>
    public enum SourceType
    {
        None,
        Tellemex,
        Vive
    }
}
