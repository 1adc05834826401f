/*
 * Translates one PL/M source file to C on standard output, writing a C runtime embedded as a
 * resource before the generated code. Syntax errors go to standard error as path(line,column), and
 * both they and a wrong argument count give exit code 1.
 */
using LanguageCore;

namespace PlmCore;

internal static class Program
{
    public static int Main(string[] args)
    {
        if (args.Length != 1)
        {
            Console.Error.WriteLine("Usage: PlmCore FILE.plm");
            return 1;
        }
        try
        {
            // Generation finishes before anything is written, so a syntax error leaves standard
            // output empty.
            string generated = new PlmParser(File.ReadAllText(args[0])).Generate();
            using Stream runtime = typeof(Program).Assembly.GetManifestResourceStream("PlmCore.Runtime.rb_runtime.c")!;
            Console.Write(new StreamReader(runtime).ReadToEnd());
            Console.Write(generated);
            return 0;
        }
        catch (LanguageSyntaxException exception)
        {
            LanguageDiagnostic diagnostic = exception.Diagnostic;
            Console.Error.WriteLine($"{args[0]}({diagnostic.Line},{diagnostic.Column}): {diagnostic.Severity}: {diagnostic.Message}");
            return 1;
        }
    }
}
