/*
 * Reads one JSON request line from standard input, seals or unseals its base64 value with Windows
 * DPAPI for the current user, and writes one JSON line back. The entropy ties each blob to its
 * scope and context strings. Any exception gives a fixed error object and exit code 70.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;

static class Secrets {
  static int Main() {
    var json = new JavaScriptSerializer { MaxJsonLength = 24 * 1024 * 1024 };
    Console.OutputEncoding = new UTF8Encoding(false);
    try {
      // Strict decoding throws on invalid UTF-8 input, which sends it to the error path.
      Console.InputEncoding = new UTF8Encoding(false, true);
      string line = Console.In.ReadLine();
      if (line == null || line.Length > 20 * 1024 * 1024) throw new ArgumentException();
      var request = json.Deserialize<Dictionary<string, object>>(line);
      string method = (string)request["method"];
      string scope = (string)request["scope"];
      string context = (string)request["context"];
      if (string.IsNullOrWhiteSpace(scope) || scope.Length > 4000 ||
          string.IsNullOrWhiteSpace(context) || context.Length > 4000) {
        throw new ArgumentException();
      }
      // The length prefix keeps different splits apart: scope "ab" with context "c" gives "2:abc",
      // while scope "a" with context "bc" gives "1:abc".
      byte[] entropy = Encoding.UTF8.GetBytes(
          "TADA-Agent-v1:" + scope.Length + ":" + scope + context);
      byte[] data = Convert.FromBase64String((string)request["value"]);
      byte[] output;
      try {
        if (method == "seal") {
          output = ProtectedData.Protect(data, entropy, DataProtectionScope.CurrentUser);
        } else if (method == "unseal") {
          output = ProtectedData.Unprotect(data, entropy, DataProtectionScope.CurrentUser);
        } else {
          throw new ArgumentException();
        }
        try {
          Console.WriteLine(json.Serialize(new {
            ok = true,
            value = Convert.ToBase64String(output),
          }));
        } finally {
          // This runs even when serializing or writing throws.
          Array.Clear(output, 0, output.Length);
        }
      } finally {
        Array.Clear(data, 0, data.Length);
      }
      return 0;
    } catch {
      Console.WriteLine(
          "{\"ok\":false,\"code\":\"secure_storage_unavailable\"}");
      return 70;
    }
  }
}
