namespace LeanMcp;

/// <summary>
/// Categories of errors reported by the Lean checker.
/// </summary>
public enum LeanErrorCategory
{
    /// <summary>
    /// Explicit numeric values fix each category; renumbering would change any stored or
    /// transmitted integer values.
    /// </summary>
    Unknown = 0,
    UnknownIdentifier = 1,
    TypeMismatch = 2,
    UnificationFailure = 3,
    IncompleteProof = 4,
    MissingImport = 5,
    MissingInstance = 6,
    SyntaxError = 7,
    Timeout = 8,
    RequiresMathlib = 9,
    OmegaFailure = 10,
    InvalidMatch = 11,
    SorryInDeclaration = 12
}
