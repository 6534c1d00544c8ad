using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PriviRen.RC.DDClientLinux.Ui;

internal sealed class UiMessage
{
    public string T { get; set; } = "";
    public Dictionary<string, string>? Fields { get; set; }
    public bool? Ok { get; set; }
    public string? Reason { get; set; }
    public string? Result { get; set; }
    public bool? Trust { get; set; }
    public string? CompanyId { get; set; }
    public string? Password { get; set; }
    public bool? Session { get; set; }
    public bool? Connected { get; set; }
    public bool? Yours { get; set; }
    public string? Id { get; set; }
    public string? Code { get; set; }
    public List<UiTrusted>? Trusted { get; set; }
    public bool? PasswordSet { get; set; }
}

internal sealed class UiTrusted
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Since { get; set; } = "";
}

/// <summary>
/// The helper socket's framing: one JSON object a line, UTF-8, fields left out when null.
/// </summary>
internal static class UiWire
{
    static readonly JsonSerializerOptions s_options = new() { DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull };

    public static byte[] Encode(UiMessage m)
        => Encoding.UTF8.GetBytes(JsonSerializer.Serialize(m, s_options) + "\n");

    /// <summary>Null for a line that is not a message, so one bad line does not end the connection.</summary>
    public static UiMessage? Decode(string line)
    {
        try { return JsonSerializer.Deserialize<UiMessage>(line, s_options); }
        catch (JsonException) { return null; }
    }

    /// <summary>Reads whole lines off a stream; the bytes after a line wait for the next call.</summary>
    public sealed class LineReader(Stream s)
    {
        readonly byte[] _buf = new byte[4096];
        int _start, _end;

        /// <summary>The next line without its newline; at the end of the stream a last unterminated
        /// line is still given, then null.</summary>
        public string? ReadLine()
        {
            var line = new MemoryStream();
            while (true)
            {
                int nl = Array.IndexOf(_buf, (byte)'\n', _start, _end - _start);
                if (nl >= 0)
                {
                    line.Write(_buf, _start, nl - _start);
                    _start = nl + 1;
                    return Encoding.UTF8.GetString(line.ToArray());
                }
                line.Write(_buf, _start, _end - _start);
                _start = 0;
                _end = s.Read(_buf, 0, _buf.Length);
                if (_end == 0) return line.Length > 0 ? Encoding.UTF8.GetString(line.ToArray()) : null;
            }
        }
    }
}
