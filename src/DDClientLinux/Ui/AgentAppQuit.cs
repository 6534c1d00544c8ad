namespace PriviRen.RC.DDClientLinux.Ui;

sealed partial class AgentApp
{
    public void Quit(string why, bool tellService) => throw new NotImplementedException("issue 4");
}
