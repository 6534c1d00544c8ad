namespace DDClient;

internal static class DDMMSConfig
{
    public static bool DirectDataLaneCapable => false;
    public static void Load(Action<string> log) => throw new NotImplementedException("issue 5");
}
