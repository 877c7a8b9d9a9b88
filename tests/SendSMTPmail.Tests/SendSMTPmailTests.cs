using System;
using System.IO;
using System.Linq;
using MimeKit;
using Xunit;
using static SendSMTPmail.Tests.SendSMTPmailRunner;

namespace SendSMTPmail.Tests
{
    public class SendSMTPmailTests : IDisposable
    {
        readonly MailServer server = new MailServer();
        readonly string dir = Directory.CreateTempSubdirectory("sendsmtpmail").FullName;
        /// <summary>
        /// Nothing ever writes this file, so it serves as a path that cannot be read.
        /// </summary>
        string Missing => Path.Combine(dir, "missing.txt");

        public void Dispose()
        {
            server.Dispose();
            Directory.Delete(dir, true);
        }

        string WriteFile(string name, string text)
        {
            string path = Path.Combine(dir, name);
            File.WriteAllText(path, text);
            return path;
        }

        (int Exit, string Output) Send(params string[] args)
        {
            // The caller's arguments come after the defaults, so a test can repeat an option such
            // as -port, as the out-of-range case does.
            return Run(new[] { "-u", "me@example.com", "-h", "127.0.0.1", "-port", server.Port.ToString() }.Concat(args).ToArray());
        }

        MailServer.Received Single()
        {
            // Assert.Single fails unless exactly one message arrived and returns that one.
            return Assert.Single(server.Messages);
        }

        [Fact]
        public void UsageIsPrintedWithoutSenderOrRecipients()
        {
            // With no arguments at all, the usage text appears without either "is missing" line.
            var (exit, output) = Run();
            Assert.Equal(1, exit);
            Assert.Contains("Usage: SendSMTPmail -u SENDER -r RECIPIENTS", output);
            Assert.Contains(" -pp FILE", output);
            Assert.Contains("mailer@sendtool.example (C) V", output);
            Assert.Contains(" Built for .NET", output);
            Assert.DoesNotContain("is missing!", output);

            (exit, output) = Run("-u", "me@example.com");
            Assert.Equal(1, exit);
            Assert.StartsWith("Recipients are missing!", output);
            Assert.Contains("Usage:", output);

            (exit, output) = Run("-r", "you@example.org");
            Assert.StartsWith("Sender is missing!", output);
        }

        [Fact]
        public void MessageGoesToEveryRecipientWithItsHeaders()
        {
            var (exit, output) = Send("-r", "a@example.org,b@example.org", "-rcc", "c@example.org", "-rbcc", "d@example.org",
                "-reply", "back@example.com", "-s", "Hello", "-m", "Hi there");
            Assert.Equal(0, exit);
            Assert.Contains("Using mailhost 127.0.0.1 ...", output);
            Assert.Contains("Message successfully sent to a@example.org,b@example.org, CC: c@example.org", output);
            var received = Single();
            Assert.Equal(new[] { "a@example.org", "b@example.org", "d@example.org", "c@example.org" }, received.Recipients);
            MimeMessage message = received.Message;
            Assert.Equal("me@example.com", message.From.ToString());
            Assert.Equal("a@example.org, b@example.org", message.To.ToString());
            Assert.Equal("c@example.org", message.Cc.ToString());
            Assert.Equal("back@example.com", message.ReplyTo.ToString());
            Assert.Equal("Hello", message.Subject);
            // The body gains a trailing newline that the -m text did not have.
            Assert.Equal("Hi there\n", message.TextBody);
        }

        [Fact]
        public void BccHidesTheMainRecipients()
        {
            // Recipients may also be separated by semicolons, and -bcc moves the main recipients
            // into the envelope only, leaving the To header empty.
            Assert.Equal(0, Send("-r", "a@example.org;b@example.org", "-bcc", "-m", "Hi").Exit);
            var received = Single();
            Assert.Equal(new[] { "a@example.org", "b@example.org" }, received.Recipients);
            Assert.Empty(received.Message.To);
        }

