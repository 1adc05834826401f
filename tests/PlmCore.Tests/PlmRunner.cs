/*
 * Runs Program.Main in process with the console writers swapped for string writers. It then
 * compiles the emitted C with cc against jansson, libcrypto and zlib in a temporary directory and
 * runs the binary with the given input and arguments. The console swap affects the whole process,
 * which is why test parallelization is disabled for the assembly.
 */
using System.Diagnostics;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PlmCore.Tests;

// Goes the user's way: the start translates PL/M source to C, cc compiles it, the program runs.
internal static class PlmRunner
{
    public static (int ExitCode, string Output, string Error) Translate(string source, string directory)
    {
        string path = Path.Combine(directory, "program.plm");
        File.WriteAllText(path, source);
        // The previous writers are kept so the finally block restores them even if Main throws.
        TextWriter output = Console.Out;
        TextWriter error = Console.Error;
        StringWriter capturedOutput = new();
        StringWriter capturedError = new();
        Console.SetOut(capturedOutput);
        Console.SetError(capturedError);
        try
        {
            int exitCode = Program.Main([path]);
            return (exitCode, capturedOutput.ToString(), capturedError.ToString());
        }
        finally
        {
            Console.SetOut(output);
            Console.SetError(error);
        }
    }

    /// <summary>
    /// Each stage asserts success before the next one starts. The temporary directory is removed in
    /// finally whatever the outcome.
    /// </summary>
    public static string Run(string source, string input = "", params string[] arguments)
    {
        string directory = Directory.CreateTempSubdirectory("plm").FullName;
        try
        {
            (int exitCode, string c, string error) = Translate(source, directory);
            // On failure the translator's standard error text becomes the assert message.
            Assert.True(exitCode == 0, error);
            File.WriteAllText(Path.Combine(directory, "program.c"), c);
            (int ccExit, string ccOutput) = Execute("cc", ["program.c", "-o", "program", "-ljansson", "-lcrypto", "-lz"], string.Empty, directory);
            // On failure the compiler's combined output becomes the assert message.
            Assert.True(ccExit == 0, ccOutput);
            (int programExit, string programOutput) = Execute(Path.Combine(directory, "program"), arguments, input, directory);
            Assert.Equal(0, programExit);
            return programOutput;
        }
        finally
        {
            Directory.Delete(directory, recursive: true);
        }
    }

    private static (int ExitCode, string Output) Execute(string file, string[] arguments, string input, string directory)
    {
        ProcessStartInfo start = new(file, arguments)
        {
            WorkingDirectory = directory,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        using Process process = Process.Start(start)!;
        process.StandardInput.Write(input);
        // Closing standard input gives the program end of input, so it does not wait for more than
        // was supplied.
        process.StandardInput.Close();
        // Standard error is read in the background while standard output is read here, so neither
        // pipe can fill and stall the child.
        Task<string> error = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // Any standard error text is appended after standard output, so Run returns it at the end
        // of the program output.
        return (process.ExitCode, output + error.Result);
    }
}
