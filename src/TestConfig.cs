using System.DirectoryServices.Protocols;

namespace LdapValidatorGui
{
    // The inputs of one test run, copied from the controls on the UI thread.
    public class TestConfig
    {
        public string Server;
        public string Username;
        public string Password;
        public int Port;
        public int TimeoutSeconds;
        public bool IgnoreCertErrors;
        public string Mode;
        public AuthType Auth;
    }
}
