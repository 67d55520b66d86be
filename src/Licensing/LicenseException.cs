namespace LeanMcp.Licensing;

/// <summary>
/// Raised when a licence check cannot go on, such as an unreadable validation response.
/// </summary>
public class LicenseException : Exception
{
    public LicenseException(string message) : base(message)
    {
    }
}
