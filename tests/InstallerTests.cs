using System;
using System.IO;
using Xunit;

namespace AutoRef.Tests
{
    public class InstallerTests
    {
        [Fact]
        public void InstallAddsDeploysAndWritesTheTrialMarker()
        {
            using (Farm farm = new Farm())
            {
                Assert.True(File.Exists(Path.Combine(farm.Folder, "solutions", "AutoRefPackage.wsp")), farm.StartOutput);
                foreach (string file in new[] { "12/TEMPLATE/LAYOUTS/ws_autorefconfig.aspx", "12/TEMPLATE/LAYOUTS/ws_autorefedit.aspx",
                    "12/TEMPLATE/LAYOUTS/ws_autoreffldpicker.aspx", "12/TEMPLATE/LAYOUTS/ws_autorefglobalcounter.aspx",
                    "12/TEMPLATE/LAYOUTS/ws_autoref.js", "12/TEMPLATE/FEATURES/LorlevoNumerator/feature.xml",
                    "12/TEMPLATE/FEATURES/LorlevoNumerator/elements.xml", "wwwroot/bin/Lorlevo.MOSS2007.Features.dll" })
                    Assert.True(File.Exists(Path.Combine(farm.Folder, file)), file);
                Assert.Equal("AQH12I65Y\n", File.ReadAllText(farm.Marker));
                string log = farm.Read("c:\\LorlevoLogs\\LorlevoInstaller.log");
                Assert.Contains("-o addsolution -filename \"AutoRefPackage.wsp\"", log);
                Assert.Contains("-o deploysolution -name AutoRefPackage.wsp", log);
                Assert.Contains("-o execadmsvcjobs", log);

                Result withoutAction = Farm.Run("mono", farm.Folder, "AutoNumInstaller.exe");
                Assert.Equal(0, withoutAction.Exit);
                Assert.True(File.Exists(Path.Combine(farm.Folder, "solutions", "AutoRefPackage.wsp")));
                Assert.DoesNotContain("-o retractsolution", farm.Read("c:\\LorlevoLogs\\LorlevoInstaller.log"));

                Result uninstall = farm.Installer("uninstall");
                Assert.Equal(0, uninstall.Exit);
                Assert.False(File.Exists(Path.Combine(farm.Folder, "solutions", "AutoRefPackage.wsp")));
                Assert.False(File.Exists(Path.Combine(farm.Folder, "12/TEMPLATE/LAYOUTS/ws_autorefconfig.aspx")));
                Assert.False(File.Exists(Path.Combine(farm.Folder, "12/TEMPLATE/FEATURES/LorlevoNumerator/elements.xml")));
                Assert.False(File.Exists(Path.Combine(farm.Folder, "wwwroot/bin/Lorlevo.MOSS2007.Features.dll")));
                Assert.Contains("-o retractsolution -name AutoRefPackage.wsp", farm.Read("c:\\LorlevoLogs\\LorlevoInstaller.log"));
            }
        }

        [Fact]
        public void InstallWithoutTheRegistryKeyFails()
        {
            string folder = Path.Combine(Path.GetTempPath(), "autoref-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            File.Copy(Path.Combine(Farm.Top, "build", "AutoNumInstaller.exe"), Path.Combine(folder, "AutoNumInstaller.exe"));

            Result install = Farm.Run("mono", folder, "AutoNumInstaller.exe", "install");

            Assert.NotEqual(0, install.Exit);
            Assert.Contains("Probably you are trying to run this setup on machine without SPS/WSS installed", install.Output);
            Assert.Contains("Can't read wss location from registry", File.ReadAllText(Path.Combine(folder, "c:\\LorlevoLogs\\LorlevoInstaller.log")));
            Assert.False(File.Exists(Path.Combine(folder, "\\syswan.tsp")));
        }
    }
}