        [Fact]
        public void SendErrorsEndWithTheirCodes()
        {
            // A freshly freed port has no listener, so the connection fails and the program exits
            // with 5.
            var (exit, output) = Run("-u", "me@example.com", "-r", "a@example.org", "-h", "127.0.0.1", "-port", MailServer.FreePort().ToString());
            Assert.Equal(5, exit);
            Assert.Contains("Sendmail SmtpException: ", output);
            // Port 65536 is out of range and ends with 10 before anything reaches the server.
            Assert.Equal(10, Send("-r", "a@example.org", "-port", "65536").Exit);
            Assert.Empty(server.Messages);
        }

        [Fact]
        public void BodyFileFollowsTheTextAfterABlankLineAndHtmlIsSentAsHtml()
        {
            string body = WriteFile("body.html", "<p>From the file</p>");
            Assert.Equal(0, Send("-r", "a@example.org", "-m", "<h1>Hi</h1>", "-b", body, "-html").Exit);
            MimeMessage message = Single().Message;
            Assert.Equal("text/html", message.Body.ContentType.MimeType);
            // The -m text comes first, then a blank line, then the file contents, then a final
            // newline.
            Assert.Equal("<h1>Hi</h1>\n\n<p>From the file</p>\n", message.HtmlBody);

            // An unreadable body file ends with 3.
            Assert.Equal(3, Send("-r", "a@example.org", "-b", Missing).Exit);
        }

        [Fact]
        public void EachFileIsAttached()
        {
            string first = WriteFile("first.txt", "one");
            string second = WriteFile("second.csv", "a;b");
            Assert.Equal(0, Send("-r", "a@example.org", "-m", "files", "-f", first + "," + second).Exit);
            var attachments = Single().Message.Attachments.Cast<MimePart>().ToList();
            // Attachments are named by file name only, without their directory.
            Assert.Equal(new[] { "first.txt", "second.csv" }, attachments.Select(a => a.FileName));
            Assert.Equal("a;b", new StreamReader(attachments[1].Content.Open()).ReadToEnd());

            var (exit, output) = Send("-r", "a@example.org", "-f", first + "," + Missing);
            Assert.Equal(4, exit);
            Assert.Contains("Cannot read file " + Missing, output);
            // The missing second file ends the run with 4 before sending, so only the first test
            // message exists.
            Assert.Single(server.Messages);
        }

        [Fact]
        public void RecipientFileAddsToTheRecipients()
        {
            // The comment line, the blank line and the trailing "# lead" are all skipped, leaving
            // just the two addresses.
            string list = WriteFile("list.txt", "x@example.org\n# team\n\ny@example.org  # lead\n");
            var (exit, output) = Send("-r", "a@example.org", "-rf", list, "-m", "Hi");
            Assert.Equal(0, exit);
            Assert.Contains("Message successfully sent to a@example.org,x@example.org,y@example.org", output);
            Assert.Equal(new[] { "a@example.org", "x@example.org", "y@example.org" }, Single().Recipients);

            Assert.Equal(8, Send("-r", "a@example.org", "-rf", Missing).Exit);
        }

        [Fact]
        public void MessageFileGivesHeadersAttachmentsAndBody()
        {
            string attached = WriteFile("report.txt", "numbers");
            // The lowercase "from" header is still recognized; the file's To adds to -r, and its
            // Attachments header attaches the named file.
            string file = WriteFile("message.txt", "To: p@example.org\nfrom: Boss@Example.com\nReply-To: r@example.com\n"
                + "Subject: Monthly Report\nAttachments: " + attached + "\n\nFirst line\nSecond line\n");
            Assert.Equal(0, Send("-p", file, "-r", "a@example.org").Exit);
            var received = Single();
            MimeMessage message = received.Message;
            // The -r recipient comes first, followed by the file's To address.
            Assert.Equal(new[] { "a@example.org", "p@example.org" }, received.Recipients);
            Assert.Equal("Boss@Example.com", message.From.ToString());
            Assert.Equal("r@example.com", message.ReplyTo.ToString());
            Assert.Equal("Monthly Report", message.Subject);
            Assert.Equal("First line\nSecond line\n", message.TextBody);
            Assert.Equal("report.txt", message.Attachments.Single().ContentType.Name);
        }

