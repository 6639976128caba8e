/*
 * Tests three helper executables, Secrets, HostRunner and WorkspaceFiles, by launching each under
 * mono, writing one JSON request to its stdin, then checking the parsed JSON answer and the exit
 * code. Run finds each helper's exe relative to the test assembly's own output folder, so the
 * helpers must already be built under the same configuration. The unseal tests start from a value
 * produced by a real seal call. The refusal theories replace ROOT with one shared empty temporary
 * folder.
 */
using System.Diagnostics;
using System.Text.Json;
using Xunit;

// Starts each built helper as its caller does, `mono <exe>` with one JSON line on stdin.
public class HelperTests
{
    /// <summary>
    /// AppContext.BaseDirectory is the folder holding the test assembly,
    /// tests/bin/&lt;Configuration&gt;/net10.0.
    /// </summary>
    static readonly DirectoryInfo Output = new DirectoryInfo(AppContext.BaseDirectory);
    // tests/bin/<Configuration>/net10.0: the helpers are built under the same configuration.
    static readonly string Configuration = Output.Parent!.Name;
    /// <summary>
    /// Four parents up from net10.0 passes Configuration, bin and tests, reaching the folder where
    /// each helper project sits beside tests.
    /// </summary>
    static readonly string Top = Output.Parent!.Parent!.Parent!.Parent!.FullName;
    // An empty folder, shared: no test writes to it.
    static readonly string Root = Directory.CreateTempSubdirectory().FullName;

    static (JsonElement Answer, int Exit) Run(string name, string request)
    {
        // For example, in Debug this is Top/Secrets/bin/Debug/net48/Secrets.exe.
        var exe = Path.Combine(Top, name, "bin", Configuration, "net48", name + ".exe");
        // The exe path is quoted so a path containing spaces stays one argument to mono.
        var start = new ProcessStartInfo("mono", $"\"{exe}\"") { RedirectStandardInput = true, RedirectStandardOutput = true };
        using var process = Process.Start(start)!;
        process.StandardInput.WriteLine(request);
        // Closing stdin gives the helper end of input right after the single request line.
        process.StandardInput.Close();
        // Reading all output before WaitForExit keeps the helper from blocking on a full output
        // pipe while the test waits for it to exit.
        var answer = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        // JsonDocument.Parse throws unless the whole output is one JSON document, which fails the
        // test.
        return (JsonDocument.Parse(answer).RootElement, process.ExitCode);
    }

    /// <summary>
    /// Serializing a string yields it quoted and escaped, ready to splice into a JSON request.
    /// </summary>
    static string Quoted(string value) => JsonSerializer.Serialize(value);

    // "aGVsbG8=" sealed under scope "me" and context "token", as a JSON string.
    static string Sealed() => Quoted(Run("Secrets", """{"method":"seal","scope":"me","context":"token","value":"aGVsbG8="}""").Answer.GetProperty("value").GetString()!);

    [Fact]
    public void SealThenUnsealGivesTheValueBack()
    {
        var sealedValue = Sealed();
        // Comparing against the quoted input shows seal did not hand the value back unchanged.
        Assert.NotEqual("\"aGVsbG8=\"", sealedValue);
        // In a $$ raw string single braces are literal JSON and only double braces interpolate.
        var (answer, exit) = Run("Secrets", $$"""{"method":"unseal","scope":"me","context":"token","value":{{sealedValue}}}""");
        Assert.Equal(0, exit);
        Assert.Equal("aGVsbG8=", answer.GetProperty("value").GetString());
    }

    [Fact]
    public void UnsealUnderAnotherContextFails()
    {
        var (answer, exit) = Run("Secrets", $$"""{"method":"unseal","scope":"me","context":"other","value":{{Sealed()}}}""");
        Assert.Equal(70, exit);
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.Equal("secure_storage_unavailable", answer.GetProperty("code").GetString());
    }

    [Fact]
    public void ReadOutputOfAnEmptyOutputFolder()
    {
        var (answer, exit) = Run("HostRunner", $$"""{"permission":"full-access","method":"read_output","outputRoot":{{Quoted(Root)}},"outputScope":"s","channel":"stdout","offset":0,"limit":100}""");
        Assert.Equal(0, exit);
        Assert.True(answer.GetProperty("ok").GetBoolean());
        Assert.Equal("", answer.GetProperty("value").GetProperty("content").GetString());
        Assert.Equal(0, answer.GetProperty("value").GetProperty("totalLength").GetInt32());
    }

    // ROOT stands for Root.
    [Theory]
    [InlineData("""{"method":"read_output","outputRoot":"ROOT","outputScope":"s"}""", "full_access_not_granted")]
    [InlineData("""{"permission":"full-access","executable":"cmd.exe","cwd":"ROOT"}""", "invalid_execution_path")]
    [InlineData("""{"permission":"full-access","method":"read_output","outputRoot":"ROOT/missing","outputScope":"s"}""", "invalid_output_path")]
    [InlineData("""{"permission":"full-access","method":"read_output","outputRoot":"ROOT","outputScope":"s","channel":"stdin","offset":0,"limit":1}""", "invalid_channel")]
    [InlineData("""{"permission":"full-access","method":"read_output","outputRoot":"ROOT","outputScope":"s","channel":"stdout","offset":0,"limit":0}""", "read_range_invalid")]
    public void HostRunnerRefusesBadRequests(string request, string message)
    {
        var (answer, exit) = Run("HostRunner", request.Replace("ROOT", Root));
        // HostRunner refusals exit with 1 and report under message, while WorkspaceFiles refusals
        // below exit with 70 and report under error.
        Assert.Equal(1, exit);
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.Equal(message, answer.GetProperty("message").GetString());
    }

    // ROOT stands for Root, here the workspace root.
    [Theory]
    [InlineData("""{"method":"list","root":"ROOT/missing"}""", "workspace_invalid")]
    [InlineData("""{"method":"list","root":"ROOT","denyRoots":["ROOT"]}""", "workspace_denied")]
    [InlineData("""{"method":"read","root":"ROOT","path":".."}""", "path_denied")]
    [InlineData("""{"method":"read","root":"ROOT","path":".env"}""", "path_denied")]
    [InlineData("""{"method":"read","root":"ROOT","path":"key.pem"}""", "path_denied")]
    [InlineData("""{"method":"search","root":"ROOT","query":""}""", "invalid_query")]
    [InlineData("""{"method":"delete","root":"ROOT"}""", "unknown_method")]
    public void WorkspaceFilesRefusesBadRequests(string request, string error)
    {
        var (answer, exit) = Run("WorkspaceFiles", request.Replace("ROOT", Root));
        Assert.Equal(70, exit);
        Assert.False(answer.GetProperty("ok").GetBoolean());
        Assert.Equal(error, answer.GetProperty("error").GetString());
    }
}
