/*
 * Sends one plain-text mail per call to a fixed recipient through an SMTP server set in the
 * inspector. The network work runs on a new background thread so the caller returns at once.
 */
using System;
using System.Net;
using System.Net.Mail;
using System.Threading;
using UnityEngine;

// Sends the device error report by SMTP (on a background thread; failures are logged).
public class MailSender : MonoBehaviour
{
    [SerializeField] string server = "localhost";
    [SerializeField] int port = 25;
    [SerializeField] bool enableSsl;
    [SerializeField] string user = "";
    [SerializeField] string password = "";
    [SerializeField] string sender = "telvomex@localhost";
    [SerializeField] string recipient = "support@localhost";

    public string devicename;

    public void SendEmailErrorDesktop(string body, string errorCodeHex)
    {
        // The subject is built on the calling thread, so a later change of devicename does not
        // affect a mail already started.
        string subject = "TelvoMex device " + devicename + ": error " + errorCodeHex;
        new Thread(() =>
        {
            try
            {
                using (var message = new MailMessage(sender, recipient, subject, body))
                using (var client = new SmtpClient(server, port) { EnableSsl = enableSsl })
                {
                    // With no user name, the client sends without credentials.
                    if (!string.IsNullOrEmpty(user))
                    {
                        client.Credentials = new NetworkCredential(user, password);
                    }
                    client.Send(message);
                }
                Debug.Log("Error mail sent to " + recipient);
            }
            catch (Exception e)
            {
                Debug.Log("Error mail not sent: " + e.Message);
            }
        }) { IsBackground = true }.Start();
    }
}
