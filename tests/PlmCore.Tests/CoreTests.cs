/*
 * Checks the translator end to end through PlmRunner. Most tests translate, compile and run a PL/M
 * program and compare its printed output. The error tests instead check the exit code, the
 * standard error text, or the place and message of the parser's diagnostic.
 */
using System.Globalization;
using LanguageCore;

namespace PlmCore.Tests;

public sealed class CoreTests
{
    [Fact]
    public void CoreProgramPrintsWhatItComputes()
    {
        string source = """
            DECLARE TOTAL INTEGER;
            DECLARE I INTEGER;
            DECLARE HALF REAL;
            DECLARE SQUARES(5) INTEGER;

            FILL: PROCEDURE;
                DO I = 0 TO 4;
                    SQUARES(I) := I * I;
                END;
            END FILL;

            CLASSIFY: PROCEDURE;
                IF TOTAL > 20 AND NOT (TOTAL = 25) OR TOTAL < 0 THEN
                    PRINT("big");
                    RETURN;
                ELSE
                    PRINT("small");
                END;
                PRINT("after");
            END CLASSIFY;

            DO;
                CALL FILL;
                TOTAL = 0;
                I := 0;
                DO WHILE I < 5;
                    TOTAL := TOTAL + SQUARES(I);
                    I = I + 1;
                END;
                HALF = TOTAL / 4.0;
                PRINT("Sum:", TOTAL, HALF);
                CALL CLASSIFY;
                DO I = 9 TO 1 BY -4;
                    PRINT(I, (I - 1) * 2 / 4);
                END;
                TOTAL = 25;
                CALL CLASSIFY;
                TOTAL = -5;
                CALL CLASSIFY;
                IF NOT TOTAL > 3 THEN
                    PRINT("not above");
                END;
            END;
            """;

        // Traced: the squares 0,1,4,9,16 sum to 30 and 30/4.0 is 7.5. The first CLASSIFY prints
        // big and its RETURN skips after. BY -4 visits 9, 5 and 1, giving (9-1)*2/4 = 4, then 2,
        // then 0. With 25, NOT (TOTAL = 25) is false, so small and after are printed. With -5 the
        // output is big, which only holds if AND binds tighter than OR. Both = and := assign.
        Assert.Equal("Sum: 30 7.5\nbig\n9 4\n5 2\n1 0\nsmall\nafter\nbig\nnot above\n", PlmRunner.Run(source));
    }

    [Fact]
    public void PrintItemsMayBeginWithAVariable()
    {
        string source = """
            DECLARE N INTEGER;
            DECLARE B(4) BYTE;
            DO;
                N = 4;
                B(0) = 65;
                PRINT(N + 1, B(0), N, B);
                PRINT(N * N > 10);
            END;
            """;

        // B(0) prints as the number 65, but the whole array B prints as text. The comparison 16 >
        // 10 prints 1.
        Assert.Equal("5 65 4 A\n1\n", PlmRunner.Run(source));
    }

    [Fact]
    public void ReadTakesNumbersAndLinesAndKeepsAVariableOnBadInput()
    {
        string source = """
            DECLARE N INTEGER;
            DECLARE M INTEGER;
            DECLARE LINE(32) BYTE;
            DO;
                M = 7;
                READ(N);
                READ(LINE);
                READ(M);
                PRINT(N, LINE, M);
            END;
            """;

        // READ(N) takes 42 despite the surrounding spaces, and READ(LINE) takes the whole next
        // line. READ(M) on "12 apples" fails, so M keeps 7.
        Assert.Equal("42 hello world 7\n", PlmRunner.Run(source, " 42 \nhello world\n12 apples\n"));
    }

    [Fact]
    public void ArgumentsAreCountedAndEmptyPastTheLast()
    {
        string source = """DO; PRINT(ARG_COUNT(), ARG(0), ARG(1), ARG(2)); END;""";

        // ARG_COUNT gives 2 for two arguments, and ARG(0) is the first of them. ARG(2) is past the
        // last and prints empty, which leaves a trailing space before the newline.
        Assert.Equal("2 first second \n", PlmRunner.Run(source, string.Empty, "first", "second"));
    }

    [Fact]
    public void DateTimeNowIsTheCurrentTime()
    {
        double printed = double.Parse(PlmRunner.Run("DO; PRINT(DATETIME_NOW()); END;"), CultureInfo.InvariantCulture);

        // DATETIME_NOW prints Unix seconds. The window of a minute either side absorbs the time
        // spent compiling and running.
        Assert.InRange(printed, DateTimeOffset.UtcNow.ToUnixTimeSeconds() - 60.0, DateTimeOffset.UtcNow.ToUnixTimeSeconds() + 60.0);
    }

    [Fact]
    public void UndeclaredVariableIsReportedWithItsPlaceAndExitCodeOne()
    {
        string directory = Directory.CreateTempSubdirectory("plm").FullName;
        (int exitCode, string output, string error) = PlmRunner.Translate("DO;\n    PRINT(1);\n    X = 2;\nEND;\n", directory);
        // The directory is deleted before the asserts, so a failing assert does not leave it
        // behind.
        Directory.Delete(directory, recursive: true);

        Assert.Equal(1, exitCode);
        Assert.Equal(string.Empty, output);
        Assert.Equal($"{Path.Combine(directory, "program.plm")}(3,5): Error: Variable 'X' is not declared.", error.TrimEnd());
    }

    [Theory]
    [InlineData("DECLARE X WORD;\nDO; END;", 1, 11, "Unsupported declaration type 'WORD'")]
    [InlineData("DO;\n/* never closed\nEND;", 2, 1, "Unterminated block comment.")]
    [InlineData("DO;\n    PRINT(\"never closed);\nEND;", 2, 11, "Unterminated string literal.")]
    [InlineData("DO;\n    CALL MISSING;\nEND;", 2, 10, "Procedure 'MISSING' is not declared.")]
    [InlineData("P: PROCEDURE;\nEND Q;\nDO; END;", 2, 5, "Procedure end label does not match")]
    [InlineData("DECLARE X INTEGER;\n", 2, 1, "A main DO ... END block is required.")]
    public void ParserErrorsNameTheirPlace(string source, int line, int column, string message)
    {
        LanguageSyntaxException exception = Assert.Throws<LanguageSyntaxException>(() => new PlmParser(source).Generate());

        // Only the prefix is compared, so a message may go on with more detail.
        Assert.StartsWith(message, exception.Diagnostic.Message);
        Assert.Equal((line, column), (exception.Diagnostic.Line, exception.Diagnostic.Column));
    }
}
