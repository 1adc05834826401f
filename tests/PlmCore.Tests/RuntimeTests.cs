/*
 * Exercises the C runtime's built-in routines through PlmRunner, comparing each PL/M program's
 * printed results. It covers random numbers, text conversion of numbers and booleans, strings,
 * regular expressions, JSON files and members, digests and encodings, and integer-keyed handles.
 * Status results and comparisons print as 1 or 0.
 */
namespace PlmCore.Tests;

public sealed class RuntimeTests
{
    [Fact]
    public void RandomNumbersRepeatForASeedAndStayInRange()
    {
        string source = """
            DECLARE FIRST UINT32;
            DECLARE SECOND UINT32;
            DECLARE OK INTEGER;
            DECLARE I INTEGER;
            DECLARE V INTEGER;
            DECLARE X REAL;
            DECLARE BAD INTEGER;
            DECLARE ONES INTEGER;
            DECLARE SIXES INTEGER;
            DO;
                OK = RANDOM_SEED(7);
                FIRST = RANDOM_UINT32();
                SECOND = RANDOM_UINT32();
                OK = RANDOM_SEED(7);
                PRINT((FIRST = RANDOM_UINT32()) AND (SECOND = RANDOM_UINT32()), (FIRST <> SECOND));
                DO I = 1 TO 2000;
                    V = RANDOM_RANGE(1, 6);
                    IF V < 1 OR V > 6 THEN BAD = BAD + 1; END;
                    IF V = 1 THEN ONES = ONES + 1; END;
                    IF V = 6 THEN SIXES = SIXES + 1; END;
                    X = RANDOM_REAL();
                    IF X < 0 OR X >= 1 THEN BAD = BAD + 1; END;
                END;
                PRINT(BAD, (ONES > 0) AND (SIXES > 0));
            END;
            """;

        // Reseeding with 7 repeats the first two draws, and the two draws differ. Over 2000
        // rounds, RANDOM_RANGE stays within 1..6 inclusive and reaches both ends, and RANDOM_REAL
        // stays in [0, 1). BAD, ONES and SIXES are never set before being incremented, so a result
        // of 0 relies on declared variables starting at zero.
        Assert.Equal("1 1\n0 1\n", PlmRunner.Run(source));
    }

    [Fact]
    public void NumbersAndBooleansGoToTextAndBack()
    {
        string source = """
            DECLARE N INT64;
            DECLARE U UINT64;
            DECLARE R REAL;
            DECLARE F BOOLEAN;
            DECLARE OK INTEGER;
            DECLARE TEXT(32) BYTE;
            DO;
                OK = PARSE_INT64("-9000000000", N);
                OK = FORMAT_INT64(N, TEXT, 32);
                PRINT(OK, TEXT);
                OK = PARSE_UINT64("18446744073709551615", U);
                OK = FORMAT_UINT64(U, TEXT, 32);
                PRINT(OK, TEXT);
                OK = PARSE_REAL("2.5e1", R);
                OK = FORMAT_REAL(R / 3, 2, TEXT, 32);
                PRINT(OK, TEXT);
                PRINT(PARSE_BOOLEAN(BOOLEAN_TEXT(TRUE), F), F);
                N = 5;
                PRINT(PARSE_INT64("12x", N), N);
            END;
            """;

        // -9000000000 needs 64 bits, and the UINT64 value is the largest 64-bit unsigned number.
        // "2.5e1" is 25, and 25/3 formatted with 2 decimals gives 8.33. Text from
        // BOOLEAN_TEXT(TRUE) parses back to 1. "12x" is rejected because of its trailing
        // character, and N keeps 5.
        Assert.Equal("1 -9000000000\n1 18446744073709551615\n1 8.33\n1 1\n0 5\n", PlmRunner.Run(source));
    }

    [Fact]
    public void StringsAreCopiedJoinedComparedAndChecked()
    {
        string source = """
            DECLARE OK INTEGER;
            DECLARE TEXT(32) BYTE;
            DECLARE SMALL(4) BYTE;
            DO;
                OK = STRING_COPY(TEXT, 32, "abc");
                OK = STRING_CONCAT(TEXT, 32, TEXT, "!");
                PRINT(TEXT, STRING_LENGTH(TEXT), STRING_EQUALS(TEXT, "abc!"), STRING_EQUALS(TEXT, "abc"));
                TEXT(0) = 195;
                TEXT(1) = 169;
                TEXT(2) = 0;
                PRINT(STRING_UTF8_VALID(TEXT));
                TEXT(1) = 40;
                PRINT(STRING_UTF8_VALID(TEXT));
                PRINT(STRING_COPY(SMALL, 4, "abcdef"), SMALL);
            END;
            """;

        // TEXT is both the destination and the first source of the concat, giving "abc!" of length
        // 4. STRING_EQUALS needs the whole text to match, not a prefix. 195 followed by 169 is a
        // lead byte with a continuation byte, while 40 in second place is not a continuation, so
        // the check fails. The copy of "abcdef" into 4 bytes returns 0 yet leaves "abc" with room
        // for its terminator.
        Assert.Equal("abc! 4 1 0\n1\n0\n0 abc\n", PlmRunner.Run(source));
    }

