/*
 * Root settings object that is exchanged with the console and read as the worker's server
 * configuration. The constructor fills every settings group with a fresh instance so none is null,
 * clears IsDemo, and stamps the running entry assembly's version. DecryptData and EncryptData
 * replace the SMTP and proxy passwords in place through Service.DataHelper.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace ZallaDor.ClonetService.WebApi.models
{
    public class SettingsData
    {
        public SettingsData()
        {
            Communication = new Communication();
            Folders = new Folders();
            Declarants = new List<Declarant>();
            Times = new Times();
            Notifications = new Notifications();
            Proxy = new Proxy();
            Other = new Other();
            IsDemo = false;
            // This is the version of the executable now running. When Json.NET deserializes an
            // object, it runs the constructor first, so an incoming Version value then replaces
            // this one.
            Version = Assembly.GetEntryAssembly().GetName().Version.ToString();
        }

        public Communication Communication { get; set; }

        public Folders Folders { get; set; }

        public List<Declarant> Declarants { get; set; }

        public Times Times { get; set; }

        public Notifications Notifications { get; set; }

        public Proxy Proxy { get; set; }

        public Other Other { get; set; }

        public bool IsDemo { get; set; }

        public string Version { get; set; }

        public string NewVersionInfoUrl { get; set; }

        /// <summary>
        /// Both methods overwrite the properties with the transformed value, so calling either one
        /// twice applies its transform twice.
        /// </summary>
        public void DecryptData()
        {
            Notifications.SmtpServerPassword = Service.DataHelper.Decrypt(Notifications.SmtpServerPassword);
            Proxy.Password = Service.DataHelper.Decrypt(Proxy.Password);
        }

        public void EncryptData()
        {
            Notifications.SmtpServerPassword = Service.DataHelper.Encrypt(Notifications.SmtpServerPassword);
            Proxy.Password = Service.DataHelper.Encrypt(Proxy.Password);
        }

    }
}
