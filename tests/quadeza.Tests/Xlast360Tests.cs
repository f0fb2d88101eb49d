using System.Linq;
using System.Xml;
using Xunit;

namespace quadeza.Tests
{
    public class Xlast360Tests
    {
        const string Template = "<XboxLiveSubmissionProject><ContentProject><Contents/></ContentProject></XboxLiveSubmissionProject>";
        const string LongName = "loadscreen_abcdefghijklmnopqrstuvwxyz_0123456789.iwi";
        const string LongNameB = "loadscreen_abcdefghijklmnopqrstuvwxyz_0123456789_b.iwi";

        static GameTree Tree360(string platformAttribute, string language = "english")
        {
            GameTree t = new GameTree();
            t.Project("<DlcPack Name='pack1' " + platformAttribute + " XlastTemplate='tmpl.xlast'><Level Name='mp_a'/><Level Name='mp_b'/></DlcPack>");
            t.Write(@"proj\tmpl.xlast", Template);
            t.Levels(language, "mp_a", "mp_b");
            t.Write(@"zone_source\" + language + @"\external_files\mp_b.txt", "");
            return t;
        }

        static string[] Files(XmlNode parent)
        {
            return parent.SelectNodes("File").Cast<XmlElement>()
                .Select(f => f.GetAttribute("TargetName") + "=" + f.GetAttribute("SourceName")).OrderBy(s => s).ToArray();
        }

        [Fact]
        public void Pack360WritesXlastFromTemplate()
        {
            using (GameTree t = Tree360("Platform='360'"))
            {
                t.Write(@"main\images\" + LongName, "image");
                t.Write(@"raw\sound\weapons\gun.wav", "sound");
                t.Write(@"zone_source\english\external_files\mp_a.txt", LongName + "\r\nweapons\\gun.wav\r\nmissing.wav\r\n");
                t.Write(@"zone_source\english\external_files\mp_b.txt", "weapons\\gun.wav\n");

                int exitCode;
                string output = t.Run("dlc.quadeza", out exitCode);

                Assert.Equal(0, exitCode);
                Assert.Contains("Could not locate local file 'missing.wav'", output);
                XmlDocument xlast = new XmlDocument();
                xlast.Load(t.PathOf(@"proj\pack1.out.xlast"));
                XmlNode contents = xlast.SelectSingleNode("/XboxLiveSubmissionProject/ContentProject/Contents");
                Assert.Equal(new[]
                {
                    LongName.Substring(0, 40) + @"=..\main\images\" + LongName,
                    @"mp_a.ff=..\zone\english\mp_a.ff",
                    @"mp_a_load.ff=..\zone\english\mp_a_load.ff",
                    @"mp_a_ui.ff=..\zone\english\mp_a_ui.ff",
                    @"mp_b.ff=..\zone\english\mp_b.ff",
                    @"mp_b_load.ff=..\zone\english\mp_b_load.ff",
                    @"mp_b_ui.ff=..\zone\english\mp_b_ui.ff",
                }, Files(contents));
                Assert.Equal(new[] { @"gun.wav=..\..\raw\sound\weapons\gun.wav" }, Files(contents.SelectSingleNode("Folder[@TargetName='weapons']")));
            }
        }

        [Fact]
        public void LanguageOptionTakesLanguageFoldersFirstWithAbsoluteProjectPath()
        {
            using (GameTree t = Tree360("Platform='360'", "french"))
            {
                t.Write(@"raw\french\Sound\vo.wav", "french");
                t.Write(@"raw\sound\vo.wav", "shared");
                t.Write(@"zone_source\french\external_files\mp_a.txt", "vo.wav\n");

                int exitCode;
                t.Run("-lang french \"" + t.PathOf(@"proj\dlc.quadeza") + "\"", out exitCode);

                Assert.Equal(0, exitCode);
                XmlDocument xlast = new XmlDocument();
                xlast.Load(t.PathOf(@"proj\pack1.out.xlast"));
                string[] files = Files(xlast.SelectSingleNode("//Contents"));
                Assert.Contains(@"mp_a.ff=..\zone\french\mp_a.ff", files);
                Assert.Contains(@"vo.wav=..\raw\french\Sound\vo.wav", files);
            }
        }

        [Theory]
        [InlineData("-x dlc.quadeza", "Platform='360'", "", "Invalid option")]
        [InlineData("dlc.quadeza -lang", "Platform='360'", "", "InvalidOperationException")]
        [InlineData("dlc.quadeza", "", "", "Missing 'Platform'")]
        [InlineData("dlc.quadeza", "Platform='pc'", "", "Unknown 'Platform'")]
        [InlineData("-deploy dlc.quadeza", "Platform='360'", "", "-deploy not supported on 360")]
        [InlineData("dlc.quadeza", "Platform='360'", LongName + "\n" + LongNameB + "\n", "Ambiguous output name")]
        public void ErrorsPrintErrorAndExitWithOne(string args, string platformAttribute, string listed, string message)
        {
            using (GameTree t = Tree360(platformAttribute))
            {
                t.Write(@"main\images\" + LongName, "a");
                t.Write(@"main\images\" + LongNameB, "b");
                t.Write(@"zone_source\english\external_files\mp_a.txt", listed);

                int exitCode;
                string output = t.Run(args, out exitCode);

                Assert.Equal(1, exitCode);
                Assert.Contains("Error!", output);
                Assert.Contains(message, output);
            }
        }

        [Fact]
        public void NoProjectWarnsAndExitsWithZero()
        {
            using (GameTree t = Tree360("Platform='360'"))
            {
                int exitCode;
                string output = t.Run("", out exitCode);

                Assert.Equal(0, exitCode);
                Assert.Contains("Doing nothing", output);
            }
        }
    }
}
