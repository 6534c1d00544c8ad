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

internal static class UiWire
{
    public static byte[] Encode(UiMessage m) => throw new NotImplementedException("issue 4");
    public static UiMessage? Decode(string line) => throw new NotImplementedException("issue 4");

    public sealed class LineReader(Stream s)
    {
        public string? ReadLine() => throw new NotImplementedException("issue 4");
    }
}
