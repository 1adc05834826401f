/*
 * Declares token kinds and immutable records for tokens, variables and procedures, all holding
 * plain string and number fields.
 */
namespace PlmCore;

internal enum PlmTokenKind
{
    Identifier,
    Number,
    String,
    Symbol,
    End
}

internal sealed record PlmToken(PlmTokenKind Kind, string Text, int Line, int Column);

internal sealed record PlmVariable(string Name, string CType, string Format, bool IsArray, int Length);

internal sealed record PlmProcedure(string Name, string Body);
