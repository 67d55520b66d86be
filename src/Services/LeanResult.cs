namespace LeanMcp.Services;

/// <summary>
/// Outcome of running Lean code: whether it checked, and what Lean printed or the error.
/// </summary>
public record LeanResult(bool IsSuccess, string Output)
{
    public static LeanResult Success(string output) => new(true, output);

    public static LeanResult Error(string message) => new(false, message);
}
