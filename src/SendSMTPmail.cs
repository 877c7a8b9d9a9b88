/*
 * Sends one email from the command line through SMTP and returns an exit code that tells which
 * step failed. Main parses the switches, then merges recipients, headers and body text from
 * optional recipient, header-style and form-encoded files. It builds a MailMessage and picks mail
 * hosts: either the one given with -h, or the domain's MX records found by running nslookup and
 * parsed by GetMXServers. It tries each host in turn until one send succeeds or the list runs out.
 * The optional log StreamWriter is passed to WriteLog, which echoes to the console and closes the
 * writer when asked.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.IO;
using System.Linq;
using System.Net.Mail;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Resources;
using System.Runtime.Versioning;
using System.Web;

namespace SendSMTPmail
{
    /// <summary>
    /// One MX record: a lower Preference is tried earlier, because GetMXServers sorts by it
    /// ascending.
    /// </summary>
    public class MXServer
    {
        public int Preference;
        public string MailExchanger;
    }

    class SendSMTPmail
    {
        /// <summary>
        /// Exit codes: 0 sent (or only some recipients refused), 1 usage shown, 2 header or POST
        /// file unreadable, 3 body file, 4 attachment, 5 SMTP error on last host, 6 other error on
        /// last host, 7 log file, 8 recipient file, 9 no MX host, 10 bad port.
        /// </summary>
        static int Main(string[] args)
        {
            string from = "";
            string to = "";
            string cc = "";
            string bcc = "";
            string recip_file = "";
            bool bccAll = false;
            string host = "";
            string port = "";
            string subject = "";
            string msg = "";
            string body_file = "";
            bool bHTML = false;
            string attachments = "";
            string logfile = "";
            bool appendLogfile = false;
            bool bSSL = false;
            bool nochk = false;
            string user = "";
            string pass = "";
            string replyTO = "";
            bool bTest = false;
            string RFC822_file = "";
            string POST_file = "";

            // Switches that take a value consume two arguments and flags consume one; a value
            // switch given last leaves its default, unknown arguments are skipped, and a repeated
            // switch keeps its last value.
            int i = 0;
            while (i < args.Length)
            {
                switch (args[i])
                {
                    case "-u":
                        i++;
                        if (i < args.Length) from = args[i];
                        i++;
                        break;
                    case "-r":
                        i++;
                        if (i < args.Length) to = args[i];
                        i++;
                        break;
                    case "-rbcc":
                        i++;
                        if (i < args.Length) bcc = args[i];
                        i++;
                        break;
                    case "-rcc":
                        i++;
                        if (i < args.Length) cc = args[i];
                        i++;
                        break;
                    case "-rf":
                        i++;
                        if (i < args.Length) recip_file = args[i];
                        i++;
                        break;
                    case "-reply":
                        i++;
                        if (i < args.Length) replyTO = args[i];
                        i++;
                        break;
                    case "-bcc":
                        bccAll = true;
                        i++;
                        break;
                    case "-h":
                        i++;
                        if (i < args.Length) host = args[i];
                        i++;
                        break;
                    case "-s":
                        i++;
                        if (i < args.Length) subject = args[i];
                        i++;
                        break;
                    case "-m":
                        i++;
                        if (i < args.Length) msg = args[i];
                        i++;
                        break;
                    case "-b":
                        i++;
                        if (i < args.Length) body_file = args[i];
                        i++;
                        break;
                    case "-html":
                        bHTML = true;
                        i++;
                        break;
                    case "-f":
                        i++;
                        if (i < args.Length) attachments = args[i];
                        i++;
                        break;
                    case "-l":
                        i++;
                        if (i < args.Length) logfile = args[i];
                        i++;
                        break;
                    // Same as -l, but the log is opened for appending instead of being
                    // overwritten.
                    case "-la":
                        i++;
                        if (i < args.Length)
                        {
                            logfile = args[i];
                            appendLogfile = true;
                        }
                        i++;
                        break;
                    case "-ssl":
                        bSSL = true;
                        i++;
                        break;
                    case "-nochk":
                        nochk = true;
                        i++;
                        break;
                    case "-user":
                        i++;
                        if (i < args.Length) user = args[i];
                        i++;
                        break;
                    case "-pass":
                        i++;
                        if (i < args.Length) pass = args[i];
                        i++;
                        break;
                    case "-port":
                        i++;
                        if (i < args.Length) port = args[i];
                        i++;
                        break;
                    case "-test":
                        bTest = true;
                        i++;
                        break;
                    case "-p":
                        i++;
                        if (i < args.Length) RFC822_file = args[i];
                        i++;
                        break;
                    case "-pp":
                        i++;
                        if (i < args.Length) POST_file = args[i];
                        i++;
                        break;
                    default:
                        i++;
                        break;
                }
            }

            StreamWriter logw = null;
            string errmsg = "";
            // The log must be opened first, because every later failure reports through WriteLog
            // with this writer.
            if (! logfile.Equals(""))
            {
                try
                {
                    logw = new StreamWriter(logfile, appendLogfile);
                }
                catch (Exception ex)
                {
                    Console.WriteLine("Cannot open log file " + logfile + ": " + ex.Message);
                    return 7;
                }
            }

            if (!recip_file.Equals(""))
            {
                StreamReader rr;
                try
                {
                    rr = new StreamReader(recip_file);
                }
                catch (Exception ex)
                {
                    errmsg = "Cannot read recipient file " + recip_file + ": " + ex.Message;
                    // Passing true closes the log, since this is the last write before returning.
                    WriteLog(logw, errmsg, true);
                    return 8;
                }
                string xx = "";
                while ((xx = rr.ReadLine()) != null)
                {
                    // Text after '#' is a comment and blank lines are dropped, so "bob@x # friend"
                    // adds "bob@x"; addresses are joined onto -r's value with commas.
                    string yy = xx.Split('#')[0].Trim();
                    if (! yy.Equals(""))
                    {
                        if (! to.Equals(""))
                            to += ",";
                        to += yy;
                    }
                }
                rr.Close();
            }

            if (!RFC822_file.Equals(""))
            {
                StreamReader rr;
                try
                {
                    rr = new StreamReader(RFC822_file);
                }
                catch (Exception ex)
                {
                    errmsg = "Cannot read RFC822 file " + RFC822_file + ": " + ex.Message;
                    WriteLog(logw, errmsg, true);
                    return 2;
                }
                // Lines up to the first empty line are headers; every later line is appended to
                // msg with CRLF as the body.
                bool bEmpty = false;           // true if header are read
                string xx = "";
                while ((xx = rr.ReadLine()) != null)
                {
                    if (bEmpty)
                    {
                        msg = msg + xx + "\r\n";
                    }
                    else
                    {
                        // Header names match in any case, and the Substring lengths equal each
                        // prefix length, so "Subject: Hi" gives "Hi"; header lines matching no
                        // prefix are dropped.
                        string yy = xx.ToLower();   // copy to work properly with lowercase comparision
                        // To, Reply-To and Attachments accumulate onto values from switches, while
                        // From and Subject replace them.
                        if (yy.StartsWith("to:"))
                        {
                            if (!to.Equals(""))
                                to += ",";
                            to += xx.Substring(3).Trim();
                        }
                        else if (yy.StartsWith("from:"))
                            from = xx.Substring(5).Trim();
                        else if (yy.StartsWith("reply-to:"))
                        {
                            if (! replyTO.Equals(""))
                                replyTO += ",";
                            replyTO += xx.Substring(9).Trim();
                        }
                        else if (yy.StartsWith("subject:"))
                            subject = xx.Substring(8).Trim();
                        else if (yy.StartsWith("attachments:"))
                        {
                            if (!attachments.Equals(""))
                                attachments += ",";
                            attachments += xx.Substring(12).Trim();
                        }
                        else if (xx.Equals(""))
                        {
                            bEmpty = true;
                            // A CRLF separates body text already given with -m from the file's
                            // body.
                            if (!msg.Equals(""))
                                msg += "\r\n";
                        }
                    }
                }
                rr.Close();
            }

            if (!POST_file.Equals(""))
            {
                StreamReader rr;
                try
                {
                    rr = new StreamReader(POST_file);
                }
                catch (Exception ex)
                {
                    errmsg = "Cannot read POST file " + POST_file + ": " + ex.Message;
                    WriteLog(logw, errmsg, true);
                    return 2;
                }
                // The POST content is added after a blank line and a line holding the file name.
                msg = msg + "\r\n" + POST_file + "\r\n";
                string xx = "";
                while ((xx = rr.ReadLine()) != null)
                {
                    // Each '&'-separated field is URL-decoded onto its own line, so "a=1&b=x%20y"
                    // yields "a=1" and "b=x y".
                    string[] tokens = xx.Split('&');
                    foreach (string k in tokens)
                        msg = msg + HttpUtility.UrlDecode(k) + "\r\n";
                }
                rr.Close();
            }

            // This check follows the file reads, because From and To may come only from the header
            // or recipient file.
            if (args.Length.Equals(0) || from.Equals("") || to.Equals(""))
            {
                if (args.Length != 0)
                {
                    if (from.Equals(""))
                        Console.WriteLine("Sender is missing!");

                    if (to.Equals(""))
                        Console.WriteLine("Recipients are missing!");
                }

                Console.WriteLine(GetFromResources("SendSMTPmailHelp.txt"));

                Assembly assembly = Assembly.GetExecutingAssembly();
                Console.WriteLine("\r\n mailer@sendtool.example (C) V" + assembly.GetName().Version.ToString() + " June 2019");

                string fw = "";
                try
                {
                    // When the attribute is absent, framework is null and the caught exception
                    // leaves fw empty.
                    TargetFrameworkAttribute framework = (TargetFrameworkAttribute)Attribute.GetCustomAttribute(assembly, typeof(TargetFrameworkAttribute));
                    fw = framework.FrameworkDisplayName;
                }
                catch { ; }
                Console.WriteLine(" Built for " + fw);
                if (logw != null)
                    logw.Close();
                return 1;
            }

            // The body file comes last, after a blank line if there is earlier text, so the order
            // is -m, header-file body, POST fields, body file.
            if (!body_file.Equals(""))
            {
                if (!msg.Equals(""))
                    msg += "\r\n\r\n";
                try
                {
                    msg += System.IO.File.ReadAllText(body_file);
                }
                catch (Exception ex)
                {
                    errmsg = "Cannot read body file " + body_file + ": " + ex.Message;
                    WriteLog(logw, errmsg, true);                    
                    return 3;
                }                                
            }

            MailMessage message = new MailMessage();
            message.From = new MailAddress(from);
            if (!replyTO.Equals(""))
                message.ReplyToList.Add(replyTO.Replace(';', ','));

            // With -bcc, every main recipient is hidden as Bcc, and the message then has no To
            // entries.
            if (bccAll)
                message.Bcc.Add(to.Replace(';', ','));
            else
                message.To.Add(to.Replace(';', ','));
            if (! bcc.Equals(""))
                message.Bcc.Add(bcc.Replace(';', ','));
            if (!cc.Equals(""))
                message.CC.Add(cc.Replace(';', ','));
            
            message.Subject = subject;
            if (bHTML)
                message.IsBodyHtml = bHTML;
            message.Body = msg;
            if (!attachments.Equals(""))
            {
                // Each comma-separated entry is a file path; the first unreadable one stops the
                // run with exit code 4.
                string[] tokens = attachments.Split(',');
                foreach (string file in tokens)
                {
                    try
                    {
                        Attachment attachment = new Attachment(file);
                        message.Attachments.Add(attachment);
                    }
                    catch (Exception ex)
                    {
                        errmsg = "Cannot read file " + file + ": " + ex.Message;
                        WriteLog(logw, errmsg, true);                        
                        return 4;
                    }
                }
            }
            IList<MXServer> mxservers = new List<MXServer>();
            if (host.Equals(""))
            {
                int pos = to.LastIndexOf("@");
                if (pos > 0)
                {
                    mxservers = GetMXServers(to.Substring(pos + 1));
                    if (mxservers.Count <= 0)
                    {
                        errmsg = "Cannot find mailhost for domain " + to.Substring(pos + 1);
                        WriteLog(logw, errmsg, true);
                        return 9;
                    }
                }
            }
            else
            {
                // A host from -h becomes a one-entry list, so the send loop below handles both
                // cases alike.
                MXServer mxserver = new MXServer();
                mxserver.Preference = 10;
                mxserver.MailExchanger = host;
                mxservers.Add(mxserver);
            }
            // The constructor host is replaced inside the loop; each attempt sets smtp.Host again.
            SmtpClient smtp = new SmtpClient(mxservers[0].MailExchanger);
            smtp.EnableSsl = bSSL;
            // This process-wide callback decides certificate acceptance for the TLS connection; it
            // captures logw so that rejected certificates get logged.
            ServicePointManager.ServerCertificateValidationCallback = delegate (object s, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
            {
                if (sslPolicyErrors == SslPolicyErrors.None)
                    return true;

                // The first chain element is the server's own certificate, whose issuer and
                // subject are logged before deciding.
                X509Certificate cert2 = chain.ChainElements[0].Certificate;
                WriteLog(logw, "Server Certificate Issuer:  " + cert2.Issuer, false);
                WriteLog(logw, "Server Certificate Subject: " + cert2.Subject, false);
                WriteLog(logw, "Server Certificate Validation Error: " + sslPolicyErrors.ToString(), false);
                // With -nochk, a certificate with validation errors is accepted after logging;
                // otherwise the connection is refused.
                if (nochk)
                    return true;
                else
                    return false;
            };
            // Credentials are set only when both user name and password are given; either one
            // alone is ignored.
            if (! user.Equals("") && ! pass.Equals(""))
            {
                NetworkCredential cred = new NetworkCredential(user, pass);
                smtp.Credentials = cred;
            }
            if (!port.Equals(""))
            {
                try
                {
                    // ToUInt16 throws for text that is not a number or for a value outside 0 to
                    // 65535, and the failure ends with exit code 10.
                    smtp.Port = Convert.ToUInt16(port);
                }
                catch (Exception ex)
                {
                    errmsg = "Invalid port: " + ex.Message;
                    WriteLog(logw, errmsg, true);                    
                    return 10;
                }
            }

            // Hosts are tried in list order, lowest preference first, and each host is removed
            // before its attempt, so the remaining count tells whether a fallback is left.
            while (mxservers.Count > 0)
            {
                smtp.Host = mxservers[0].MailExchanger;
                mxservers.RemoveAt(0);
                errmsg = "Using mailhost " + smtp.Host + " ...";
                WriteLog(logw, errmsg, false);
                
                try
                {
                    // With -test, nothing is sent but the success message and exit code 0 are
                    // still produced.
                    if (!bTest)
                        smtp.Send(message);
                    // The report names To and CC recipients only; Bcc addresses are not listed.
                    errmsg = "Message successfully sent to " + to;
                    if (!cc.Equals(""))
                        errmsg += ", CC: " + cc;
                    WriteLog(logw, errmsg, true);
                    return 0;
                }
                catch (SmtpFailedRecipientsException ex)
                {
                    errmsg = "Sendmail SmtpFailedRecipientsException: " + ex.Message;
                    WriteLog(logw, errmsg, false);
                    // Every refused recipient is logged, and the run still ends with 0 rather than
                    // trying another host.
                    foreach (SmtpFailedRecipientException e in ex.InnerExceptions)
                    {
                        errmsg = " Inner Exception: " + e.Message;
                        WriteLog(logw, errmsg, false);
                        if (e.FailedRecipient != null)
                        {
                            WriteLog(logw, " Failed Recipient: " + e.FailedRecipient, false);
                        }
                    }
                    if (logw != null) logw.Close();
                    return 0;
                }
                catch (SmtpException ex)
                {
                    errmsg = "Sendmail SmtpException: " + ex.Message;
                    WriteLog(logw, errmsg, false);
                    try
                    {
                        // The cast succeeds only when the exception is the single-recipient kind;
                        // otherwise the empty catch skips the recipient line.
                        SmtpFailedRecipientException e = (SmtpFailedRecipientException)ex;
                        if (e.FailedRecipient != null)
                        {
                            WriteLog(logw, " Failed Recipient: " + e.FailedRecipient, false);
                        }
                    }                        
                    catch { ; }
                    if (ex.InnerException != null)
                        WriteLog(logw, "Inner Exception: " + ex.InnerException.Message, false);
                    // If hosts remain, the loop continues with the next one; only the last failure
                    // ends the run.
                    if (mxservers.Count.Equals(0))
                    {
                        if (logw != null) logw.Close();
                        return 5;
                    }                        
                }
                catch (Exception ex)
                {
                    errmsg = "Sendmail Exception: " + ex.Message;
                    WriteLog(logw, errmsg, false);
                    if (ex.InnerException != null)
                        WriteLog(logw, "Inner Exception: " + ex.InnerException.Message, false);
                    if (mxservers.Count.Equals(0))
                    {
                        if (logw != null) logw.Close();
                        return 6;
                    }
                }
            }
            // Not reached: every pass either returns or leaves another server for the next one.
            return 999;
        }

        /// <summary>
        /// Loads text embedded in this assembly under the name "SendSMTPmail." plus the given name;
        /// returns null after a console message when it is missing or unreadable.
        /// </summary>
        public static string GetFromResources(string resourceName)
        {
            var assembly = Assembly.GetExecutingAssembly();
            try
            {
                using (var stream = assembly.GetManifestResourceStream("SendSMTPmail." + resourceName))
                {
                    if (stream == null)
                    {
                        Console.WriteLine("GetFromResources: Resource " + resourceName + " not found!");
                        return null;
                    }
                    using (var reader = new StreamReader(stream))
                    {
                        return reader.ReadToEnd();
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetFromResources: Error accessing resource " + resourceName + " : " + ex.Message);
                return null;            
            }
        }

        /// <summary>
        /// Every message reaches the console, and the log as well when one is open; with CloseFile
        /// true the writer is closed, so callers pass true only for their final write.
        /// </summary>
        public static void WriteLog(StreamWriter logw, string errmsg, bool CloseFile)
        {
            Console.WriteLine(errmsg);
            if (logw != null)
            {
                logw.WriteLine(errmsg);
                if (CloseFile)
                    logw.Close();
            }
        }

        public static IList<MXServer> GetMXServers(string domainName)
        {
            // Empty names, a leading '-' that nslookup would read as an option, and whitespace,
            // quotes or line breaks that would change the argument text all yield an empty list,
            // which Main turns into exit code 9.
            if (String.IsNullOrEmpty(domainName) || domainName.StartsWith("-") || domainName.IndexOfAny(new char[] { ' ', '\t', '"', '\r', '\n' }) >= 0)
                return new List<MXServer>();
            ProcessStartInfo start = new ProcessStartInfo("nslookup", "-q=mx " + domainName);
            start.RedirectStandardOutput = true;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            using Process proc = new Process { StartInfo = start };
            proc.Start();
            // All output is read before WaitForExit, so a full output pipe cannot leave both
            // processes waiting on each other.
            string outputDt = proc.StandardOutput.ReadToEnd();
            proc.WaitForExit();
            if (!String.IsNullOrEmpty(outputDt))
            {
                // CRLF becomes this system's line end, so the split below leaves no '\r' behind.
                outputDt = outputDt.Replace("\r\n", Environment.NewLine); //replace newline characters for Windows
            }
            IList<MXServer> servers = new List<MXServer>();
            string[] outlines = outputDt.Split(new string[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
            foreach (string entry in outlines)
            {
                // Only lines with both markers count, such as "d MX preference = 10, mail
                // exchanger = m", which gives Preference 10 and host "m".
                if (entry.Contains("MX preference = ") && entry.Contains("mail exchanger = "))
                {
                    MXServer server = new MXServer()
                    {
                        Preference = Convert.ToInt32(GetStringBetween(entry, "MX preference = ", ",")),
                        MailExchanger = GetStringFrom(entry, "mail exchanger = ")
                    };

                    servers.Add(server);
                }
            }
            // The ascending sort puts the lowest preference first, and it becomes the first host
            // tried.
            return servers.OrderBy(m => m.Preference).ToList();
        }

        /// <summary>
        /// Returns the trimmed text between the first FirstString and the next SecondString after
        /// it, or "" when either is missing; with "MX preference = " and ",", the line above gives
        /// "10".
        /// </summary>
        public static string GetStringBetween(string line, string FirstString, string SecondString)
        {
            int Pos1 = line.IndexOf(FirstString);
            if (Pos1 < 0) return "";
            Pos1 += FirstString.Length;
            // Pos2 counts from the end of FirstString, so it is the length of the text to take.
            int Pos2 = line.Substring(Pos1).IndexOf(SecondString);
            if (Pos2 < 0) return "";
            return line.Substring(Pos1, Pos2).Trim();
        }

        /// <summary>
        /// Returns the trimmed rest of the line after the first StartString, or "" when it is
        /// absent.
        /// </summary>
        public static string GetStringFrom(string line, string StartString)
        {
            int Pos1 = line.IndexOf(StartString);
            if (Pos1 < 0) return "";
            return line.Substring(Pos1 + StartString.Length).Trim();
        }
    }
}
