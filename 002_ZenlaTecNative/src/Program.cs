using System.Text;
using System.Text.Json;
using ZenlaTec.Core;

namespace ZenlaTec.Native;

public static class Program
{
    private static readonly object Output = new();

    /// <summary>
    /// Reads one char at a time so nothing past the newline is consumed; a final line without
    /// newline is still returned, and empty input at end gives null.
    /// </summary>
    private static async Task<string?> ReadLineAsync(CancellationToken ct)
    {
        var buffer = new StringBuilder();
        var one = new char[1];
        while (await Console.In.ReadAsync(one.AsMemory(), ct) != 0)
        {
            if (one[0] == '\n') return buffer.ToString();
            if (one[0] != '\r') buffer.Append(one[0]);
            // The cap counts only kept characters, so a line may hold 32 * 1024 of them before
            // throwing.
            if (buffer.Length > 32 * 1024) throw new InvalidDataException("Radio request too large.");
        }
        return buffer.Length == 0 ? null : buffer.ToString();
    }

    /// <summary>
    /// The lock keeps JSON lines from different threads from interleaving on stdout.
    /// </summary>
    private static void Emit(object value)
    {
        lock (Output) Console.WriteLine(JsonSerializer.Serialize(value, VoiceProtocol.Json));
    }

}
