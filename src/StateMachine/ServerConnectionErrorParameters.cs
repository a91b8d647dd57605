namespace GarleTro.StateMachine
{
    // The page's answer to a server connection error: {"retry": true|false}.
    public class ServerConnectionErrorParameters
    {
        public bool Retry { get; set; }
    }
}
