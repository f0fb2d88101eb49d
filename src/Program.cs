/*
 * Builds downloadable-content packs from .quadeza XML project files: Main parses options and, for
 * each DlcPack element, dispatches on its Platform attribute. Both paths gather the same sorted
 * file list: each Level's three .ff names plus the lines of its external_files text list. Each
 * name is resolved against an ordered set of directories relative to the project folder. For "360"
 * the names become File and Folder elements in a copy of an XLAST template; for "ps3" the files
 * are copied into a temporary tree that external tools package or send to a kit. Every helper
 * reads the static fields, so Main sets them before any call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.IO;
using System.Diagnostics;
using System.Reflection;
using System.Threading;

namespace quadeza
{
    class Program
    {
        /// <summary>
        /// Set per DlcPack just before its handler runs; FixupFilename reads it to decide whether
        /// names are truncated.
        /// </summary>
        private static Platform platform;
        /// <summary>
        /// Absolute folder of the project file being processed, always ending in a backslash; every
        /// relative path in the helpers is joined onto it by plain string concatenation.
        /// </summary>
        private static string basedir;
        /// <summary>
        /// Replaces the {language} token in path templates; defaults to "english" unless -lang is
        /// given.
        /// </summary>
        private static string language;
        private static Deploy deployment;


        enum Platform
        {
            INVALID,
            XBOX_360,
            PS3,
        }

        enum Deploy
        {
            TO_PACKAGE,
            TO_KIT,
        }

        private static void WriteWarningLine(string warning)
        {
            Console.ForegroundColor = ConsoleColor.Yellow;
            Console.WriteLine(warning);
            Console.ResetColor();
        }

        /// <summary>
        /// Order matters: FindFileLocally returns the first folder that holds the file, so
        /// language-specific folders shadow the shared ones listed after them.
        /// </summary>
        static readonly string[] searchPlaces = new string[]
        {
            @"..\zone\{language}\",
            @"..\main\images\",
            @"..\discdata\{language}\sound\",
            @"..\discdata\sound\",
            @"..\raw\{language}\Sound\",
            @"..\raw\sound\",
        };

        /// <summary>
        /// Returns the hit as a path relative to basedir (template plus filename, basedir not
        /// included), so callers can prefix basedir for copying or "..\" steps for XLAST. For
        /// example, with language "english" and "x.ff" present only in the zone folder, outPath is
        /// "..\zone\english\x.ff".
        /// </summary>
        static bool FindFileLocally(out string outPath, string filename)
        {
            foreach (string pathfmt in searchPlaces)
            {
                string fullpath = localizePath(pathfmt);
                if (File.Exists(basedir + fullpath + filename))
                {
                    outPath = fullpath + filename;
                    return true;
                }
            }
            outPath = null;
            return false;
        }

        /// <summary>
        /// The dictionary serves as a sorted set; values are unused. The three .ff entries use Add,
        /// so a second Level with the same Name throws, whereas lines from the level's text list
        /// are added only if not already present.
        /// </summary>
        static void GetExternalFilenamesFromALevel(XmlElement level, SortedDictionary<string, string> externalFilenames)
        {
            string levelName = level.Attributes["Name"].Value;
            externalFilenames.Add(levelName + ".ff", "");
            externalFilenames.Add(levelName + "_load.ff", "");
            externalFilenames.Add(levelName + "_ui.ff", "");
            // The list is read from basedir +
            // "..\zone_source\<language>\external_files\<Name>.txt"; each line is taken as one
            // relative file name, with no trimming.
            StreamReader sr = new StreamReader(basedir + localizePath(@"..\zone_source\{language}\external_files\") + levelName + ".txt");
            string filename;
            while ((filename = sr.ReadLine()) != null)
            {
                // Not sure what duplicate external file references (found e.g. in DLCFrontend.txt) are about, but not supporting them is causing Big Problems. Duplicates appear to just be silently removed.
                if (!externalFilenames.ContainsKey(filename))
                {
                    externalFilenames.Add(filename, "");
                }
            }
            sr.Close();
        }

        /// <summary>
        /// Only direct children named "Level" count; text, comments and other elements under the
        /// DlcPack are skipped.
        /// </summary>
        static void GetExternalFilenamesFromAllLevelsInDlcPack(XmlElement dlcPack, SortedDictionary<string, string> externalFilenames)
        {
            foreach (XmlNode child in dlcPack)
            {
                XmlElement childelement = child as XmlElement;
                if (childelement == null || childelement.Name != "Level")
                {
                    continue;
                }
                GetExternalFilenamesFromALevel(childelement, externalFilenames);
            }
        }

        static string StringRepeat(string s, int n)
        {
            string sresult = "";
            for (int i = 0; i != n; ++i)
            {
                sresult += s;
            }
            return sresult;
        }

        /// <summary>
        /// Pairs an XLAST Folder (or the Contents root) with its nesting depth, which
        /// AddExternalFiles uses to prefix SourceName with one "..\" per level. Although it is a
        /// struct, element is a reference, so appending through a copy changes the shared XML tree.
        /// </summary>
        struct XlastDir
        {
            public XmlElement element;
            public int depth;
            public XlastDir(XmlElement _element, int _depth) { element = _element; depth = _depth; }
        };

        /// <summary>
        /// Memoized and recursive: dirs must already map "" to the root at depth 0, which ends the
        /// recursion, because Path.GetDirectoryName of a single-segment name returns "". For
        /// "sound\music", "sound" is built first at depth 1 under the root, then "music" at depth 2
        /// inside it, and both are cached for later files.
        /// </summary>
        static void FindOrBuildDirs(out XlastDir dir, Dictionary<string, XlastDir> dirs, string dirName, XmlElement dirPrototype)
        {
            if (dirs.ContainsKey(dirName))
            {
                dir = dirs[dirName];
                return;
            }
            XlastDir parentdir;
            FindOrBuildDirs(out parentdir, dirs, Path.GetDirectoryName(dirName), dirPrototype);
            // The clone takes its TargetName from the last path segment only, since nesting is
            // expressed by appending it to the parent's element.
            XlastDir newdir = new XlastDir((XmlElement)dirPrototype.Clone(), parentdir.depth + 1);
            newdir.element.Attributes["TargetName"].Value = Path.GetFileName(dirName);
            parentdir.element.AppendChild(newdir.element);
            dirs.Add(dirName, newdir);
            dir = newdir;
        }

        /// <summary>
        /// On XBOX_360 names longer than 40 characters keep their first 40; a 45-character name
        /// loses its last five. Other platforms pass names through.
        /// </summary>
        static string FixupFilename(string filename)
        {
            if (platform == Platform.XBOX_360)
            {
                if (filename.Length <= 40)
                {
                    return filename;
                }
                else
                {
                    return filename.Substring(0, 40);
                }
            }
            else
            {
                return filename;
            }
        }

        /// <summary>
        /// Builds the Folder/File tree under contentsList in the sorted key order. Files that
        /// cannot be found are warned about and skipped rather than failing the pack.
        /// </summary>
        static void AddExternalFiles(SortedDictionary<string, string> externalFilenames, XmlElement contentsList, XmlElement filePrototype, XmlElement dirPrototype)
        {
            // Checked across the whole pack, not per folder, so two truncated or identical names
            // in different folders still throw.
            Dictionary<string, string> tgtUnique = new Dictionary<string, string>();
            Dictionary<string, XlastDir> dirs = new Dictionary<string, XlastDir>();
            dirs.Add("", new XlastDir(contentsList, 0));
            foreach (string srcName in externalFilenames.Keys)
            {
                string localSource;
                if (FindFileLocally(out localSource, srcName))
                {
                    XlastDir targetDir;
                    FindOrBuildDirs(out targetDir, dirs, Path.GetDirectoryName(srcName), dirPrototype);

                    XmlElement elmFile = (XmlElement)filePrototype.Clone();
                    // A file two folders deep with localSource "..\raw\sound\a.wav" gets
                    // SourceName "..\..\..\raw\sound\a.wav".
                    elmFile.Attributes["SourceName"].Value = StringRepeat(@"..\", targetDir.depth) + localSource;
                    string tgtLocal = Path.GetFileName(srcName);
                    string tgtName = FixupFilename(tgtLocal);
                    if (tgtUnique.ContainsKey(tgtName))
                    {
                        throw new Exception("Ambiguous output name (due to 40 char limit) '" + tgtLocal + "'");
                    }
                    tgtUnique.Add(tgtName, "");
                    elmFile.Attributes["TargetName"].Value = tgtName;

                    targetDir.element.AppendChild(elmFile);
                }
                else
                {
                    WriteWarningLine("Warning! Could not locate local file '" + srcName + "'; file will not be included in XLAST.");
                }
            }
        }

        static string localizePath(string unlocalizedPath)
        {
            return unlocalizedPath.Replace("{language}", language);
        }

        static void UnsetFileReadonly(string path)
        {
            // Clears only the ReadOnly bit and keeps any other attributes.
            File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
        }

        /// <summary>
        /// Creates missing parent folders, then clears read-only on an existing target so the
        /// overwriting copy is not refused. Clearing it again afterwards lets the later recursive
        /// delete of the temp tree remove copies of read-only sources.
        /// </summary>
        static void CopyFileLocal(string srcPath, string tgtPath)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(tgtPath));
            if (File.Exists(tgtPath))
            {
                UnsetFileReadonly(tgtPath);
            }
            File.Copy(srcPath, tgtPath, true);
            UnsetFileReadonly(tgtPath);
        }

        static void ExecSync(string cmd, string args)
        {
            // Mono splits the arguments with shell rules, where a backslash escapes the next
            // character, so on Unix each one is doubled to reach the tool as written.
            string startArgs = Environment.OSVersion.Platform == PlatformID.Unix ? args.Replace(@"\", @"\\") : args;
            // Forward slashes in the tool path are turned into backslashes before launch.
            Process p = Process.Start(new ProcessStartInfo(cmd.Replace('/', '\\'), startArgs));
            p.WaitForExit();
            // Waits for the tool to finish, and any nonzero exit aborts the pack through the
            // exception caught in Main.
            if (p.ExitCode != 0)
            {
                throw new Exception("Nonzero exit code " + p.ExitCode + " from '" + cmd + " " + args + "'");
            }
        }

        static readonly string[] ps3PackageRootFiles = new string[]
        {
            "PARAM.SFO",
            "ICON0.PNG"
        };

        /// <summary>
        /// Expects tgtDirName to end in a backslash and to already hold USRDIR\&lt;packName&gt;\
        /// from DoDlcPackPs3. The edat is always made; then the tree is either pushed to a kit or,
        /// by default, packed into a package file.
        /// </summary>
        static void DeployPs3(string tgtDirName, string packName)
        {
            string path = Environment.GetEnvironmentVariable("path");
            string PS3_PATH = Environment.GetEnvironmentVariable("SN_PS3_PATH");
            string PS3_ROOT = Environment.GetEnvironmentVariable("SCE_PS3_ROOT");
            // The msys bin folder is prepended to the process path only around the tool runs, and
            // the previous value is put back after each one; the started tools inherit the
            // prefixed path.
            string new_path = @"C:\msys\1.0\bin;" + path;
            string make_edata_npdrm = PS3_ROOT + @"\host-win32\bin\make_edata_npdrm.exe";
            string ps3run = PS3_PATH + @"\bin\ps3run.exe";
            string make_package_npdrm = PS3_ROOT + @"\host-win32\bin\make_package_npdrm.exe";
            string datFilename = packName + ".dat";
            string defFilename = packName + ".def";
            // Paths are quoted so a space in them does not split the argument; the directory loses
            // its trailing backslash, which would escape the closing quote.
            string quotedTgtDir = "\"" + tgtDirName.TrimEnd('\\') + "\"";

            Console.WriteLine("Making edat file...");
            Environment.SetEnvironmentVariable("path", new_path);
            // The source is <packName>.dat beside the project file and the output is
            // USRDIR\<packName>.edat inside the temp tree.
            string args = "\"" + (basedir + datFilename) + "\" \"" + tgtDirName + @"USRDIR\" + packName + ".edat\"";
            ExecSync(make_edata_npdrm, args);
            Environment.SetEnvironmentVariable("path", path);

            if (deployment == Deploy.TO_KIT)
            {
                Console.WriteLine("Starting cellftp client on kit (if this fails, your kit is probably either in system software mode or disconnected in the Target Manager)...");
                args = "-h " + quotedTgtDir + " -f " + quotedTgtDir + " -r " + PS3_ROOT + "/target/images/cellftp.self";
                ExecSync(ps3run, args);

                Console.WriteLine("Copying files to kit...");
                string fileName = Path.GetTempFileName();
                // The script removes the previous edat and pack folder on the kit, then updates
                // the kit's game USRDIR from app_home's USRDIR. Lines end in a bare "\n".
                string ps3runCommands = @"rm /dev_hdd0/game/BLUS30072/USRDIR/" + packName + ".edat\n" +
                                        @"rmdir /dev_hdd0/game/BLUS30072/USRDIR/" + packName + "\n" +
                                        @"update /app_home/USRDIR /dev_hdd0/game/BLUS30072/USRDIR" + "\n";
                File.WriteAllText(fileName, ps3runCommands);

                Console.WriteLine("Sending copy command...");
                args = "-c2 -p2 -i \"" + fileName + "\"";
                ExecSync(ps3run, args);
                // The command file is deleted right after ps3run returns.
                File.Delete(fileName);

                // HACK: ps3run returns immediately after sending a copy command. Deleting the target
                // directory is not safe, since some files might not have been copied yet. As a temporary
                // solution, just wait a while...
                Console.WriteLine("Please wait 30 seconds for files to copy (temporary hack)...");
                Thread.Sleep(30 * 1000);

            }
            else
            {
                Console.WriteLine("Building package file...");
                Environment.SetEnvironmentVariable("path", new_path);
                // Reads <packName>.def beside the project file and packs the whole temp tree,
                // including the root files copied earlier.
                args = "\"" + (basedir + defFilename) + "\" " + quotedTgtDir;
                ExecSync(make_package_npdrm, args);
                Environment.SetEnvironmentVariable("path", path);
            }
        }

        /// <summary>
        /// Stages files in a temp tree, runs DeployPs3 on it, then deletes the tree, so the tree
        /// exists only for one pack.
        /// </summary>
        static void DoDlcPackPs3(XmlElement dlcPack)
        {

            SortedDictionary<string, string> externalFilenames = new SortedDictionary<string, string>();
            string packName = dlcPack.Attributes["Name"].Value;

            // The name is eight hex digits from an unseeded Random plus ".tmpdir\", placed inside
            // the project folder; an existing folder of that name is wiped first.
            string tmpdir = basedir + new Random().Next().ToString("X8") + @".tmpdir\";
            if (Directory.Exists(tmpdir))
            {
                Directory.Delete(tmpdir, true);
            }
            // The root files are needed only when building a package, so kit deployment skips
            // them.
            if (deployment == Deploy.TO_PACKAGE)
            {
                Console.WriteLine("Copying package root files...");
                foreach (string filename in ps3PackageRootFiles)
                {
                    CopyFileLocal(basedir + filename, tmpdir + filename);
                }
            }

            Console.WriteLine("Determining required files...");
            GetExternalFilenamesFromAllLevelsInDlcPack(dlcPack, externalFilenames);
            Console.WriteLine("Locating and copying required files...");
            foreach (string srcName in externalFilenames.Keys)
            {
                string localSource;
                if (FindFileLocally(out localSource, srcName))
                {
                    // Each file keeps its relative path under USRDIR\<packName>\, so subfolders in
                    // the list become subfolders in the tree.
                    CopyFileLocal(basedir + localSource, tmpdir + @"USRDIR\" + packName + @"\" + srcName);
                }
                else
                {
                    WriteWarningLine("Warning! Could not locate local file '" + srcName + "'; file will not be included in package.");
                }
            }
            DeployPs3(tmpdir, packName);
            Directory.Delete(tmpdir, true);
        }

        /// <summary>
        /// Fills the template's single Contents element and writes &lt;Name&gt;.out.xlast beside
        /// the project file; the template file itself is not modified.
        /// </summary>
        static void DoDlcPack360(XmlElement dlcPack)
        {
            XmlDocument xlast = new XmlDocument();
            xlast.Load(basedir + dlcPack.Attributes["XlastTemplate"].Value);

            SortedDictionary<string, string> externalFilenames = new SortedDictionary<string, string>();
            string targetXlast = dlcPack.Attributes["Name"].Value;

            XmlNodeList contentsLists = xlast.DocumentElement.SelectNodes("/XboxLiveSubmissionProject/ContentProject/Contents");
            if (contentsLists.Count != 1)
            {
                throw new Exception("XLAST file must contain exactly one XboxLiveSubmissionProject with exactly one ContentProject with exactly one Contents element.");
            }
            XmlElement contentsList = (XmlElement)contentsLists.Item(0);

            const string CLSID_File = "{8A0BC3DD-B402-4080-8E34-C22144FC1ECE}";
            const string CLSID_Folder = "{0D8B38B9-F5A8-4050-8F8D-81F67E3B2456}";
            // The prototypes are created in the same document as the template so their clones can
            // be appended into it; FindOrBuildDirs and AddExternalFiles fill in SourceName and
            // TargetName on each clone.
            XmlElement filePrototype = xlast.CreateElement("File");
            filePrototype.Attributes.Append(xlast.CreateAttribute("clsid"));
            filePrototype.Attributes.Append(xlast.CreateAttribute("SourceName"));
            filePrototype.Attributes.Append(xlast.CreateAttribute("TargetName"));
            filePrototype.Attributes["clsid"].Value = CLSID_File;
            XmlElement dirPrototype = (XmlElement)xlast.CreateNode(XmlNodeType.Element, "Folder", "");
            dirPrototype.Attributes.Append(xlast.CreateAttribute("clsid"));
            dirPrototype.Attributes.Append(xlast.CreateAttribute("TargetName"));
            dirPrototype.Attributes["clsid"].Value = CLSID_Folder;

            GetExternalFilenamesFromAllLevelsInDlcPack(dlcPack, externalFilenames);

            AddExternalFiles(externalFilenames, contentsList, filePrototype, dirPrototype);

            using (StreamWriter writer = new StreamWriter(basedir + targetXlast + ".out.xlast"))
            {
                xlast.Save(writer);
            }
        }

        static int Main(string[] args)
        {
            try
            {

                language = "english";
                deployment = Deploy.TO_PACKAGE;
                // Options and project paths can be mixed in any order, and the last -lang wins. A
                // trailing -lang with no value or an empty argument throws, which the handler
                // below reports as exit code 1.
                Queue<string> argq = new Queue<string>(args);
                List<string> projects = new List<string>();
                while (argq.Count != 0)
                {
                    string arg = argq.Dequeue();
                    if (arg == "-lang")
                    {
                        language = argq.Dequeue();
                    }
                    else if (arg == "-deploy")
                    {
                        // Applies to every project and pack in this run; 360 packs reject it.
                        deployment = Deploy.TO_KIT;
                    }
                    else if (arg[0] == '-')
                    {
                        throw new Exception("Invalid option-- valid options are '-lang <language>' and '-deploy'");
                    }
                    else
                    {
                        projects.Add(arg);
                    }
                }

                if (projects.Count == 0)
                {
                    WriteWarningLine("Warning! Doing nothing -- please specify one or more .quadeza files to process.");
                }

                foreach (string project in projects)
                {
                    // Recomputed for each project so its packs resolve paths against their own
                    // folder.
                    basedir = Path.GetDirectoryName(Path.GetFullPath(project)) + @"\";
                    XmlDocument quadeza = new XmlDocument();
                    quadeza.Load(project);
                    foreach (XmlElement dlcPack in quadeza.DocumentElement.SelectNodes("/QuadeZaProject/DlcPack"))
                    {
                        if (!dlcPack.HasAttribute("Platform"))
                        {
                            throw new Exception("Missing 'Platform' attribute in DlcPack element; expecting '360' or 'ps3'.");
                        }
                        string targetStr = dlcPack.Attributes["Platform"].Value;
                        if (targetStr == "360")
                        {
                            if (deployment != Deploy.TO_PACKAGE)
                            {
                                throw new Exception("-deploy not supported on 360");
                            }
                            platform = Platform.XBOX_360;
                            DoDlcPack360(dlcPack);
                        }
                        else if (targetStr == "ps3")
                        {
                            platform = Platform.PS3;
                            DoDlcPackPs3(dlcPack);
                        }
                        else
                        {
                            throw new Exception("Unknown 'Platform' attribute '" + targetStr + "'in DlcPack element; expecting '360' or 'ps3'.");
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // Under a debugger the exception is rethrown so it breaks at its origin; otherwise
                // it is printed in red and the process exits with 1, after any earlier packs have
                // already been written.
                if (Debugger.IsAttached)
                {
                    throw;
                }
                Console.ForegroundColor = ConsoleColor.Red;
                Console.WriteLine("Error! Exception:");
                Console.WriteLine(e.ToString());
                Console.ResetColor();
                return 1;
            }

            return 0;
        }
    }
}
