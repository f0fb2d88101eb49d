using System.IO;
using Xunit;

namespace quadeza.Tests
{
    public class Ps3Tests
    {
        static GameTree TreePs3()
        {
            GameTree t = new GameTree();
            t.Project("<DlcPack Name='pack2' Platform='ps3'><Level Name='mp_a'/></DlcPack>");
            t.Levels("english", "mp_a");
            t.Write(@"raw\sound\weapons\gun.wav", "sound");
            t.Write(@"zone_source\english\external_files\mp_a.txt", "weapons\\gun.wav\nmissing.wav\n");
            t.Write(@"proj\pack2.dat", "licence data");
            t.Write(@"proj\pack2.def", "package definition");
            t.Write(@"proj\PARAM.SFO", "sfo");
            t.Write(@"proj\ICON0.PNG", "png");
            return t;
        }

        [Fact]
        public void PackageHoldsRootFilesEdatAndPack()
        {
            using (GameTree t = TreePs3())
            {
                int exitCode;
                string output = t.Run("dlc.quadeza", out exitCode);

                Assert.Equal(0, exitCode);
                Assert.Contains("Could not locate local file 'missing.wav'", output);
                Directory.CreateDirectory(t.PathOf("pkg"));
                t.Exec("tar", "-xf pack2.pkg -C ../pkg", out exitCode);
                Assert.Equal(0, exitCode);
                Assert.True(File.Exists(t.PathOf(@"pkg\PARAM.SFO")));
                Assert.True(File.Exists(t.PathOf(@"pkg\ICON0.PNG")));
                Assert.Equal("licence data", File.ReadAllText(t.PathOf(@"pkg\USRDIR\pack2.edat")));
                Assert.Equal("mp_a_ui", File.ReadAllText(t.PathOf(@"pkg\USRDIR\pack2\mp_a_ui.ff")));
                Assert.Equal("sound", File.ReadAllText(t.PathOf(@"pkg\USRDIR\pack2\weapons\gun.wav")));
            }
        }

        [Fact]
        public void DeployCopiesPackToKitAndDropsStaleFiles()
        {
            string usrdir = Path.Combine(GameTree.Sdk, "kit", "dev_hdd0", "game", "BLUS30072", "USRDIR");
            Directory.CreateDirectory(Path.Combine(usrdir, "pack2"));
            File.WriteAllText(Path.Combine(usrdir, "pack2", "stale.ff"), "old");
            using (GameTree t = TreePs3())
            {
                int exitCode;
                t.Run("-deploy dlc.quadeza", out exitCode);

                Assert.Equal(0, exitCode);
                Assert.Equal("licence data", File.ReadAllText(Path.Combine(usrdir, "pack2.edat")));
                Assert.Equal("mp_a", File.ReadAllText(Path.Combine(usrdir, "pack2", "mp_a.ff")));
                Assert.True(File.Exists(Path.Combine(usrdir, "pack2", "weapons", "gun.wav")));
                Assert.False(File.Exists(Path.Combine(usrdir, "pack2", "stale.ff")));
            }
        }

        [Fact]
        public void MissingDatFailsWithToolsExitCode()
        {
            using (GameTree t = TreePs3())
            {
                File.Delete(t.PathOf(@"proj\pack2.dat"));

                int exitCode;
                string output = t.Run("dlc.quadeza", out exitCode);

                Assert.Equal(1, exitCode);
                Assert.Contains("Error!", output);
                Assert.Contains("Nonzero exit code", output);
            }
        }
    }
}
