/*
 * Runs VelviVik.exe on a fresh Host and checks what it wrote. On IIS 7 and later it writes the
 * location in applicationHost.config; on IIS 6, after the registry version is edited to 6, it
 * writes the IIsWebVirtualDir node of MetaBase.xml. On both it sets the authentication mode in
 * dvweb/web.config. Mode w runs before f in the same Host, so the second run also checks switching
 * back over what the first one wrote. AnswersUsageErrors checks that bad arguments give the usage
 * text and -1.
 */
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Tests
{
    public class VelviVikTests
    {
        [Fact]
        public void SwitchesSignInOnIIS7()
        {
            using (Host host = new Host())
            {
                string output;
                foreach (string mode in new[] { "w", "f" })
                {
                    Assert.Equal(0, host.Run("VelviVik.exe", mode, out output));
                    XElement location = XDocument.Load(host.PathOf("inetsrv/config/applicationHost.config")).Root.Element("location");
                    // w enables Windows sign-in and disables anonymous access; f does the reverse.
                    Assert.Equal(mode == "f" ? "true" : "false", (string)location.Descendants("anonymousAuthentication").Single().Attribute("enabled"));
                    Assert.Equal(mode == "w" ? "true" : "false", (string)location.Descendants("windowsAuthentication").Single().Attribute("enabled"));
                    // After either run the default document list holds exactly Default.aspx, so
                    // the second run adds no duplicate.
                    Assert.Equal(new[] { "Default.aspx" }, location.Descendants("files").Elements().Select(e => (string)e.Attribute("value")));
                    Assert.Equal(mode == "w" ? "Windows" : "Forms", WebConfigMode(host));
                }
            }
        }

        [Fact]
        public void SwitchesSignInOnIIS6AndStopsWithoutAnAspxMapping()
        {
            using (Host host = new Host())
            {
                host.Edit("registry/LocalMachine/software/microsoft/inetstp/values.xml", ">10<", ">6<");
                string output;
                // Every expected script map names this handler; only the flags and verbs after it
                // differ.
                string handler = ",C:\\WINDOWS\\Microsoft.NET\\Framework\\v4.0.30319\\aspnet_isapi.dll,";
                // .pdf is mapped already and is replaced in place; the others are appended.
                string[] scriptMaps = new[] { ".aspx" + handler + "1,GET,HEAD,POST,DEBUG" }
                    .Concat(new[] { ".pdf", ".dvdoc_", ".rtf", ".doc", ".docx", ".xls", ".xlsx", ".exe", ".cub" }.Select(e => e + handler + "1")).ToArray();
                foreach (string mode in new[] { "w", "f" })
                {
                    Assert.Equal(0, host.Run("VelviVik.exe", mode, out output));
                    XElement node = XDocument.Load(host.PathOf("inetsrv/MetaBase.xml")).Root.Descendants("IIsWebVirtualDir").Single();
                    // AuthFlags is expected to be 4 after w and 1 after f.
                    Assert.Equal(mode == "w" ? "4" : "1", (string)node.Attribute("AuthFlags"));
                    // DirBrowseFlags must hold the same value after both runs.
                    Assert.Equal((62 | 0x40000000).ToString(), (string)node.Attribute("DirBrowseFlags"));
                    Assert.Equal("Default.aspx", (string)node.Attribute("DefaultDoc"));
                    Assert.Equal(scriptMaps, ((string)node.Attribute("ScriptMaps")).Split('\n'));
                    Assert.Equal(mode == "w" ? "Windows" : "Forms", WebConfigMode(host));
                }

                // Renaming the .aspx map to .asp leaves no .aspx mapping, and the file is saved
                // for the comparison below.
                host.Edit("inetsrv/MetaBase.xml", "\\.aspx,", ".asp,");
                string metabase = File.ReadAllText(host.PathOf("inetsrv/MetaBase.xml"));
                Assert.Equal(-1, host.Run("VelviVik.exe", "w", out output));
                // The metabase text must be unchanged, so the program stops before writing
                // anything.
                Assert.Equal(metabase, File.ReadAllText(host.PathOf("inetsrv/MetaBase.xml")));
            }
        }

        [Fact]
        public void AnswersUsageErrors()
        {
            using (Host host = new Host())
            {
                // Both no arguments and "/v x" print the usage text and exit with -1.
                foreach (string arguments in new[] { "", "/v x" })
                {
                    string output;
                    Assert.Equal(-1, host.Run("VelviVik.exe", arguments, out output));
                    Assert.Contains("[/v] w|f", output);
                }
            }
        }

        private static string WebConfigMode(Host host)
        {
            // Single fails the test when web.config has no authentication element or more than
            // one.
            return (string)XDocument.Load(host.PathOf("dvweb/web.config")).Descendants("authentication").Single().Attribute("mode");
        }
    }
}
