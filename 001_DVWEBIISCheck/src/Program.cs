/*
 * Reads the installed IIS major version from the registry and returns early if IIS is absent,
 * older than 7, or the lookup fails. For IIS 7 or later it opens the server configuration through
 * ServerManager and checks whether the anonymous and Windows authentication sections can be read.
 * Each check that passes clears one bit of an AuthMode value, and the final value becomes the
 * process exit code. Verbose mode only adds console messages and a pause; it never changes the
 * result.
 */
using System;
using Microsoft.Win32;
using Microsoft.Web.Administration;

namespace DVWEBIISCheck
{
    class Program
    {
        /// <summary>
        /// The values act as bit flags: MissAll (3) is MissWindows (1) combined with MissAnonymous
        /// (2), so clearing one bit with XOR leaves the other, for example 3 ^ 2 = 1 means only
        /// Windows authentication is still missing.
        /// </summary>
        enum AuthMode { OK = 0, MissWindows = 1, MissAnonymous = 2, MissAll = 3 };

        static int Main(string[] args)
        {
            // Both features start as missing, and each successful check below clears its own bit
            // once, so the result reaches OK only when both checks pass.
            AuthMode authmode = AuthMode.MissAll;
            bool be_verbose = false;
            ServerManager server = null;

            try
            {

                // Exactly one argument, whatever its value, turns on verbose output; no arguments
                // or two or more keep the run silent.
                if (args.Length == 1) be_verbose = true;
                if (be_verbose)
                {
                    // Waits for a key press before any check runs, and only in verbose mode.
                    Console.WriteLine("Press any key to continue...");
                    Console.ReadKey();
                }

                // Determine the installed version of IIS
                // Search the registry for the IIS installation and get the MajorVersion value.
                RegistryKey inetStpKey =
                    Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp");
                // If the combination of keys and values described above is not present, IIS is not installed.
                if (inetStpKey == null)
                {
                    if (be_verbose)
                        Console.WriteLine("IIS is not installed.");
                    // -1 marks IIS as not installed, so callers can tell it apart from the 0 to 3
                    // range of the authentication result.
                    return -1;
                }
                // If a value does exist, retrieve it.
                int regvalAsInt;
                try
                {
                    // The finally block below closes the key whether or not this cast succeeds.
                    regvalAsInt = (int)inetStpKey.GetValue("MajorVersion");
                }
                finally
                {
                    // Calling .Close() is required to close the base key.
                    inetStpKey.Close();
                }
                if (be_verbose)
                    Console.WriteLine("IISVersion = " + regvalAsInt.ToString());
                // IIS versions below 7 return 0, the same code as a full pass, so callers cannot
                // tell the two apart.
                if (regvalAsInt < 7)
                    return 0;

                // Version >= 7
                server = new ServerManager();

                Configuration administrationConfiguration = server.GetAdministrationConfiguration();
                ConfigurationSection moduleProviders = administrationConfiguration.GetSection("moduleProviders");
                if (moduleProviders == null)
                {
                    if (be_verbose)
                        Console.WriteLine("Cannot retrieve IIS moduleProviders.");
                }
                else
                {
                    foreach (var authenticationType in moduleProviders.GetCollection())
                    {
                        if ((string)authenticationType.Attributes["name"].Value == "AnonymousAuthentication")
                            continue;
                        if ((string)authenticationType.Attributes["name"].Value == "WindowsAuthentication")
                            continue;
                    }
                }

                // server.GetApplicationHostConfiguration() requires Administrator privileges
                Configuration applicationHostConfiguration = server.GetApplicationHostConfiguration();

                //    appcmd list config default -section:system.webServer/security/authentication/anonymousAuthentication
                ConfigurationSection anonymousAuthenticationSection = null;
                try
                {
                    anonymousAuthenticationSection = applicationHostConfiguration.GetSection("system.webServer/security/authentication/anonymousAuthentication");
                    // This line runs only if GetSection returns without throwing; a throw leaves
                    // the MissAnonymous bit set.
                    authmode ^= AuthMode.MissAnonymous;
                    if (be_verbose)
                        Console.WriteLine("anonymousAuthentication OK.");
                }
                catch (System.Exception e)
                {
                    if (be_verbose)
                        Console.WriteLine("anonymousAuthentication not set.");
                    if (be_verbose)
                        Console.WriteLine(e.Message);
                }
                //    appcmd list config default -section:system.webServer/security/authentication/windowsAuthentication
                ConfigurationSection windowsAuthenticationTypeSection = null;
                ConfigurationElement windowsAuthenticationTypeProviders;
                try
                {
                    windowsAuthenticationTypeSection = applicationHostConfiguration.GetSection("system.webServer/security/authentication/windowsAuthentication");
                    windowsAuthenticationTypeProviders = windowsAuthenticationTypeSection.ChildElements["providers"];
                    // Windows authentication counts as present only if its providers collection
                    // has at least one entry; an empty collection leaves the MissWindows bit set
                    // without raising an exception.
                    if (windowsAuthenticationTypeProviders.GetCollection().Count != 0)
                    {
                        authmode ^= AuthMode.MissWindows;
                        if (be_verbose)
                            Console.WriteLine("windowsAuthentication OK.");
                    }
                    else
                        if (be_verbose)
                        Console.WriteLine("windowsAuthentication not set.");
                }
                catch (System.Exception e)
                {
                    // Any failure while reading the section or its providers keeps the MissWindows
                    // bit set; the error text is shown only in verbose mode.
                    if (be_verbose)
                        Console.WriteLine("windowsAuthentication not set.");
                    if (be_verbose)
                        Console.WriteLine(e.Message);
                }
            }

            catch (System.Exception x)
            {
                // An exception here, including a missing MajorVersion value or a failed cast to
                // int, skips the rest of the checks; the finally block still disposes the server.
                if (be_verbose)
                    Console.WriteLine("ERROR: " + x.Message);
                // Errors from the registry read or from opening the configuration end up here and
                // also return -1.
                return -1;
            }
            finally
            {
                // The early returns before IIS 7 leave server null, so it is disposed only if it
                // was created; this block runs on every return path.
                if (server != null)
                    server.Dispose();
            }
            // The exit code is 0 if both checks passed, 1 if Windows authentication is missing, 2
            // if anonymous authentication is missing and 3 if both are missing.
            return (int)authmode;
        }
    }
}
