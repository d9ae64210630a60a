/*
 * Holds default SMTP settings for recovery mail: host, sender, login, password and port.
 */
using System.Net.Mail;
using System.Security.Cryptography;
using System.IO.Compression;
using System.Web.Script.Serialization;
class RecoveryMailSettings {
    public string host = "braranix.example", from = "recovery@braranix.example", username = "recovery@braranix.example", password = "";
    public int port = 465;
}
