/*
 * Runs DVWEBIISCheck.exe against a fresh Host and checks its exit code as the copied
 * applicationHost.config and registry are edited step by step. Each edit stays in place for the
 * runs after it, so the order of the steps decides which exit code each run expects.
 */
using System.IO;
using Xunit;

namespace Tests
{
    public class DVWEBIISCheckTests
    {
        [Fact]
        public void AnswersTheMissingSignInModulesByExitCode()
        {
            using (Host host = new Host())
            {
                string output;
                // On the unchanged sample the check exits 0 and writes nothing; with /v it also
                // reports what passed.
                Assert.Equal(0, host.Run("DVWEBIISCheck.exe", "", out output));
                Assert.Equal("", output);
                Assert.Equal(0, host.Run("DVWEBIISCheck.exe", "/v", out output));
                Assert.Contains("windowsAuthentication OK.", output);

                // Removes every provider add whose value is N followed by word characters; the run
                // after it exits 1.
                host.Edit("inetsrv/config/applicationHost.config", "<add value=\"N\\w+\" />", "");
                Assert.Equal(1, host.Run("DVWEBIISCheck.exe", "", out output));
                host.Edit("inetsrv/config/applicationHost.config", "<section name=\"anonymousAuthentication\" />", "");
                Assert.Equal(3, host.Run("DVWEBIISCheck.exe", "", out output));
                // The provider is added back while the section declaration stays removed, and the
                // exit code becomes 2 rather than 0.
                host.Edit("inetsrv/config/applicationHost.config", "<providers>", "<providers><add value=\"NTLM\" />");
                Assert.Equal(2, host.Run("DVWEBIISCheck.exe", "", out output));

                // IIS older than 7 is not checked.
                host.Edit("registry/LocalMachine/software/microsoft/inetstp/values.xml", ">10<", ">6<");
                Assert.Equal(0, host.Run("DVWEBIISCheck.exe", "", out output));
                // Without the inetstp key the version cannot be read, and the check exits -1.
                Directory.Delete(host.PathOf("registry/LocalMachine/software/microsoft/inetstp"), true);
                Assert.Equal(-1, host.Run("DVWEBIISCheck.exe", "", out output));
            }
        }
    }
}
