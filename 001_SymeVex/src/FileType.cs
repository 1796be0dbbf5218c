/// <summary>
/// Enum of seven file kinds, from Mp4 through Spout and Custom.
/// </summary>
public enum FileType
{
    Mp4,
    Mov,
    Webm,
    Hap,
    Png,
    Spout,
    Custom
}
