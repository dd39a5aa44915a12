/*
 * Locates the repository root and the build output of each project, then runs a project's dll
 * through dotnet with redirected pipes. It writes at most one request line to stdin and returns
 * the exit code, the trimmed stdout and stderr. Run parses stdout as one JSON reply. Result and
 * Error build on Run to return either the "result" member or the "error" code. The static
 * Environment dictionary holds overrides that each later launch applies; the StandIns fixture
 * fills it in.
 */
using System.Diagnostics;
using System.Text.Json;

/// <summary>Starts the built program (or a stand-in) as a process and reads its one reply line.</summary>
internal static class Cli
{
    /// <summary>
    /// Walks up from the test's base directory until it finds a folder holding src/Program.csproj.
    /// </summary>
    internal static readonly string Root = Up(new DirectoryInfo(AppContext.BaseDirectory));
    /// <summary>
    /// The base directory is bin/&lt;configuration&gt;/net10.0, so the name of its parent is the
    /// build configuration that the other projects are located under.
    /// </summary>
    private static readonly string Configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
    internal static readonly Dictionary<string, string?> Environment = [];

    private static string Up(DirectoryInfo folder) => File.Exists(Path.Combine(folder.FullName, "src", "Program.csproj")) ? folder.FullName : Up(folder.Parent!);

    /// <summary>
    /// For example, Dll("src/Program") under a Debug build gives
    /// Root/src/bin/Debug/net10.0/Program.dll.
    /// </summary>
    internal static string Dll(string project) => Path.Combine(Root, Path.GetDirectoryName(project)!, "bin", Configuration, "net10.0", Path.GetFileName(project) + ".dll");

    internal static Process Launch(string dll, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(dll);
        foreach (var arg in args) start.ArgumentList.Add(arg);
        // A null value removes the variable from the child's environment instead of setting it to
        // an empty string.
        foreach (var (name, value) in Environment) if (value is null) start.Environment.Remove(name); else start.Environment[name] = value;
        return Process.Start(start)!;
    }

    internal static (int Exit, string Out, string Err) Start(string dll, string? input, params string[] args)
    {
        using var process = Launch(dll, args);
        // Stderr is read in the background before stdin is written and stdout is drained, so a
        // child that fills the stderr pipe cannot block both processes.
        var error = process.StandardError.ReadToEndAsync();
        if (input != null) process.StandardInput.WriteLine(input);
        // Closing stdin gives the child end-of-file after its single request line, or straight
        // away when input is null.
        process.StandardInput.Close();
        var output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output.Trim(), error.Result);
    }

    internal static (int Exit, JsonElement Reply, string Err) Run(object request, params string[] args)
    {
        // A string request is sent exactly as given, which is how the tests send an empty line or
        // pair a blank request with a flag; any other object is serialized to JSON.
        var (exit, output, error) = Start(Dll("src/Program"), request as string ?? JsonSerializer.Serialize(request), args);
        // Clone returns an element that no longer depends on the parsed document.
        return (exit, JsonDocument.Parse(output).RootElement.Clone(), error);
    }

    internal static JsonElement Result(object request)
    {
        var (exit, reply, error) = Run(request);
        Xunit.Assert.True(exit == 0, reply.GetRawText() + error);
        return reply.GetProperty("result");
    }

    /// <summary>
    /// The exit code is not checked here, so this also reads an error from a reply that exited with
    /// code zero.
    /// </summary>
    internal static string Error(object request) => Run(request).Reply.GetProperty("error").GetString()!;
}
