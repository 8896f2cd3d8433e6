using System;
using System.Collections.Generic;

namespace LdapValidatorGui
{
    // What InspectCert reads from the server's certificate, for the certificate tab.
    public class CertDetails
    {
        public string Subject;
        public string Issuer;
        public DateTime NotBefore;
        public DateTime NotAfter;
        public string Thumbprint;
        public bool IsValidChain;
        public List<string> ChainErrors = new List<string>();
    }
}
