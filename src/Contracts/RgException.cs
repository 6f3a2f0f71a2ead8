namespace Galrodex.RecyclingGuide.Contracts;

/// <summary>
/// An error of the recycling guide, with one of the codes in Constants.Errors.
/// </summary>
public class RgException : Exception
{
    public RgException(string message, string errorCode) : base(message)
    {
        ErrorCode = errorCode;
    }

    public string ErrorCode { get; }
}
