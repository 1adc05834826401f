/*
 * Exception that carries a LanguageDiagnostic and uses its message as the exception message.
 */
namespace LanguageCore;

public sealed class LanguageSyntaxException(LanguageDiagnostic diagnostic) : Exception(diagnostic.Message)
{
    public LanguageDiagnostic Diagnostic { get; } = diagnostic;
}
