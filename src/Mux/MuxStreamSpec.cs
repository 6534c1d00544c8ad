namespace PriviRen.RC.Mux;

internal enum MuxPriority { Strict, Weighted }

/// <summary>
/// Id is a byte, so at most 256 stream ids can be told apart.
/// </summary>
internal sealed record MuxStreamSpec(byte Id, string Tag, MuxPriority Priority, uint Weight, uint Window);
