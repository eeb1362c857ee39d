/*
 * Switches the web application mounted at "/dvweb" between Windows and Forms authentication,
 * depending on a "w" or "f" argument that may be preceded by a verbose flag. Main reads the IIS
 * major version from the registry and takes one of two paths: version 7 or later edits
 * applicationHost configuration through ServerManager, older versions edit the metabase entry
 * through a DirectoryEntry. Both paths call UpdateWebConfig on the application's physical folder
 * so web.config's authentication mode matches the server settings. The exit code is 0 on success
 * and -1 for bad usage, missing IIS or any exception.
 */
using System;
using System.IO;
using System.Collections.Specialized;
using System.Diagnostics;
using System.DirectoryServices;
using Microsoft.Win32; 
using System.Runtime.ExceptionServices;
using System.DirectoryServices.ActiveDirectory;
using Microsoft.Web.Administration;
using System.Xml;

namespace VelviVik
{
    class Program
    {
        static int Main(string[] args)
        {
            bool verbose = false;
            string mode = null;
            int index = 0;
            ServerManager sm = null;

            try
            {
                // With two arguments the first is taken as the verbose flag whatever its text, and
                // the mode is read from the second; for example "/v w" gives index 1 and mode "w".
                if (args.Length != 1 && args.Length != 2)
                {
                    ErrorUsage();
                    return -1;
                }
                if (args.Length == 2)
                {
                    verbose = true;
                    index++;
                }
                mode = args[index];
                if (mode != "w" &&  mode != "f")
                {
                    ErrorUsage();
                    return -1;
                }

                if (verbose)
                {
                    Console.WriteLine("Press any key to continue...");
                    Console.ReadKey();
                }

                // Extensions that receive script map entries in the metabase branch; an empty
                // value means the extension is not yet mapped and will be appended, while the
                // ScriptMaps scan replaces it with the index of an existing entry so that entry is
                // overwritten.
                NameValueCollection mimetypes = new NameValueCollection();
                mimetypes.Add(".dvdoc_", String.Empty);
                mimetypes.Add(".pdf", String.Empty);
                mimetypes.Add(".rtf", String.Empty);
                mimetypes.Add(".doc", String.Empty);
                mimetypes.Add(".docx", String.Empty);
                mimetypes.Add(".xls", String.Empty);
                mimetypes.Add(".xlsx", String.Empty);
                mimetypes.Add(".exe", String.Empty);
                mimetypes.Add(".cub", String.Empty);

                // check that IIS is installed
                RegistryKey oRKey = null;
                // OpenSubKey yields null when the key is absent, which is taken to mean IIS is not
                // installed.
                oRKey = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\InetStp");
                if (null == oRKey)
                {
                    if (verbose)
                        Console.WriteLine("IIS is not installed.");
                    return -1;
                }

                int IISVersion;
                try
                {
                    // A missing or non-integer MajorVersion makes this cast throw, which ends in
                    // the outer catch with -1 after the finally below closes the key.
                    IISVersion = (int)oRKey.GetValue("MajorVersion");
                    if (verbose)
                        Console.WriteLine("IISVersion = " + IISVersion.ToString());
                }
                finally
                {
                    oRKey.Close();
                }

                // IIS7 or later
                if (IISVersion >= 7)
                {
                    // Assigned to the outer variable so the outer finally disposes it on every
                    // exit path.
                    sm = new ServerManager();
                    Configuration config = sm.GetApplicationHostConfiguration();

                    // Get configPaths
                    ConfigurationSection configPathsSection = config.GetSection("configPaths");
                    // Only the first location path ending in "/dvweb" is handled, after which the
                    // loop breaks; each of its child elements names a section configured at that
                    // location.
                    foreach (ConfigurationElement configPath in configPathsSection.GetCollection())
                    {
                        string locationPath = (string)configPath["locationPath"];
                        if (locationPath.EndsWith("/dvweb"))
                        {
                            foreach (ConfigurationElement element in configPath.GetCollection())
                            {
                                if (verbose)
                                    Console.WriteLine(element["name"]);
                                // Each section is opened for the same location path so edits stay
                                // at that location; only three section names are changed, and any
                                // other section is fetched and left as it is.
                                ConfigurationSection configSection = config.GetSection((string)element["name"], locationPath);

                                // Anonymous authentication is turned on for "f" and off for "w",
                                // and Windows authentication the opposite way, so exactly one of
                                // the two ends up enabled.
                                if ((string)element["name"] == "system.webServer/security/authentication/anonymousAuthentication")
                                {
                                    if (mode == "f")
                                        configSection.SetAttributeValue("enabled", "true");
                                    else
                                        configSection.SetAttributeValue("enabled", "false");
                                }
                                else if ((string)element["name"] == "system.webServer/security/authentication/windowsAuthentication")
                                {
                                    if (mode == "w")
                                        configSection.SetAttributeValue("enabled", "true");
                                    else
                                        configSection.SetAttributeValue("enabled", "false");
                                }
                                else if ((string)element["name"] == "system.webServer/defaultDocument")
                                {
                                    configSection.SetAttributeValue("enabled", "true");
                                    // The default document list is cleared and left holding
                                    // Default.aspx alone.
                                    ConfigurationElement files = configSection.ChildElements["files"];
                                    files.GetCollection().Clear();
                                    ConfigurationElement file = files.GetCollection().CreateElement("add");
                                    file.SetAttributeValue("value", "Default.aspx");
                                    files.GetCollection().Add(file);
                                }
                            }

                            // Find dvweb virtualDirectory
                            Application app = sm.Sites[locationPath.Replace("/dvweb", String.Empty)].Applications["/dvweb"];
                            // The site name is the location path without "/dvweb", so "Default Web
                            // Site/dvweb" gives site "Default Web Site"; the application's first
                            // virtual directory supplies the folder that holds web.config.
                            UpdateWebConfig(app.VirtualDirectories[0].PhysicalPath, mode);

                            break;
                        }
                    }

                    // web.config has already been saved by the time this runs, so it is written to
                    // disk before the server configuration is committed.
                    sm.CommitChanges();
                }
                // IIS6
                else
                {
                    DirectoryEntry oDirEntry =
                        new DirectoryEntry("IIS://localhost/W3svc/1/Root/dvweb");
                    if (null == oDirEntry)
                    {
                        if (verbose)
                            Console.WriteLine("Cannot access to IIS metabase.");
                        return -1;
                    }

                    // Only properties present on the entry are visited; the branches below act on
                    // their names.
                    foreach (string propertyName in oDirEntry.Properties.PropertyNames)
                    {
                        if (verbose)
                            Console.WriteLine("PropertyName = " + propertyName);
                        // Authentification
                        if (propertyName == "AuthFlags")
                        {
                            if (mode == "w")
                            {
                                // The whole AuthFlags value is replaced, so "w" leaves only the NT
                                // flag set and "f" only the anonymous flag.
                                oDirEntry.Properties[propertyName][0] = MD_AUTH_NT;
                            }
                            else if (mode == "f")
                            {
                                oDirEntry.Properties[propertyName][0] = MD_AUTH_ANONYMOUS;
                            }
                        }
                        // Update Web.Config
                        else if (propertyName == "Path")
                        {
                            UpdateWebConfig(
                                (string)oDirEntry.Properties[propertyName][0], mode);
                        }
                        // Directory browsing
                        else if (propertyName == "DirBrowseFlags")
                        {
                            // OR keeps every existing browse flag and adds the load-default flag.
                            oDirEntry.Properties[propertyName][0] =
                                (int)oDirEntry.Properties[propertyName][0] |
                                MD_DIRBROW_LOADDEFAULT;
                        }
                        // Active la ressource par défaut
                        else if (propertyName == "EnableDefaultDoc")
                        {
                            oDirEntry.Properties[propertyName][0] = true;
                        }
                        // Document par défaut
                        else if (propertyName == "DefaultDoc")
                        {
                            oDirEntry.Properties[propertyName].Clear();
                            oDirEntry.Properties[propertyName].Add("Default.aspx");
                        }
                        else if (propertyName == "ScriptMaps")
                        {
                            string aspxHandler = null;
                            // First pass over the mappings records the .aspx handler path and the
                            // index of any existing mapping for a listed extension.
                            for (int i = 0; i < oDirEntry.Properties[propertyName].Count; i++)
                            {
                                // Entries without a comma give a one-element array, so fields[1] is
                                // only read for .aspx entries.
                                string[] fields = ((string)oDirEntry.Properties[propertyName][i]).Split(new char[] { ',' });
                                if (fields[0] == ".aspx")
                                {
                                    aspxHandler = fields[1];
                                }
                                else if (mimetypes[fields[0]] != null)
                                {
                                    // For example, a ".pdf,..." mapping at index 3 sets the ".pdf"
                                    // value to "3" so the second pass overwrites that slot.
                                    mimetypes[fields[0]] = i.ToString();
                                }
                            }

                            // Without an .aspx handler there is nothing to point the new mappings
                            // at, so it returns before CommitChanges and metabase edits from
                            // earlier iterations are not committed; if Path was visited earlier,
                            // web.config has already been rewritten.
                            if (aspxHandler == null)
                            {
                                if (verbose)
                                    Console.WriteLine("Cannot find .aspx in ScriptMaps.");
                                return -1;
                            }

                            // Mise à jour de Script Maps mimmetypes
                            foreach (string extension in mimetypes)
                            {
                                // Each entry is "extension,handler path,flags", reusing the
                                // handler found on the .aspx mapping, e.g. ".pdf," + aspxHandler + ",1".
                                string scriptMap = extension + "," + aspxHandler + ",1";
                                // Appended entries go at the end, so the indexes recorded in the
                                // first pass stay valid for the overwrites.
                                if (mimetypes[extension] == string.Empty)
                                {
                                    oDirEntry.Properties[propertyName].Add(scriptMap);
                                }
                                else
                                {
                                    oDirEntry.Properties[propertyName][int.Parse(mimetypes[extension])] = scriptMap;
                                }
                            }
                            // Leaving the property loop here means property names after ScriptMaps
                            // are not processed.
                            break;
                        }
                    }

                    oDirEntry.CommitChanges();
                }
            }
            catch (Exception ex)
            {
                // Exception messages are printed only in verbose mode; the caller sees just the -1
                // exit code.
                if (verbose)
                    Console.WriteLine("ERROR: " + ex.Message);
                return -1;
            }
            finally
            {
                if (sm != null)
                    sm.Dispose();
            }

            return 0;
        }

