/*
 * Tests SettingsManager against a private copy of CommonData.dll in a temporary folder beside its
 * FreeDNSUpdateService.exe.config. Each test calls NewFolder, then Load, and drives the static
 * properties and Save through reflection. It then checks the file either directly with FileValues
 * or by calling Load again on the same folder. A second Load gets a fresh copy of the class with
 * no cached state, so any value it returns came through the file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Loader;
using System.Xml;
using Xunit;

namespace CommonData.Tests
{
    public class SettingsManagerTests
    {
        #region "Helpers"

        /// <summary>
        /// This config holds plain credentials and has no encrypted keys and no IPFeeds key, so the
        /// first load runs the migration checked below. File key names such as smtpHost and
        /// NotifyIPChanged differ from the property names.
        /// </summary>
        private const string Settings = @"<configuration><appSettings>
<add key=""Domains"" value=""x.net"" />
<add key=""FreeDNSUserName"" value=""user"" />
<add key=""FreeDNSPassword"" value=""pass"" />
<add key=""MonitorizationInterval"" value=""10"" />
<add key=""HistoryLogDays"" value=""30"" />
<add key=""CreateLogFiles"" value=""True"" />
<add key=""smtpHost"" value=""mail.x.net"" />
<add key=""smtpPort"" value=""25"" />
<add key=""smtpSSL"" value=""False"" />
<add key=""NotifyIPChanged"" value=""False"" />
<add key=""NotifyError"" value=""False"" />
<add key=""smtpSSLUser"" value=""mailer"" />
<add key=""smtpSSLPassword"" value=""secret"" />
<add key=""smtpTo"" value=""me@x.net"" />
</appSettings></configuration>";

        /// <summary>
        /// Copies CommonData.dll into a fresh folder beside the given settings file.
        /// </summary>
        private static string NewFolder(string settings)
        {
            // A new GUID folder per call keeps tests, and the two folders within one test, from
            // sharing a file.
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(dir);
            // The ConfigPath assertion shows the config is found beside this copied assembly.
            File.Copy(Path.Combine(AppContext.BaseDirectory, "CommonData.dll"), Path.Combine(dir, "CommonData.dll"));
            File.WriteAllText(Path.Combine(dir, "FreeDNSUpdateService.exe.config"), settings);
            return dir;
        }
        /// <summary>
        /// Loads the copy in its own context, so the cached document starts empty, as after a restart.
        /// </summary>
        private static Type Load(string dir)
        {
            // This is an unnamed, collectible context. Creating a new one per call means static
            // fields start unset even when the same path was loaded before.
            AssemblyLoadContext context = new AssemblyLoadContext(null, true);
            return context.LoadFromAssemblyPath(Path.Combine(dir, "CommonData.dll")).GetType("CommonData.SettingsManager");
        }
        private static object Get(Type settings, string name)
        {
            // The property is static, so the target is null. Value types come back boxed and
            // Assert.Equal compares them with Equals, so an int 15 matches only a boxed int.
            return settings.GetProperty(name).GetValue(null);
        }
        private static void Set(Type settings, string name, object value)
        {
            // Reflection does no conversion, so the value must already have the property's type,
            // such as List<string> for Domains.
            settings.GetProperty(name).SetValue(null, value);
        }
        private static void Save(Type settings)
        {
            settings.GetMethod("Save").Invoke(null, null);
        }
        private static List<string> FileValues(string dir, string key)
        {
            XmlDocument xDoc = new XmlDocument();
            xDoc.Load(Path.Combine(dir, "FreeDNSUpdateService.exe.config"));
            List<string> values = new List<string>();
            // This reads the file on disk, not the cached document, and returns every matching
            // entry. An empty list means the key is absent; more than one entry means duplicates.
            foreach (XmlNode node in xDoc.SelectNodes("configuration/appSettings/add[@key=\"" + key + "\"]"))
            {
                values.Add(node.Attributes["value"].Value);
            }
            return values;
        }

        #endregion

        [Fact]
        public void FirstLoadEncryptsPlainCredentialsAndSeedsIPFeeds()
        {
            string dir = NewFolder(Settings);
            Type settings = Load(dir);

            Assert.Equal(Path.Combine(dir, "FreeDNSUpdateService.exe.config"), Get(settings, "ConfigPath"));
            Assert.Equal("user", Get(settings, "FreeDNSUserName"));
            Assert.Equal("pass", Get(settings, "FreeDNSPassword"));
            Assert.Equal("mailer", Get(settings, "SSLUser"));
            Assert.Equal("secret", Get(settings, "SSLPassword"));
            // Each plain key is removed and replaced by exactly one non-empty key with the
            // Encrypted suffix, while the properties above still return plain text.
            foreach (string key in new[] { "FreeDNSUserName", "FreeDNSPassword", "smtpSSLUser", "smtpSSLPassword" })
            {
                Assert.Empty(FileValues(dir, key));
                Assert.NotEmpty(Assert.Single(FileValues(dir, key + "Encrypted")));
            }
            Assert.DoesNotContain("secret", File.ReadAllText(Path.Combine(dir, "FreeDNSUpdateService.exe.config")));
            // The first load also adds a single IPFeeds key holding three '|'-separated entries.
            Assert.Equal(3, Assert.Single(FileValues(dir, "IPFeeds")).Split('|').Length);

            // An encrypted value already there wins over a plain key beside it.
            string encrypted = FileValues(dir, "FreeDNSUserNameEncrypted")[0];
            // This keeps the plain key but changes its value to other. Only the FreeDNSUserName
            // entry has the value user, so the second Replace touches just that line.
            string both = Settings.Replace("</appSettings>", "<add key=\"FreeDNSUserNameEncrypted\" value=\"" + encrypted + "\" /></appSettings>")
                .Replace("value=\"user\"", "value=\"other\"");
            string bothDir = NewFolder(both);
            // Getting user rather than other shows the encrypted entry is preferred. It also shows
            // that ciphertext written in the first folder decrypts in the second.
            Assert.Equal("user", Get(Load(bothDir), "FreeDNSUserName"));
            Assert.Equal(new List<string> { encrypted }, FileValues(bothDir, "FreeDNSUserNameEncrypted"));
        }

        [Fact]
        public void FreeDNSAccountIsSavedAndReadBack()
        {
            string dir = NewFolder(Settings);
            Type settings = Load(dir);
            // The password is non-ASCII and longer than 32 bytes, so the round trip covers a
            // multi-byte value of that length.
            string password = "Contraseña muy larga de más de 32 bytes";
            Set(settings, "Domains", new List<string> { "a.com", "b.org" });
            Set(settings, "FreeDNSUserName", "someone");
            Set(settings, "FreeDNSPassword", password);
            Save(settings);

            // The two domains are stored as one key joined by ';' and split back into a list on
            // the next load.
            Assert.Equal(new List<string> { "a.com;b.org" }, FileValues(dir, "Domains"));
            Type restarted = Load(dir);
            Assert.Equal(new List<string> { "a.com", "b.org" }, Get(restarted, "Domains"));
            Assert.Equal("someone", Get(restarted, "FreeDNSUserName"));
            Assert.Equal(password, Get(restarted, "FreeDNSPassword"));
        }

        [Fact]
        public void MonitoringAndLogSettingsAreSavedAndReadBack()
        {
            string dir = NewFolder(Settings);
            Type settings = Load(dir);
            Set(settings, "MonitorizationInterval", 15);
            Set(settings, "HistoryLogDays", 7);
            Set(settings, "CreateLogFiles", false);
            Save(settings);

            Type restarted = Load(dir);
            Assert.Equal(15, Get(restarted, "MonitorizationInterval"));
            Assert.Equal(7, Get(restarted, "HistoryLogDays"));
            Assert.Equal(false, Get(restarted, "CreateLogFiles"));
        }

        [Fact]
        public void EmailNotificationSettingsAreSavedAndReadBack()
        {
            string dir = NewFolder(Settings);
            Type settings = Load(dir);
            Set(settings, "SMTPHost", "smtp.b.org");
            Set(settings, "SMTPPort", 587);
            Set(settings, "UseSSL", true);
            Set(settings, "NotifyIPChange", true);
            Set(settings, "NotifyError", true);
            Set(settings, "SSLUser", "notifier");
            // An empty password round-trips as an empty string rather than null.
            Set(settings, "SSLPassword", "");
            Set(settings, "NotifyTo", "admin@b.org");
            Save(settings);

            Type restarted = Load(dir);
            Assert.Equal("smtp.b.org", Get(restarted, "SMTPHost"));
            Assert.Equal(587, Get(restarted, "SMTPPort"));
            Assert.Equal(true, Get(restarted, "UseSSL"));
            Assert.Equal(true, Get(restarted, "NotifyIPChange"));
            Assert.Equal(true, Get(restarted, "NotifyError"));
            Assert.Equal("notifier", Get(restarted, "SSLUser"));
            Assert.Equal("", Get(restarted, "SSLPassword"));
            Assert.Equal("admin@b.org", Get(restarted, "NotifyTo"));
        }

        [Fact]
        public void SetWithoutSaveLeavesTheFileAsItWas()
        {
            string dir = NewFolder(Settings);
            Type settings = Load(dir);
            // The first read splits the file's value x.net into a one-element list.
            Assert.Equal(new List<string> { "x.net" }, Get(settings, "Domains"));
            string before = File.ReadAllText(Path.Combine(dir, "FreeDNSUpdateService.exe.config"));

            Set(settings, "Domains", new List<string> { "a.com" });

            Assert.Equal(new List<string> { "a.com" }, Get(settings, "Domains"));
            // Set changes only the in-memory value; the file text stays identical until Save runs.
            Assert.Equal(before, File.ReadAllText(Path.Combine(dir, "FreeDNSUpdateService.exe.config")));
        }
    }
}
