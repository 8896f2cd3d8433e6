// Stand-in for the framework's System.DirectoryServices.Protocols, used off Windows: Mono's own copy
// throws NotImplementedException from Bind, SendRequest and Dispose. Only the members that
// MainForm calls. It speaks LDAP v3 itself (RFC 4511's BER messages) over a TcpClient, wrapped in
// an SslStream for SecureSocketLayer: a simple bind, a base search with an (attr=*) filter, and an
// unbind. Negotiate, Ntlm and Kerberos are Windows sign-in (SSPI) and are not rebuilt here: they
// send the same name and password as a simple bind.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace System.DirectoryServices.Protocols
{
    /// <summary>
    /// This enum has fewer members than the framework's AuthType, and its values differ: Basic is 0
    /// here, while the framework numbers Anonymous 0 and Basic 1.
    /// </summary>
    public enum AuthType { Basic, Negotiate, Ntlm, Kerberos }

    /// <summary>
    /// Only Base is defined here, while the framework's SearchScope also has OneLevel and Subtree.
    /// </summary>
    public enum SearchScope { Base }

    public delegate bool VerifyServerCertificateCallback(LdapConnection connection, X509Certificate certificate);

    public class LdapDirectoryIdentifier
    {
        internal readonly string Server;
        internal readonly int Port;

        /// <summary>
        /// The last two arguments are ignored here, while the framework uses UDP when
        /// connectionless is true.
        /// </summary>
        public LdapDirectoryIdentifier(string server, int portNumber, bool fullyQualifiedDnsHostName, bool connectionless)
        {
            Server = server;
            Port = portNumber;
        }
    }

    public class LdapSessionOptions
    {
        public int ProtocolVersion { get; set; } = 3;
        public bool SecureSocketLayer { get; set; }
        public VerifyServerCertificateCallback VerifyServerCertificate { get; set; }
    }

    public class SearchRequest
    {
        internal readonly string DistinguishedName;
        internal readonly string Filter;
        internal readonly SearchScope Scope;
        internal readonly string[] Attributes;

        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            DistinguishedName = distinguishedName;
            Filter = ldapFilter;
            Scope = searchScope;
            Attributes = attributeList;
        }
    }

    public class SearchResponse
    {
        public List<SearchResultEntry> Entries = new List<SearchResultEntry>();
    }

    public class SearchResultEntry
    {
        public SearchResultAttributeCollection Attributes = new SearchResultAttributeCollection();
    }

    public class SearchResultAttributeCollection : Dictionary<string, DirectoryAttribute>
    {
        public SearchResultAttributeCollection() : base(StringComparer.OrdinalIgnoreCase) { }

        public bool Contains(string attributeName) { return ContainsKey(attributeName); }
    }

    public class DirectoryAttribute : List<object> { }

    public class LdapException : Exception
    {
        public int ErrorCode { get; }
        public string ServerErrorMessage { get; }

        public LdapException(int errorCode, string message, string serverErrorMessage) : base(message)
        {
            ErrorCode = errorCode;
            ServerErrorMessage = serverErrorMessage;
        }
    }

    public class LdapConnection : IDisposable
    {
        private readonly LdapDirectoryIdentifier identifier;
        private readonly NetworkCredential credential;
        private TcpClient client;
        private Stream stream;
        private int messageId;

        public TimeSpan Timeout { get; set; }
        public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();

        public LdapConnection(LdapDirectoryIdentifier identifier, NetworkCredential credential, AuthType authType)
        {
            this.identifier = identifier;
            this.credential = credential;
        }

        public void Bind()
        {
            Connect();
            // BindRequest ::= [APPLICATION 0] SEQUENCE { version, name, simple [0] password }
            Send(Tlv(0x60, Int(0x02, SessionOptions.ProtocolVersion), Str(0x04, credential.UserName), Str(0x80, credential.Password)));
            CheckResult(Receive().Value);
        }

        /// <summary>
        /// This returns SearchResponse directly, while the framework's SendRequest takes a
        /// DirectoryRequest and returns a DirectoryResponse that callers cast.
        /// </summary>
        public SearchResponse SendRequest(SearchRequest request)
        {
            // The filter the program sends is a presence filter, (attr=*): [7] attr.
            string present = request.Filter.Trim('(', ')').Split('=')[0];
            List<byte[]> attributes = new List<byte[]>();
            foreach (string a in request.Attributes) attributes.Add(Str(0x04, a));
            Send(Tlv(0x63, Str(0x04, request.DistinguishedName), Int(0x0a, (int)request.Scope), Int(0x0a, 0),
                Int(0x02, 0), Int(0x02, 0), new byte[] { 0x01, 0x01, 0x00 }, Str(0x87, present), Tlv(0x30, attributes.ToArray())));

            SearchResponse response = new SearchResponse();
            while (true)
            {
                Ber op = Receive();
                if (op.Tag == 0x65) { CheckResult(op.Value); return response; }
                // Search references and any other operations are dropped here, while the framework
                // collects references into the response.
                if (op.Tag != 0x64) continue;
                // SearchResultEntry ::= [APPLICATION 4] SEQUENCE { objectName, attributes SEQUENCE OF
                // SEQUENCE { type, vals SET OF value } }
                SearchResultEntry entry = new SearchResultEntry();
                foreach (Ber attribute in Children(Children(op.Value)[1].Value))
                {
                    List<Ber> parts = Children(attribute.Value);
                    DirectoryAttribute values = new DirectoryAttribute();
                    foreach (Ber v in Children(parts[1].Value)) values.Add(Encoding.UTF8.GetString(v.Value));
                    entry.Attributes[Encoding.UTF8.GetString(parts[0].Value)] = values;
                }
                response.Entries.Add(entry);
            }
        }

        public void Dispose()
        {
            if (client == null) return;
            try { Send(new byte[] { 0x42, 0x00 }); } catch (Exception) { }
            client.Close();
            client = null;
        }

        private void Connect()
        {
            if (client != null) return;
            try
            {
                client = new TcpClient(identifier.Server, identifier.Port);
                client.ReceiveTimeout = (int)Timeout.TotalMilliseconds;
                stream = client.GetStream();
                if (!SessionOptions.SecureSocketLayer) return;
                SslStream ssl = new SslStream(stream, false, (sender, certificate, chain, errors) =>
                    SessionOptions.VerifyServerCertificate != null
                        ? SessionOptions.VerifyServerCertificate(this, certificate)
                        : errors == SslPolicyErrors.None);
                stream = ssl;
                ssl.AuthenticateAsClient(identifier.Server);
            }
            catch (AuthenticationException e)
            {
                throw new LdapException(91, "The TLS handshake with the LDAP server failed: " + e.Message, null);
            }
            catch (Exception e) when (e is SocketException || e is IOException)
            {
                throw Failure(e);
            }
        }

        private static LdapException Failure(Exception e)
        {
            Exception inner = e;
            while (inner != null && !(inner is SocketException)) inner = inner.InnerException;
            // Mono reports a receive timeout as WouldBlock.
            SocketError code = inner != null ? ((SocketException)inner).SocketErrorCode : SocketError.Success;
            if (code == SocketError.TimedOut || code == SocketError.WouldBlock)
                return new LdapException(85, "The LDAP server did not answer in time.", null);
            return new LdapException(81, "The LDAP server is not reachable: " + e.Message, null);
        }

        // LDAPResult ::= SEQUENCE { resultCode ENUMERATED, matchedDN, diagnosticMessage, ... }
        private static void CheckResult(byte[] result)
        {
            List<Ber> parts = Children(result);
            int code = ToInt(parts[0].Value);
            if (code != 0)
                throw new LdapException(code, "The LDAP server returned result code " + code + ".", Encoding.UTF8.GetString(parts[2].Value));
        }

        // LDAPMessage ::= SEQUENCE { messageID INTEGER, protocolOp }
        private void Send(byte[] protocolOp)
        {
            byte[] message = Tlv(0x30, Int(0x02, ++messageId), protocolOp);
            try { stream.Write(message, 0, message.Length); }
            catch (IOException e) { throw Failure(e); }
        }

        private Ber Receive()
        {
            // The reply's message ID is not checked against the request's here, while the
            // framework matches each result to its request by ID.
            try { return Children(Read(stream).Value)[1]; }
            catch (IOException e) { throw Failure(e); }
        }

        private class Ber
        {
            public int Tag;
            public byte[] Value;
        }

        private static Ber Read(Stream s)
        {
            Ber ber = new Ber { Tag = ReadByte(s) };
            int length = ReadByte(s);
            if (length >= 0x80)
            {
                int count = length & 0x7f;
                length = 0;
                for (int i = 0; i < count; i++) length = (length << 8) | ReadByte(s);
            }
            ber.Value = new byte[length];
            for (int done = 0; done < length;)
            {
                int n = s.Read(ber.Value, done, length - done);
                if (n <= 0) throw new IOException("The LDAP server closed the connection.");
                done += n;
            }
            return ber;
        }

        private static int ReadByte(Stream s)
        {
            int b = s.ReadByte();
            if (b < 0) throw new IOException("The LDAP server closed the connection.");
            return b;
        }

        private static List<Ber> Children(byte[] value)
        {
            List<Ber> children = new List<Ber>();
            MemoryStream s = new MemoryStream(value);
            while (s.Position < value.Length) children.Add(Read(s));
            return children;
        }

        private static int ToInt(byte[] value)
        {
            int n = 0;
            foreach (byte b in value) n = (n << 8) | b;
            return n;
        }

        private static byte[] Tlv(int tag, params byte[][] parts)
        {
            MemoryStream content = new MemoryStream();
            foreach (byte[] p in parts) content.Write(p, 0, p.Length);
            List<byte> header = new List<byte> { (byte)tag };
            int length = (int)content.Length;
            if (length < 0x80) header.Add((byte)length);
            else
            {
                List<byte> digits = new List<byte>();
                for (int l = length; l > 0; l >>= 8) digits.Insert(0, (byte)l);
                header.Add((byte)(0x80 | digits.Count));
                header.AddRange(digits);
            }
            header.AddRange(content.ToArray());
            return header.ToArray();
        }

        private static byte[] Int(int tag, int value)
        {
            List<byte> digits = new List<byte>();
            do { digits.Insert(0, (byte)value); value >>= 8; } while (value > 0);
            if (digits[0] >= 0x80) digits.Insert(0, 0);
            return Tlv(tag, digits.ToArray());
        }

        private static byte[] Str(int tag, string value)
        {
            return Tlv(tag, Encoding.UTF8.GetBytes(value ?? ""));
        }
    }
}
