/*
 * Pairs a validity flag with an error message; Failure builds the invalid case.
 */
namespace App.Pipes;

internal sealed record ValidationResult(bool IsValid, string Error)
{
    public static ValidationResult Failure(string error) => new(false, error);
}
