/*
 * Runs one child process described by a single JSON request line on standard input, or returns a
 * slice of output archived by an earlier run, and reports back as JSON lines on standard output.
 * Main checks the request and calls either ReadOutput or Run. Run builds the pipes, a job object
 * and a suspended child, then starts one Drain task per output pipe before resuming the child.
 * Each Drain task forwards decoded text as "output" messages within a character budget shared
 * through the static fields under Gate. When an output root is given, each Drain task also appends
 * DPAPI-encrypted chunks plus a 16-byte index record per chunk, which ReadOutput later
 * binary-searches. Every path ends with one "result" message, including failures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

internal static class HostRunner {
  /// <summary>
  /// Request lines over 2M characters are already rejected in Main, so this limit only has to cover
  /// the largest accepted request and the largest reply.
  /// </summary>
  private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
  /// <summary>
  /// Send takes this lock so the two Drain tasks never interleave JSON lines, and it also guards
  /// emitted, maximum and truncated, which both tasks update.
  /// </summary>
  private static readonly object Gate = new object();
  /// <summary>
  /// Counts characters forwarded across stdout and stderr together; once it reaches maximum, later
  /// text is dropped from messages and truncated becomes true.
  /// </summary>
  private static int emitted;
  private static int maximum = 256 * 1024;
  private static bool truncated;
  /// <summary>
  /// Main sets these before any Drain or ReadOutput runs; a null outputRoot turns archiving off.
  /// </summary>
  private static string outputRoot;
  private static string outputScope;
  private static string successMarker;
  /// <summary>
  /// Only the stdout Drain task sets this, and Run reads it after both tasks finish.
  /// </summary>
  private static bool markerFound;
  /// <summary>
  /// Both tasks read and set this without the lock; once it is true, neither channel archives any
  /// further chunk.
  /// </summary>
  private static volatile bool archiveTruncated;
  /// <summary>
  /// These layouts follow the Win32 SECURITY_ATTRIBUTES, STARTUPINFOW, STARTUPINFOEXW,
  /// PROCESS_INFORMATION and JOBOBJECT_EXTENDED_LIMIT_INFORMATION structures passed to kernel32, so
  /// field order and types must match them.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)] private struct Security { public int length; public IntPtr descriptor; [MarshalAs(UnmanagedType.Bool)] public bool inherit; }
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] private struct Startup { public int cb; public string reserved; public string desktop; public string title; public int x; public int y; public int cx; public int cy; public int xChars; public int yChars; public int fill; public int flags; public short show; public short reservedBytes; public IntPtr reservedData; public IntPtr input; public IntPtr output; public IntPtr error; }
  [StructLayout(LayoutKind.Sequential)] private struct StartupEx { public Startup startup; public IntPtr attributes; }
  [StructLayout(LayoutKind.Sequential)] private struct ProcessInfo { public IntPtr process; public IntPtr thread; public uint processId; public uint threadId; }
  [StructLayout(LayoutKind.Sequential)] private struct BasicLimit { public long processTime; public long jobTime; public uint flags; public UIntPtr minimumWorkingSet; public UIntPtr maximumWorkingSet; public uint activeProcesses; public UIntPtr affinity; public uint priority; public uint scheduling; }
  [StructLayout(LayoutKind.Sequential)] private struct IoCounters { public ulong readOps, writeOps, otherOps, readBytes, writeBytes, otherBytes; }
  [StructLayout(LayoutKind.Sequential)] private struct Limits { public BasicLimit basic; public IoCounters io; public UIntPtr processMemory; public UIntPtr jobMemory; public UIntPtr peakProcessMemory; public UIntPtr peakJobMemory; }
  [DllImport("kernel32.dll", SetLastError = true)] private static extern bool CreatePipe(out IntPtr read, out IntPtr write, ref Security security, uint size);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetHandleInformation(IntPtr handle, uint mask, uint flags);
  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern bool CreateProcess(string app, StringBuilder command, IntPtr processSecurity, IntPtr threadSecurity, bool inherit, uint flags, IntPtr environment, string cwd, ref StartupEx startup, out ProcessInfo info);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern bool InitializeProcThreadAttributeList(IntPtr list, int count, int flags, ref IntPtr size);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern bool UpdateProcThreadAttribute(IntPtr list, uint flags, IntPtr attribute, IntPtr value, IntPtr size, IntPtr previous, IntPtr returned);
  [DllImport("kernel32.dll")] private static extern void DeleteProcThreadAttributeList(IntPtr list);
  [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)] private static extern IntPtr CreateJobObject(IntPtr security, string name);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern bool SetInformationJobObject(IntPtr job, int kind, ref Limits info, uint size);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern bool TerminateJobObject(IntPtr job, uint code);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern bool TerminateProcess(IntPtr process, uint code);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern uint ResumeThread(IntPtr thread);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern uint WaitForSingleObject(IntPtr handle, uint milliseconds);
  [DllImport("kernel32.dll", SetLastError = true)] private static extern bool GetExitCodeProcess(IntPtr process, out uint code);
  [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
  /// <summary>
  /// Binds each encrypted chunk to its scope and channel, so a stdout chunk from one scope does not
  /// unprotect as stderr or under another scope; Drain and ReadOutput must build identical bytes.
  /// </summary>
  private static byte[] Entropy(string channel) { return Encoding.UTF8.GetBytes("TADA-Process-v1:" + outputScope + ":" + channel); }
  private static object ReadOutput(Dictionary<string, object> values) {
    var channel = Text(values, "channel");
    if (channel != "stdout" && channel != "stderr") throw new Exception("invalid_channel");
    var offset = Convert.ToInt32(values["offset"]);
    var limit = Convert.ToInt32(values["limit"]);
    if (offset < 0 || limit < 1 || limit > 32000) throw new Exception("read_range_invalid");
    var data = Path.Combine(outputRoot, channel + ".tada");
    var content = new StringBuilder();
    var emitted = 0;
    var total = 0;
    var position = 0L;
    var index = Path.Combine(outputRoot, channel + ".index");
    if (File.Exists(index)) {
      using (var stream = new FileStream(index, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
      using (var reader = new BinaryReader(stream)) {
        // Each index record holds an int32 count of characters archived before the chunk, an int32
        // character count for the chunk and an int64 byte position of its data record, as Drain
        // writes them.
        var records = stream.Length / 16;
        if (records > 0) {
          stream.Position = (records - 1) * 16;
          var lastStart = reader.ReadInt32();
          var lastCount = reader.ReadInt32();
          // The last record's start plus its count is the total number of characters archived.
          total = checked(lastStart + lastCount);
          long low = 0, high = records;
          // Finds the first record whose start exceeds offset, so the record before it contains
          // offset; with starts 0 and 100 and offset 120, low ends at 2 and record 1 is used.
          while (low < high) { var middle = (low + high) / 2; stream.Position = middle * 16; if (reader.ReadInt32() <= offset) low = middle + 1; else high = middle; }
          stream.Position = Math.Max(0, low - 1) * 16; emitted = reader.ReadInt32(); reader.ReadInt32(); position = reader.ReadInt64();
        }
      }
    }
    // Without an index, total stays 0 and this loop reads nothing, so the content is empty.
    if (File.Exists(data)) using (var stream = new FileStream(data, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
    using (var reader = new BinaryReader(stream)) {
      stream.Position = position;
      while (stream.Position + 4 <= stream.Length && content.Length < limit && emitted < total) {
        var length = reader.ReadInt32();
        if (length < 1 || length > 131072) throw new Exception("output_corrupt");
        // Drain may still be appending, hence FileShare.ReadWrite; a record whose bytes are not
        // all written yet ends the read instead of failing.
        if (stream.Position + length > stream.Length) break;
        var encrypted = reader.ReadBytes(length);
        var bytes = ProtectedData.Unprotect(encrypted, Entropy(channel), DataProtectionScope.CurrentUser);
        var text = Encoding.Unicode.GetString(bytes);
        Array.Clear(bytes, 0, bytes.Length);
        // Only the first decoded chunk can start inside offset; later chunks begin past it, so
        // start is 0 for them.
        var start = Math.Max(0, offset - emitted);
        // When offset lies past the end, count is negative and nothing is added; with a
        // 50-character last chunk at 100 and offset 200, start is 100 and count is -50.
        var count = Math.Min(text.Length - start, limit - content.Length);
        if (count > 0) content.Append(text, start, count);
        emitted += text.Length;
      }
    }
    // The caller continues from nextOffset while truncated is true.
    return new { channel, content = content.ToString(), offset, nextOffset = offset + content.Length, totalLength = total, truncated = offset + content.Length < total };
  }
  private static void Send(object value) { lock (Gate) { Console.WriteLine(Json.Serialize(value)); Console.Out.Flush(); } }
  /// <summary>
  /// Returns null both when the key is missing and when its value is not a string.
  /// </summary>
  private static string Text(Dictionary<string, object> values, string key) { object value; return values.TryGetValue(key, out value) ? value as string : null; }
  /// <summary>
  /// Must follow the native call directly, so the last error still belongs to that call.
  /// </summary>
  private static void Ensure(bool value) { if (!value) throw new Win32Exception(Marshal.GetLastWin32Error()); }
  /// <summary>
  /// Zeroing the handle makes repeated calls harmless, as the finally block in Run relies on.
  /// </summary>
  private static void Close(ref IntPtr value) { if (value != IntPtr.Zero) { CloseHandle(value); value = IntPtr.Zero; } }
  /// <summary>
  /// Builds one command-line token under the Windows backslash and quote rules; a\"b becomes
  /// "a\\\"b", where the backslash is doubled and one more escapes the quote.
  /// </summary>
  private static string Quote(string value) {
    if (value.IndexOf('\0') >= 0) throw new Exception("invalid_argument");
    var output = new StringBuilder("\""); var slashes = 0;
    foreach (var character in value) {
      if (character == '\\') { slashes++; continue; }
      if (character == '"') { output.Append('\\', slashes * 2 + 1); output.Append(character); slashes = 0; continue; }
      output.Append('\\', slashes); slashes = 0; output.Append(character);
    }
    // Trailing backslashes are doubled so the closing quote stays unescaped, as in C:\dir\
    // becoming "C:\dir\\".
    output.Append('\\', slashes * 2);
    return output.Append('"').ToString();
  }
  private static IntPtr EnvironmentBlock(Dictionary<string, object> values) {
    var allowed = new HashSet<string>(new[] { "SystemRoot", "SystemDrive", "WINDIR", "TEMP", "TMP", "USERPROFILE", "LOCALAPPDATA", "APPDATA", "ProgramData", "ComSpec", "PATHEXT", "NUMBER_OF_PROCESSORS", "PROCESSOR_ARCHITECTURE", "PATH", "HTTP_PROXY", "HTTPS_PROXY", "ALL_PROXY", "NO_PROXY" }, StringComparer.OrdinalIgnoreCase);
    var block = new SortedDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    // Starts from the host's own values for allowlisted names only; every other variable is left
    // out of the child.
    foreach (var name in allowed) { var current = Environment.GetEnvironmentVariable(name); if (current != null) block[name] = current; }
    object supplied;
    if (values.TryGetValue("environment", out supplied) && supplied is Dictionary<string, object>) foreach (var pair in (Dictionary<string, object>)supplied) {
      var value = pair.Value as string;
      // An override outside the allowlist, or one that is not a string, fails the request instead
      // of being skipped.
      if (!allowed.Contains(pair.Key) || value == null || value.IndexOf('\0') >= 0) throw new Exception("invalid_environment");
      block[pair.Key] = value;
    }
    var paths = new List<string>();
    string process;
    if (block.TryGetValue("PATH", out process)) paths.Add(process);
    // Machine and user PATH entries are appended after the inherited or supplied PATH, so that one
    // is searched first; duplicates are kept.
    foreach (var target in new[] { EnvironmentVariableTarget.Machine, EnvironmentVariableTarget.User }) {
      var value = Environment.GetEnvironmentVariable("PATH", target);
      if (!string.IsNullOrEmpty(value)) paths.Add(value);
    }
    block["PATH"] = string.Join(";", paths);
    if (!block.ContainsKey("PATHEXT") || string.IsNullOrWhiteSpace(block["PATHEXT"])) block["PATHEXT"] = ".COM;.EXE;.BAT;.CMD";
    var text = new StringBuilder();
    // The sorted dictionary emits variables in case-insensitive name order, each ending in NUL,
    // and the extra NUL ends the block; Run frees this UTF-16 memory.
    foreach (var pair in block) text.Append(pair.Key + "=" + pair.Value + '\0');
    text.Append('\0');
    return Marshal.StringToHGlobalUni(text.ToString());
  }
  private static Task<string> Drain(IntPtr handle, string channel) {
    return Task.Factory.StartNew<string>(() => {
      var buffer = new StringBuilder();
      var pendingMarker = "";
      var decodeRemainder = "";
      // CreateNew fails if this scope directory already holds an archive, so an earlier run is
      // never overwritten. The pipe stream is opened first, so that failure still closes the read
      // handle and the child is not left blocked on a full pipe.
      using (var stream = new FileStream(new Microsoft.Win32.SafeHandles.SafeFileHandle(handle, true), FileAccess.Read, 4096, false))
      using (var archive = outputRoot == null ? null : new BinaryWriter(new FileStream(Path.Combine(outputRoot, channel + ".tada"), FileMode.CreateNew, FileAccess.Write, FileShare.Read)))
      using (var index = outputRoot == null ? null : new BinaryWriter(new FileStream(Path.Combine(outputRoot, channel + ".index"), FileMode.CreateNew, FileAccess.Write, FileShare.Read)))
      using (var reader = new StreamReader(stream, new UTF8Encoding(false, false))) {
        // archived counts characters, not bytes; these counts become the start values in the
        // index.
        var characters = new char[2048]; var archived = 0;
        int read;
        while ((read = reader.Read(characters, 0, characters.Length)) > 0) {
          var value = decodeRemainder + new string(characters, 0, read); decodeRemainder = "";
          // A chunk ending in a high surrogate holds it back for the next chunk, so a surrogate
          // pair never splits across an archive record or an output message.
          if (char.IsHighSurrogate(value[value.Length - 1])) { decodeRemainder = value.Substring(value.Length - 1); value = value.Substring(0, value.Length - 1); }
          read = value.Length;
          // Skips a chunk that held only the surrogate just held back.
          if (read == 0) continue;
          if (channel == "stdout" && !string.IsNullOrEmpty(successMarker)) {
            var scan = pendingMarker + value;
            if (scan.Contains(successMarker)) markerFound = true;
            // Keeps the last marker-length-minus-one characters, so a marker split across chunks
            // is still found; with "DONE", a chunk ending "xDO" keeps "xDO", and a next chunk "NE"
            // yields "xDONE".
            pendingMarker = scan.Substring(Math.Max(0, scan.Length - successMarker.Length + 1));
          }
          // The archive cap is checked against whole chunks; the first chunk that would pass it
          // sets archiveTruncated, and all later chunks are skipped even when smaller.
          if (archive != null && !archiveTruncated && archived + read <= 32 * 1024 * 1024) {
            var clear = Encoding.Unicode.GetBytes(value);
            var encrypted = ProtectedData.Protect(clear, Entropy(channel), DataProtectionScope.CurrentUser);
            Array.Clear(clear, 0, clear.Length);
            var position = archive.BaseStream.Position;
            archive.Write(encrypted.Length); archive.Write(encrypted); archive.Flush();
            // Flushing both writers after each chunk lets a concurrent ReadOutput see whole
            // records.
            index.Write(archived); index.Write(read); index.Write(position); index.Flush();
            archived = checked(archived + read);
          } else if (archive != null) archiveTruncated = true;
          int allowed;
          // With emitted 262000 out of 262144 and a 2048-character chunk, allowed is 144 and
          // truncated becomes true.
          lock (Gate) { allowed = Math.Max(0, Math.Min(read, maximum - emitted)); emitted += allowed; if (allowed < read) truncated = true; }
          // Only the forwarded part goes into the buffer, so the returned text equals what the
          // output messages carried.
          if (0 < allowed) { value = value.Substring(0, allowed); buffer.Append(value); Send(new { type = "output", channel = channel, data = value }); }
        }
      }
      return buffer.ToString();
    });
  }
  private static int Main() {
    Console.InputEncoding = new UTF8Encoding(false);
    Console.OutputEncoding = new UTF8Encoding(false);
    // Any exception below becomes a single result with ok false; Win32 failures report their
    // native error code.
    try {
      var request = Console.ReadLine();
      if (request == null || request.Length > 2 * 1024 * 1024) throw new Exception("invalid_request");
      var values = Json.Deserialize<Dictionary<string, object>>(request);
      // Every request, including read_output, must carry this permission value.
      if (Text(values, "permission") != "full-access") throw new Exception("full_access_not_granted");
      outputRoot = Text(values, "outputRoot"); outputScope = Text(values, "outputScope");
      successMarker = Text(values, "successMarker");
      if (successMarker != null && successMarker.Length > 1000) throw new Exception("invalid_marker");
      if (outputRoot != null && (!Path.IsPathRooted(outputRoot) || !Directory.Exists(outputRoot) || string.IsNullOrEmpty(outputScope))) throw new Exception("invalid_output_path");
      // Reading archived output never starts a process.
      if (Text(values, "method") == "read_output") { if (outputRoot == null) throw new Exception("invalid_output_path"); Send(new { id = "result", ok = true, value = ReadOutput(values) }); return 0; }
      var executable = Text(values, "executable");
      var cwd = Text(values, "cwd");
      if (string.IsNullOrEmpty(executable) || !Path.IsPathRooted(executable) || !File.Exists(executable) || string.IsNullOrEmpty(cwd) || !Path.IsPathRooted(cwd) || !Directory.Exists(cwd)) throw new Exception("invalid_execution_path");
      object argumentValue;
      // JavaScriptSerializer yields an ArrayList for a JSON array; any other value means no
      // arguments.
      var arguments = values.TryGetValue("arguments", out argumentValue) && argumentValue is ArrayList ? (ArrayList)argumentValue : new ArrayList();
      if (arguments.Count > 128) throw new Exception("too_many_arguments");
      // The executable is quoted as the first token, so the child sees it as its first argument.
      var command = new StringBuilder(Quote(executable));
      foreach (var argument in arguments) { if (!(argument is string)) throw new Exception("invalid_argument"); command.Append(' ').Append(Quote((string)argument)); }
      if (command.Length > 30000) throw new Exception("command_too_large");
      var timeout = values.ContainsKey("timeoutMs") ? Convert.ToInt32(values["timeoutMs"]) : 120000;
      // The timeout is clamped to 1 second through 30 minutes; timeoutMs 500 becomes 1000.
      timeout = Math.Max(1000, Math.Min(1800000, timeout));
      return Run(executable, command, cwd, values, timeout);
    } catch (Exception ex) { Send(new { id = "result", ok = false, message = ex is Win32Exception ? "host_execution_failed:" + ((Win32Exception)ex).NativeErrorCode : ex.Message }); return 1; }
  }
  private static int Run(string executable, StringBuilder command, string cwd, Dictionary<string, object> values, int timeout) {
    IntPtr inputRead = IntPtr.Zero, inputWrite = IntPtr.Zero, stdoutRead = IntPtr.Zero, stdoutWrite = IntPtr.Zero;
    IntPtr stderrRead = IntPtr.Zero, stderrWrite = IntPtr.Zero, job = IntPtr.Zero, attributes = IntPtr.Zero;
    IntPtr handles = IntPtr.Zero, environment = IntPtr.Zero;
    var process = new ProcessInfo(); var created = false;
    var stopwatch = Stopwatch.StartNew();
    try {
      // Pipes are made inheritable here; the parent's ends are then cleared of the inherit flag,
      // so only the child's ends pass to the child.
      var security = new Security { length = Marshal.SizeOf(typeof(Security)), inherit = true };
      Ensure(CreatePipe(out stdoutRead, out stdoutWrite, ref security, 0));
      Ensure(SetHandleInformation(stdoutRead, 1, 0));
      Ensure(CreatePipe(out stderrRead, out stderrWrite, ref security, 0));
      Ensure(SetHandleInformation(stderrRead, 1, 0));
      Ensure(CreatePipe(out inputRead, out inputWrite, ref security, 0));
      Ensure(SetHandleInformation(inputWrite, 1, 0));
      // Closing the only write end of stdin gives the child end-of-file at once.
      Close(ref inputWrite);
      var size = IntPtr.Zero;
      // This first call only reports the needed size and is expected to fail, so its result is not
      // checked.
      InitializeProcThreadAttributeList(IntPtr.Zero, 1, 0, ref size);
      attributes = Marshal.AllocHGlobal(size);
      Ensure(InitializeProcThreadAttributeList(attributes, 1, 0, ref size));
      handles = Marshal.AllocHGlobal(IntPtr.Size * 3);
      Marshal.WriteIntPtr(handles, 0, inputRead); Marshal.WriteIntPtr(handles, IntPtr.Size, stdoutWrite); Marshal.WriteIntPtr(handles, IntPtr.Size * 2, stderrWrite);
      // The handle-list attribute limits inheritance to these three pipe ends, even though
      // CreateProcess is told to inherit handles.
      Ensure(UpdateProcThreadAttribute(attributes, 0, (IntPtr)0x00020002, handles, (IntPtr)(IntPtr.Size * 3), IntPtr.Zero, IntPtr.Zero));
      job = CreateJobObject(IntPtr.Zero, null);
      if (job == IntPtr.Zero) throw new Win32Exception(Marshal.GetLastWin32Error());
      // With kill-on-close set, closing the last job handle ends every process still in the job.
      var limits = new Limits(); limits.basic.flags = 0x2000;
      Ensure(SetInformationJobObject(job, 9, ref limits, (uint)Marshal.SizeOf(typeof(Limits))));
      environment = EnvironmentBlock(values);
      var startup = new StartupEx();
      startup.startup.cb = Marshal.SizeOf(typeof(StartupEx));
      startup.startup.flags = 0x00000100;
      startup.startup.input = inputRead; startup.startup.output = stdoutWrite; startup.startup.error = stderrWrite;
      startup.attributes = attributes;
      // No console window, start suspended, extended startup info and a Unicode environment block.
      const uint flags = 0x08000000 | 0x00000004 | 0x00080000 | 0x00000400;
      Ensure(CreateProcess(executable, command, IntPtr.Zero, IntPtr.Zero, true, flags, environment, cwd, ref startup, out process));
      // The child is assigned while still suspended, so any process it starts also belongs to the
      // job.
      Ensure(AssignProcessToJobObject(job, process.process));
      created = true;
      // The parent's copies of the child-side ends are closed so the pipes reach end-of-file once
      // every holder exits.
      Close(ref stdoutWrite); Close(ref stderrWrite); Close(ref inputRead);
      // Drain now owns the read handle, so it is zeroed here to keep the finally block from
      // closing it a second time.
      var stdoutTask = Drain(stdoutRead, "stdout"); stdoutRead=IntPtr.Zero;
      var stderrTask = Drain(stderrRead, "stderr"); stderrRead=IntPtr.Zero;
      // The child is resumed only after both readers are running, so its output is drained as it
      // arrives.
      if (ResumeThread(process.thread) == uint.MaxValue) throw new Win32Exception(Marshal.GetLastWin32Error());
      var wait = WaitForSingleObject(process.process, (uint)timeout);
      Ensure(wait != 0xffffffff);
      var timedOut = wait == 0x00000102;
      // On timeout, the whole job is ended with exit code 124 and then given up to 5 seconds to
      // finish.
      if (timedOut) { TerminateJobObject(job, 124); WaitForSingleObject(process.process, 5000); }
      uint exit; Ensure(GetExitCodeProcess(process.process, out exit));
      // Closing the job kills any leftover descendants that still hold pipe ends, which lets both
      // Drain tasks reach end-of-file.
      Close(ref job);
      // This exception is reported by Main as a failed result.
      if (!Task.WaitAll(new[] { stdoutTask, stderrTask }, 10000)) throw new Exception("output_drain_timeout");
      // truncated covers only forwarded output; outputArchiveComplete separately tells whether
      // every chunk was archived.
      Send(new { id = "result", ok = true, value = new { exitCode = (int)exit, timedOut, stdout = stdoutTask.Result, stderr = stderrTask.Result, truncated, outputArchiveComplete = !archiveTruncated, outputArchiveMaximumBytes = 32 * 1024 * 1024, successMarkerFound = markerFound, durationMs = stopwatch.ElapsedMilliseconds, sandboxMode = "host-full-access", isolationApplied = false, containsCallerControlledContent = true } });
      return 0;
    } finally {
      // On the success path the job is already closed, so nothing is killed here; on failure the
      // job is ended if the child joined it, otherwise the process alone is ended.
      if (process.process != IntPtr.Zero && job != IntPtr.Zero) { if (created) TerminateJobObject(job, 125); else TerminateProcess(process.process, 125); }
      Close(ref job); Close(ref process.thread); Close(ref process.process);
      // Handles already closed or handed to Drain are zero, so these calls do nothing for them.
      Close(ref inputRead); Close(ref inputWrite); Close(ref stdoutRead); Close(ref stdoutWrite); Close(ref stderrRead); Close(ref stderrWrite);
      if (attributes != IntPtr.Zero) { DeleteProcThreadAttributeList(attributes); Marshal.FreeHGlobal(attributes); }
      if (handles != IntPtr.Zero) Marshal.FreeHGlobal(handles);
      if (environment != IntPtr.Zero) Marshal.FreeHGlobal(environment);
    }
  }
}