    [Fact]
    public void RegularExpressionsSearchOrMatchTheWholeText()
    {
        string source = """
            DO;
                PRINT(REGEX_SEARCH("abc123", "[0-9]+"), REGEX_MATCH("abc123", "[0-9]+"));
                PRINT(REGEX_MATCH("abc123", "[a-z]+[0-9]+"), REGEX_SEARCH("abc", "("));
            END;
            """;

        // SEARCH finds the digits anywhere, while MATCH needs the pattern to cover the whole text.
        // The invalid pattern "(" yields 0 rather than ending the run.
        Assert.Equal("1 0\n1 0\n", PlmRunner.Run(source));
    }

    [Fact]
    public void JsonFilesAreWrittenAndReadBack()
    {
        string source = """
            DECLARE TEXT(64) BYTE;
            DECLARE NAME(16) BYTE;
            DECLARE OK INTEGER;
            DO;
                OK = JSON_WRITE_STRING_FILE("name.json", "name", "Ada");
                OK = JSON_READ_FILE("name.json", TEXT, 64);
                OK = JSON_GET_STRING(TEXT, "name", NAME, 16);
                PRINT(OK, NAME);
                OK = JSON_WRITE_FILE("own.json", "[1, 2]");
                PRINT(JSON_READ_FILE("own.json", TEXT, 64), TEXT, JSON_READ_FILE("missing.json", TEXT, 64));
            END;
            """;

        // The files are relative to the working directory, which Execute sets to the temporary
        // directory. The text "[1, 2]" comes back with its spacing, and a missing file gives 0.
        Assert.Equal("1 Ada\n1 [1, 2] 0\n", PlmRunner.Run(source));
    }

    [Fact]
    public void JsonMembersAreFoundOnlyWithTheirType()
    {
        string source = """
            DECLARE JSON(128) BYTE;
            DECLARE TEXT(16) BYTE;
            DECLARE R REAL;
            DECLARE N INTEGER;
            DECLARE B BYTE;
            DECLARE OK INTEGER;
            DO;
                OK = STRING_COPY(JSON, 128, "{""x"": 2.5, ""inner"": {""k"": 1}, ""b"": true, ""s"": ""a\"b\\c""}");
                PRINT(JSON_GET_NUMBER(JSON, "x", R), R, JSON_GET_NUMBER(JSON, "x", N), N);
                PRINT(JSON_GET_BOOLEAN(JSON, "b", B), B, JSON_GET_STRING(JSON, "s", TEXT, 16), TEXT);
                PRINT(JSON_GET_NUMBER(JSON, "k", R), JSON_GET_NUMBER(JSON, "s", R), JSON_GET_STRING(JSON, "inner", TEXT, 16));
                PRINT(JSON_GET_BOOLEAN("{""b"": true", "b", B));
            END;
            """;

        // Doubled quotes in the PL/M literal give one quote, so the JSON holds the escapes \" and
        // \\, and the string comes out as a"b\c. 2.5 read into the INTEGER N prints 2. The nested
        // key "k" is not found, and asking for a member with the wrong type gives 0. The unclosed
        // object gives 0 as well.
        Assert.Equal("1 2.5 1 2\n1 1 1 a\"b\\c\n0 0 0\n0\n", PlmRunner.Run(source));
    }

    [Fact]
    public void JsonEncodeStringEscapesQuotesAndBackslashes()
    {
        string source = """
            DECLARE TEXT(16) BYTE;
            DECLARE OK INTEGER;
            DO;
                OK = JSON_ENCODE_STRING("a""b\c", TEXT, 16);
                PRINT(OK, TEXT);
            END;
            """;

        // "a""b\c" is the four characters a"b\c, since the backslash is not an escape in PL/M. The
        // encoding adds surrounding quotes and escapes both the quote and the backslash.
        Assert.Equal("1 \"a\\\"b\\\\c\"\n", PlmRunner.Run(source));
    }