        [Fact]
        public void PostFileFieldsAreDecodedOntoTheirOwnLines()
        {
            string file = WriteFile("form.post", "name=J%C3%BCrgen+M%C3%BCller&city=Z%26B\n");
            Assert.Equal(0, Send("-r", "a@example.org", "-m", "Form:", "-pp", file).Exit);
            // Expected body: the -m text, then the POST file path, then each &-separated field on
            // its own line with its percent and plus encoding decoded.
            Assert.Equal("Form:\n" + file + "\nname=Jürgen Müller\ncity=Z&B\n", Single().Message.TextBody);
        }

        [Fact]
        public void UnreadableMessageOrPostFileEndsWithTwo()
        {
            var (exit, output) = Send("-r", "a@example.org", "-p", Missing);
            Assert.Equal(2, exit);
            Assert.Contains("Cannot read RFC822 file " + Missing, output);
            (exit, output) = Send("-r", "a@example.org", "-pp", Missing);
            Assert.Equal(2, exit);
            Assert.Contains("Cannot read POST file " + Missing, output);
        }

        [Fact]
        public void LogIsOverwrittenOrAppended()
        {
            string log = WriteFile("send.log", "old entry\n");
            Assert.Equal(0, Send("-r", "a@example.org", "-m", "Hi", "-la", log).Exit);
            // With -la, the existing entry stays and the same progress lines the program prints
            // are appended.
            Assert.Equal("old entry\nUsing mailhost 127.0.0.1 ...\nMessage successfully sent to a@example.org\n", File.ReadAllText(log));

            Assert.Equal(3, Send("-r", "a@example.org", "-b", Missing, "-l", log).Exit);
            // With -l, the log is overwritten, so it now begins with the body-file error.
            Assert.StartsWith("Cannot read body file ", File.ReadAllText(log));

            // A log path inside a directory that does not exist ends with 7.
            Assert.Equal(7, Send("-r", "a@example.org", "-l", Path.Combine(dir, "no", "such.log")).Exit);
        }

        [Fact]
        public void StartTlsRefusesAnUntrustedCertificateUnlessTold()
        {
            var (exit, output) = Send("-r", "a@example.org", "-m", "Hi", "-ssl");
            Assert.Equal(6, exit);
            Assert.Contains("Server Certificate Issuer:  CN=localhost", output);
            Assert.Contains("Server Certificate Subject: CN=localhost", output);
            Assert.Contains("Server Certificate Validation Error: RemoteCertificateNameMismatch, RemoteCertificateChainErrors", output);
            Assert.Empty(server.Messages);

            // -nochk skips validation, and login succeeds only because it happens after STARTTLS,
            // as the server requires.
            Assert.Equal(0, Send("-r", "a@example.org", "-m", "Hi", "-ssl", "-nochk", "-user", "tester", "-pass", "secret").Exit);
            var received = Single();
            Assert.True(received.Secure);
            Assert.Equal("tester", received.User);
        }

        [Fact]
        public void MailServersAreTriedInPreferenceOrder()
        {
            string records = WriteFile("mx-records", "example.org 20 127.0.0.1\nexample.org 10 127.0.0.2\nexample.net 5 127.0.0.2\n");
            var (exit, output) = RunWithRecords(records, "-u", "me@example.com", "-r", "a@example.com,b@example.org", "-m", "Hi", "-port", server.Port.ToString());
            Assert.Equal(0, exit);
            int first = output.IndexOf("Using mailhost 127.0.0.2 ...");
            Assert.InRange(first, 0, output.IndexOf("Using mailhost 127.0.0.1 ..."));
            Assert.Equal(new[] { "a@example.com", "b@example.org" }, Single().Recipients);

            (exit, output) = RunWithRecords(records, "-u", "me@example.com", "-r", "a@example.com", "-m", "Hi");
            // No record covers example.com, so the lookup fails with 9.
            Assert.Equal(9, exit);
            Assert.Contains("Cannot find mailhost for domain example.com", output);
        }

        [Fact]
        public void TestModeReportsSuccessWithoutSending()
        {
            // Test mode prints the same success line, yet the server receives nothing.
            var (exit, output) = Send("-r", "a@example.org", "-m", "Hi", "-test");
            Assert.Equal(0, exit);
            Assert.Contains("Message successfully sent to a@example.org", output);
            Assert.Empty(server.Messages);
        }
    }
}
