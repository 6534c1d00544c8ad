namespace PriviRen.RC.DDClientLinux.Input;

internal interface IInputSink : IDisposable
{
    /// <summary>
    /// Takes one operator input message, in the text form XTestInjector lists.
    /// </summary>
    void Post(string cmd);
}
