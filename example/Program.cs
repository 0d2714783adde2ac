/*
 * Prints the SettingsManager values to the console. When command-line arguments are given, it also
 * replaces the domain list with them and writes the list back to the configuration file.
 */
using System;
using System.Collections.Generic;
using CommonData;

namespace Example
{
    class Program
    {
        // Prints the settings; arguments, if any, become the new domain list and are saved.
        static void Main(string[] args)
        {
            Console.WriteLine("ConfigPath: " + SettingsManager.ConfigPath);
            Console.WriteLine("Domains: " + string.Join(";", SettingsManager.Domains));
            Console.WriteLine("FreeDNSUserName: " + SettingsManager.FreeDNSUserName);
            Console.WriteLine("FreeDNSPassword: " + SettingsManager.FreeDNSPassword);
            Console.WriteLine("MonitorizationInterval: " + SettingsManager.MonitorizationInterval);
            Console.WriteLine("HistoryLogDays: " + SettingsManager.HistoryLogDays);
            Console.WriteLine("CreateLogFiles: " + SettingsManager.CreateLogFiles);
            Console.WriteLine("SMTPHost: " + SettingsManager.SMTPHost);
            Console.WriteLine("SMTPPort: " + SettingsManager.SMTPPort);
            Console.WriteLine("UseSSL: " + SettingsManager.UseSSL);
            Console.WriteLine("NotifyIPChange: " + SettingsManager.NotifyIPChange);
            Console.WriteLine("NotifyError: " + SettingsManager.NotifyError);
            Console.WriteLine("SSLUser: " + SettingsManager.SSLUser);
            Console.WriteLine("SSLPassword: " + SettingsManager.SSLPassword);
            Console.WriteLine("NotifyTo: " + SettingsManager.NotifyTo);

            // With no arguments the program only reads settings and saves nothing.
            if (args.Length > 0)
            {
                SettingsManager.Domains = new List<string>(args);
                // Assigning Domains only changes the value in memory, as
                // SetWithoutSaveLeavesTheFileAsItWas shows. Save is what writes it, as one
                // semicolon-joined key.
                SettingsManager.Save();
                // This reprints the property, so the arguments a.com b.org show as Domains:
                // a.com;b.org.
                Console.WriteLine("Domains: " + string.Join(";", SettingsManager.Domains));
            }
        }
    }
}
