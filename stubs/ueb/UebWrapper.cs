// Stand-in for the backup appliance's API wrapper (the appliance is a host this
// project does not rebuild). This is a stand-in, not the real wrapper.
//
// The licence check always refuses. Everything else is read from appSettings of
// the running program; the SMTP configuration is always answered, since the
// appliance's SMTP relay is this machine:
//   ueb.smtp.server     SMTP server (default "localhost")
//   ueb.smtp.user       SMTP user
//   ueb.smtp.password   SMTP password
//   ueb.smtp.recipient  recipients, space-separated (-> Bp); unset/empty = Bp empty
//   ueb.smtp.failure    failure recipients (-> Failure)
//   ueb.smtp.schedule   schedule recipients (-> Schedule)
//   ueb.smtp.authinfo   "true"/"false" (-> Authinfo, default false)
//   ueb.mail_from       sender address
//   ueb.asset_tag       asset tag
using System;
using System.Configuration;
using System.Net;
using zenmerio.rdr.ueb.dtos;

namespace zenmerio.rdr.ueb
{
    public class UebWrapper : IDisposable
    {
        public UebWrapper()
        {
        }

        // The appliance's address and login are not used: the stand-in answers from appSettings.
        public UebWrapper(string host, int port, string user, string password)
        {
        }

        // The licence server's stand-in always refuses.
        public bool CheckRdrLicense()
        {
            return false;
        }

        public string GetApplianceFqdn()
        {
            try
            {
                return Dns.GetHostName();
            }
            catch (Exception)
            {
                return Environment.MachineName;
            }
        }

        public string GetMailFrom()
        {
            return Setting("ueb.mail_from");
        }

        public string GetAssetTag()
        {
            return Setting("ueb.asset_tag");
        }

        public UEBSmtp GetSmtpConfiguration()
        {
            bool authinfo;
            bool.TryParse(Setting("ueb.smtp.authinfo"), out authinfo);

            return new UEBSmtp
            {
                Smtp = Setting("ueb.smtp.server") ?? "localhost",
                User = Setting("ueb.smtp.user"),
                Password = Setting("ueb.smtp.password"),
                Bp = Setting("ueb.smtp.recipient"),
                Failure = Setting("ueb.smtp.failure"),
                Schedule = Setting("ueb.smtp.schedule"),
                Authinfo = authinfo
            };
        }

        public void Dispose()
        {
        }

        private static string Setting(string key)
        {
            string value = ConfigurationManager.AppSettings[key];
            return string.IsNullOrWhiteSpace(value) ? null : value.Trim();
        }
    }
}

namespace zenmerio.rdr.ueb.dtos
{
    public class UEBSmtp
    {
        public string Smtp { get; set; }
        public string User { get; set; }
        public string Password { get; set; }
        public string Bp { get; set; }
        public string Failure { get; set; }
        public string Schedule { get; set; }
        public bool Authinfo { get; set; }
    }
}