    [Fact]
    public void DigestsMatchThePublishedVectors()
    {
        string source = """
            DECLARE HEX(80) BYTE;
            DECLARE DATA(3) BYTE;
            DECLARE OK INTEGER;
            DO;
                OK = CRYPTO_SHA1("abc", 3, HEX, 80);
                PRINT(HEX);
                OK = CRYPTO_SHA224("abc", 3, HEX, 80);
                PRINT(HEX);
                DATA(0) = 97;
                DATA(1) = 98;
                DATA(2) = 99;
                OK = CRYPTO_SHA256(DATA, 3, HEX, 80);
                PRINT(OK, HEX);
            END;
            """;

        // DATA holds the character codes of abc, so the byte-array path hashes the same input as
        // the literal.
        Assert.Equal(
            "a9993e364706816aba3e25717850c26c9cd0d89d\n" +
            "23097d223405d8228642a477bda255b32aadbce4bda0b3f7e36c9da7\n" +
            "1 ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad\n",
            PlmRunner.Run(source));
    }

    [Fact]
    public void Base64AndHexDecodeWhatTheyEncode()
    {
        string source = """
            DECLARE TEXT(32) BYTE;
            DECLARE BYTES(32) BYTE;
            DECLARE N INTEGER;
            DECLARE OK INTEGER;
            DO;
                OK = CRYPTO_BASE64_ENCODE("hello", 5, TEXT, 32);
                PRINT(TEXT, CRYPTO_BASE64_DECODE(TEXT, BYTES, 32, N), N, BYTES);
                OK = CRYPTO_HEX_ENCODE("Hi!", 3, TEXT, 32);
                PRINT(TEXT, CRYPTO_HEX_DECODE("48692A", BYTES, 32, N), N, BYTES);
                PRINT(CRYPTO_BASE64_DECODE("aGVsbA=x", BYTES, 32, N), CRYPTO_HEX_DECODE("486", BYTES, 32, N));
            END;
            """;

        // Five bytes encode to eight characters ending in one padding sign. Decoding "48692A"
        // writes three bytes that differ from the encoded text in the last one. BYTES then prints
        // only those three, so the leftover "lo" from "hello" is not shown. An "=" followed by x
        // and an odd count of hex digits are both rejected.
        Assert.Equal("aGVsbG8= 1 5 hello\n486921 1 3 Hi*\n0 0\n", PlmRunner.Run(source));
    }

    [Fact]
    public void Crc32OfTheCheckString()
    {
        // The output is the unsigned checksum printed in decimal.
        Assert.Equal("3421780262\n", PlmRunner.Run("""DO; PRINT(CRYPTO_CRC32("123456789", 9)); END;"""));
    }

    [Fact]
    public void IntegerHandlesKeepTheirOwnKeys()
    {
        string source = """
            DECLARE A INT64;
            DECLARE B INT64;
            DECLARE OK INTEGER;
            DO;
                A = HANDLE_CREATE(HANDLE_INTEGER_INTEGER);
                B = HANDLE_CREATE(HANDLE_INTEGER_INTEGER);
                OK = HANDLE_SET_II(A, 5, 50);
                OK = HANDLE_SET_II(A, -3, 30);
                OK = HANDLE_SET_II(A, 9, 90);
                OK = HANDLE_SET_II(A, 5, 55);
                OK = HANDLE_SET_II(B, 5, 7);
                PRINT(HANDLE_COUNT(A), HANDLE_GET_II(A, 5), HANDLE_GET_II(A, -3), HANDLE_GET_II(A, 4), HANDLE_GET_II(B, 5));
                PRINT(HANDLE_DELETE_INTEGER(A, 9), HANDLE_HAS_INTEGER(A, 9), HANDLE_DELETE_INTEGER(A, 9), HANDLE_COUNT(A));
                PRINT(HANDLE_CLEAR(A), HANDLE_COUNT(A), HANDLE_HAS_INTEGER(A, 5), HANDLE_COUNT(B));
                PRINT(HANDLE_DESTROY(B), HANDLE_COUNT(B), HANDLE_GET_II(B, 5), HANDLE_SET_II(B, 1, 1), HANDLE_CREATE(3));
            END;
            """;

        // Setting key 5 again overwrites it, so A holds 3 keys. A missing key reads as 0, and B
        // keeps its own value 7. The second delete of 9 gives 0, leaving 2 keys. Clearing A leaves
        // B's count at 1. After destroy, B counts 0 and refuses reads and writes, and
        // HANDLE_CREATE(3) gives 0.
        Assert.Equal("3 55 30 0 7\n1 0 0 2\n1 0 0 1\n1 0 0 0 0\n", PlmRunner.Run(source));
    }
}
