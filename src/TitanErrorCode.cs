/// <summary>
/// Error codes passed to TitanException.
/// </summary>
public static class TitanErrorCode
{
    public const int UNKNOWN = -1;
}
