namespace PlmCore;

internal enum PlmTokenKind
{
    Identifier,
    Number,
    String,
    Symbol,
    End
}