        /// <summary>
        /// AuthFlags receives one of the first two values as its whole value, while the third is
        /// ORed into DirBrowseFlags.
        /// </summary>
        private static int MD_AUTH_NT = 0x00000004;
        private static int MD_AUTH_ANONYMOUS = 0x00000001;
        private static int MD_DIRBROW_LOADDEFAULT = 0x40000000;

        /// <summary>
        /// Prints usage with the running executable's file name, the form shown by "{0} [/v] w|f".
        /// </summary>
        private static void ErrorUsage()
        {
            Console.WriteLine("ERROR Usage.");
            string progName = Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            Console.WriteLine("{0} [/v] w|f", progName);
            Console.WriteLine("Where /v is optionnal for verbose mode.");
            Console.WriteLine("w is for Windows Authentication");
            Console.WriteLine("f for Forms Authentication");
        }

        /// <summary>
        /// Rewrites the mode attribute of the first authentication element in path\web.config to
        /// "Windows" for "w" and "Forms" otherwise. The file's attributes are saved and set to
        /// Normal first so a read-only file can be opened for writing, then restored afterwards.
        /// </summary>
        static void UpdateWebConfig(string path, string mode)
        {
            string filename = Path.Combine(path, "web.config");
            FileAttributes attr = File.GetAttributes(filename);
            File.SetAttributes(filename, FileAttributes.Normal);
            FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.ReadWrite);
            try
            {
                XmlDocument doc = new XmlDocument();
                doc.Load(fs);
                // If there is no authentication element or it has no mode attribute, the next line
                // throws a NullReferenceException, which reaches Main's catch.
                XmlNode authentification = doc.SelectSingleNode("descendant::authentication");
                authentification.Attributes["mode"].Value = ((mode == "w") ? "Windows" : "Forms");
                // Rewinding lets the document be saved over the original contents in the same
                // stream.
                fs.Seek(0, SeekOrigin.Begin);
                doc.Save(fs);
                // Truncates at the end of the saved output so a shorter document leaves no old
                // bytes behind; a 1000-byte file saved as 990 bytes is cut to 990.
                fs.SetLength(fs.Seek(0, SeekOrigin.Current));
            }
            finally
            {
                // Also when the XML throws, so that a read-only web.config is left read-only.
                fs.Close();
                // Restores the attributes read before editing, so a read-only web.config is left
                // read-only.
                File.SetAttributes(filename, attr);
            }
        }
    }
}
