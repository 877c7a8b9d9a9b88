/*
 * Hosts an in-process SMTP server for tests and records each message it accepts. The constructor
 * picks a loopback port and builds an unencrypted endpoint that can switch to TLS through STARTTLS
 * with a fresh self-signed certificate. It registers this object as the message store, adds a
 * fixed login, and starts serving in the background until Dispose cancels the token. SaveAsync
 * runs for each delivered message and appends a Received entry to Messages, which tests then
 * inspect.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using MimeKit;
using SmtpServer;
using SmtpServer.Authentication;
using SmtpServer.ComponentModel;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace SendSMTPmail.Tests
{
    /// <summary>
    /// An SMTP server on 127.0.0.1 at a free port, with STARTTLS on a self-signed certificate and
    /// login offered only over TLS; it keeps every message it receives.
    /// </summary>
    public class MailServer : MessageStore, IDisposable
    {
        public class Received
        {
            public List<string> Recipients;
            public string User;
            public bool Secure;
            public MimeMessage Message;
        }

        public readonly int Port = FreePort();
        public readonly List<Received> Messages = new List<Received>();
        readonly CancellationTokenSource stop = new CancellationTokenSource();

        public MailServer()
        {
            var options = new SmtpServerOptionsBuilder()
                .ServerName("localhost")
                .Endpoint(b => b.Endpoint(new IPEndPoint(IPAddress.Loopback, Port)).IsSecure(false).AllowUnsecureAuthentication(false).Certificate(SelfSigned()))
                .Build();
            var provider = new ServiceProvider();
            provider.Add(this);
            // Only the pair tester/secret authenticates; any other user name or password is
            // rejected.
            provider.Add(new DelegatingUserAuthenticator((user, pass) => user.Equals("tester") && pass.Equals("secret")));
            _ = new SmtpServer.SmtpServer(options, provider).StartAsync(stop.Token);
        }

        public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
        {
            // Additions from concurrent SMTP sessions are serialized on the list itself.
            lock (Messages)
            {
                Messages.Add(new Received
                {
                    Recipients = transaction.To.Select(m => m.User + "@" + m.Host).ToList(),
                    User = context.Authentication.User,
                    Secure = context.Pipe.IsSecure,
                    Message = MimeMessage.Load(new MemoryStream(buffer.ToArray()))
                });
            }
            return Task.FromResult(SmtpResponse.Ok);
        }

        public static int FreePort()
        {
            // Port 0 lets the operating system assign an unused loopback port, which is read back
            // and then released.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        static X509Certificate2 SelfSigned()
        {
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=localhost", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // The validity window runs from one day ago to one day ahead, so clock skew between
            // client and server does not matter.
            using var cert = request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
            // Round-tripping through PFX gives a certificate that carries its own private key,
            // still usable after key and cert are disposed at the end of this method.
            return X509CertificateLoader.LoadPkcs12(cert.Export(X509ContentType.Pfx), null);
        }

        public void Dispose()
        {
            stop.Cancel();
        }
    }
}
