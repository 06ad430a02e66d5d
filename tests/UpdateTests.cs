using System;
using System.IO;
using Renrevel;
using Xunit;

namespace Tests
{
    public class UpdateTests
    {
        [Fact]
        public void LatestVersionIsFetchedAndStored()
        {
            string dir = Programs.NewAppDir();
            Programs.StartVendor();
            RenrevelProduct product = new RenrevelProduct("SelvoTia test", "selvotia");
            RenrevelManager manager = new RenrevelManager(product);
            // Storing 1.0 first gives an older current version to compare the server's 2.0.1
            // against.
            product.WriteVersion(new RenrevelVersion(new Version(1, 0)));

            RenrevelVersion latest = manager.Client.GetLatestVersion(manager, product);
            Assert.Equal(new Version(2, 0, 1), latest.Version);
            Assert.True(manager.Client.GetLatestFiles(latest));
            Assert.Equal("scene data", File.ReadAllText(Path.Combine(dir, "SelvoTia.bin")));

            product.WriteVersion(latest);
            Assert.Equal(latest.Version, RenrevelVersion.CurrentVersion(product).Version);
        }
    }
}
