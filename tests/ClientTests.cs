/*
 * Runs the built patch and unpatch clients end to end under mono against a throwaway folder and
 * checks the files they leave behind. Each test writes source files and a Setup.xml through Write
 * and Setup, then takes a snapshot of the folder with Tree. It then calls Run for the patch
 * client, often followed by the unpatch client, and compares file contents and snapshots. xunit
 * creates a new instance for each test, so each test gets its own temporary folder from the field
 * initializer, and Dispose removes it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace EvbeRen.Tests
{
    /// <summary>
    /// Runs the built clients with mono as a user would: in a temporary folder holding the
    /// Setup.xml that the test writes, with one argument and standard input closed.
    /// </summary>
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// These names are also the client project folder names; Run drops the first four
        /// characters to get the exe name, so "001_EvbeRenPatchClient" gives
        /// "EvbeRenPatchClient.exe".
        /// </summary>
        const string Patch = "001_EvbeRenPatchClient";
        const string UnPatch = "002_EvbeRenUnPatchClient";

        /// <summary>
        /// Created when the instance's field initializers run, before the constructor creates Dir
        /// inside it.
        /// </summary>
        readonly string Work = Directory.CreateTempSubdirectory("evberen").FullName;

        /// <summary>
        /// Working directory of each client and the root for every relative path the tests use. It
        /// is a child of Work so that the "config" folder set up in Run sits beside it and never
        /// shows up in Tree.
        /// </summary>
        string Dir => Path.Combine(Work, "w");

        public ClientTests()
        {
            Directory.CreateDirectory(Dir);
        }

        public void Dispose()
        {
            Directory.Delete(Work, true);
        }

        /// <summary>
        /// Creates any missing parent folders first, so callers can pass nested paths such as
        /// "app/cfg.txt".
        /// </summary>
        void Write(string path, string text)
        {
            string full = Path.Combine(Dir, path);
            Directory.CreateDirectory(Path.GetDirectoryName(full));
            File.WriteAllText(full, text);
        }

        string Read(string path)
        {
            return File.ReadAllText(Path.Combine(Dir, path));
        }

        /// <summary>
        /// The opening Elements tag is passed separately so a test can leave out the PatchVersion
        /// attribute. The closing tag is added here, so body must not contain it.
        /// </summary>
        void Setup(string root, string body)
        {
            Write("Setup.xml", root + body + "</Elements>");
        }

        /// <summary>Starts a client from tests/bin/&lt;Configuration&gt;/net10.0 and returns its output.</summary>
        string Run(string client)
        {
            // The test binary runs from tests/bin/<Configuration>/net10.0, so the parent folder's
            // name is the build configuration, and four ".." steps climb to the folder that holds
            // the client projects.
            string bin = AppContext.BaseDirectory;
            string configuration = new DirectoryInfo(bin).Parent.Name;
            string exe = Path.Combine(bin, "..", "..", "..", "..", client, "bin", configuration, "net48", client.Substring(4) + ".exe");

            // Standard input is redirected only so it can be closed at once; a client that waits
            // for input then reads end of input instead of hanging the test.
            var start = new ProcessStartInfo("mono") { WorkingDirectory = Dir, RedirectStandardInput = true, RedirectStandardOutput = true };
            start.ArgumentList.Add(Path.GetFullPath(exe));
            start.ArgumentList.Add("silent");
            // Lets mono map Windows-style paths, with backslashes or differing case, onto this
            // file system.
            start.Environment["MONO_IOMAP"] = "all";
            // Puts the per-user config folder inside Work, where the environment test writes
            // config/EvbeRen/7/Environment.xml.
            start.Environment["XDG_CONFIG_HOME"] = Path.Combine(Work, "config");

            using (var process = Process.Start(start))
            {
                process.StandardInput.Close();
                // Output is read to the end before WaitForExit, so a full output pipe cannot block
                // the child while the test waits on it.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }

        /// <summary>Every folder and file under the work folder but Setup.xml, with its text.</summary>
        string Tree()
        {
            // Each entry is its relative path followed by "/" for a folder, or "=" and the text
            // for a file, for example "app/cfg.txt=cfg 1". The ordinal sort removes any dependence
            // on enumeration order, so two equal snapshots mean the same names, kinds and
            // contents.
            return string.Join("\n", Directory.GetFileSystemEntries(Dir, "*", SearchOption.AllDirectories)
                .Where(x => Path.GetFileName(x) != "Setup.xml")
                .OrderBy(x => x, StringComparer.Ordinal)
                .Select(x => Path.GetRelativePath(Dir, x) + (File.Exists(x) ? "=" + File.ReadAllText(x) : "/")));
        }

        [Fact]
        public void FilesArePatchedThenUnPatched()
        {
            Write("new.txt", "new");
            Write("cfg.txt", "cfg 2");
            Write("app/cfg.txt", "cfg 1");
            Write("app/old.txt", "old");
            Setup("<Elements PatchVersion=\"2\">", @"<Files>
                <File><SourceFileName>new.txt</SourceFileName><DestinationPath>app/</DestinationPath><Operation>copy</Operation></File>
                <File><SourceFileName>cfg.txt</SourceFileName><DestinationFileName>app/cfg.txt</DestinationFileName><Operation>replace</Operation></File>
                <File><DestinationFileName>app/old.txt</DestinationFileName><Operation>delete</Operation></File>
                </Files>");
            string before = Tree();

            // With PatchVersion 2, the replaced file is expected to be kept as
            // "app/cfg.txt.backup2" and the deleted one as "app/old.txt.deleted2".
            Assert.Contains("Patch Completed Successful", Run(Patch));
            Assert.Equal("new", Read("app/new.txt"));
            Assert.Equal("cfg 2", Read("app/cfg.txt"));
            Assert.Equal("cfg 1", Read("app/cfg.txt.backup2"));
            Assert.Equal("old", Read("app/old.txt.deleted2"));
            Assert.False(File.Exists(Path.Combine(Dir, "app/old.txt")));

            Assert.Contains("UnPatch Completed Successful", Run(UnPatch));
            // Unpatching must restore the starting tree exactly, so the copied new.txt, the backup
            // and the deleted copy must all be gone.
            Assert.Equal(before, Tree());
        }

        [Fact]
        public void FoldersArePatchedThenUnPatched()
        {
            Write("tree/t.txt", "t");
            Write("tree/sub/s.txt", "s");
            Write("data/d.txt", "data 2");
            Write("app/data/d.txt", "data 1");
            Write("app/data/only1.txt", "1");
            Write("app/gone/g.txt", "g");
            Setup("<Elements PatchVersion=\"2\">", @"<Folders>
                <Folder><SourceFolder>tree</SourceFolder><DestinationFolder>app/tree</DestinationFolder><Operation>copy</Operation></Folder>
                <Folder><SourceFolder>data</SourceFolder><DestinationFolder>app/data</DestinationFolder><Operation>replace</Operation></Folder>
                <Folder><DestinationFolder>app/gone</DestinationFolder><Operation>delete</Operation></Folder>
                </Folders>");
            string before = Tree();

            Assert.Contains("Patch Completed Successful", Run(Patch));
            Assert.Equal("t", Read("app/tree/t.txt"));
            Assert.Equal("s", Read("app/tree/sub/s.txt"));
            // Replacing a folder swaps it as a whole, so only1.txt, which the source lacks, must
            // not stay in app/data.
            Assert.Equal(new[] { "d.txt" }, Directory.GetFiles(Path.Combine(Dir, "app/data")).Select(Path.GetFileName));
            Assert.Equal("data 2", Read("app/data/d.txt"));
            Assert.Equal("data 1", Read("app/data.backup2/d.txt"));
            Assert.Equal("g", Read("app/gone.deleted2/g.txt"));
            Assert.False(Directory.Exists(Path.Combine(Dir, "app/gone")));

            Assert.Contains("UnPatch Completed Successful", Run(UnPatch));
            Assert.Equal(before, Tree());
        }

        [Fact]
        public void SecondPatchSkipsWhatIsAlreadyThere()
        {
            Write("new.txt", "new");
            Write("cfg.txt", "cfg 2");
            Write("app/cfg.txt", "cfg 1");
            Write("data/d.txt", "data 2");
            Write("app/data/d.txt", "data 1");
            Setup("<Elements PatchVersion=\"2\">", @"<Files>
                <File><SourceFileName>new.txt</SourceFileName><DestinationPath>app/</DestinationPath><Operation>copy</Operation></File>
                <File><SourceFileName>cfg.txt</SourceFileName><DestinationFileName>app/cfg.txt</DestinationFileName><Operation>replace</Operation></File>
                </Files><Folders>
                <Folder><SourceFolder>data</SourceFolder><DestinationFolder>app/copy</DestinationFolder><Operation>copy</Operation></Folder>
                <Folder><SourceFolder>data</SourceFolder><DestinationFolder>app/data</DestinationFolder><Operation>replace</Operation></Folder>
                </Folders>");
            Run(Patch);
            string patched = Tree();

            // The second run meets every entry already applied, so all four entries are expected
            // to print "NOK", leave the tree untouched, and still report success.
            string output = Run(Patch);

            Assert.Equal(4, output.Split('\n').Count(x => x.Trim() == "NOK"));
            Assert.Contains("Patch Completed Successful", output);
            Assert.Equal(patched, Tree());
        }

        [Fact]
        public void EnvironmentKeyPrefixesTheDestinationAndAMissingKeyStopsTheRun()
        {
            // EvbeRenVersion 7 selects this folder. Product lies inside the Environment.xsd
            // namespace, while Missing is outside it, and the test expects lookup of Missing to
            // fail.
            Directory.CreateDirectory(Path.Combine(Work, "config/EvbeRen/7"));
            File.WriteAllText(Path.Combine(Work, "config/EvbeRen/7/Environment.xml"),
                "<Environment xmlns=\"Environment.xsd\"><Paths><Product>prod/</Product></Paths><Missing xmlns=\"\">prod/</Missing></Environment>");
            Write("cfg.txt", "cfg 2");
            Write("prod/cfg.txt", "cfg 1");
            Write("prod/keep.txt", "keep");
            Setup("<Elements PatchVersion=\"2\">", @"<Files>
                <File EvbeRenVersion=""7"" AttachKeyValuePathToDestination=""Product""><SourceFileName>cfg.txt</SourceFileName><DestinationFileName>cfg.txt</DestinationFileName><Operation>replace</Operation></File>
                <File EvbeRenVersion=""7"" AttachKeyValuePathToDestination=""Missing""><DestinationFileName>keep.txt</DestinationFileName><Operation>delete</Operation></File>
                <File><DestinationFileName>prod/keep.txt</DestinationFileName><Operation>delete</Operation></File>
                </Files>");

            string output = Run(Patch);

            // The first entry's destination is prefixed with "prod/", so the replace acts on
            // prod/cfg.txt.
            Assert.Equal("cfg 2", Read("prod/cfg.txt"));
            Assert.Equal("cfg 1", Read("prod/cfg.txt.backup2"));
            Assert.Contains("Didn't found the key Missing in the file ", output);
            // The failed lookup for the second entry stops the run, so the third entry never
            // deletes prod/keep.txt and no success line is printed.
            Assert.DoesNotContain("Patch Completed Successful", output);
            Assert.Equal("keep", Read("prod/keep.txt"));

            output = Run(UnPatch);

            // Unpatching undoes the first entry, then stops at the same missing key.
            Assert.Equal("cfg 1", Read("prod/cfg.txt"));
            Assert.Contains("Didn't found the key Missing in the file ", output);
            Assert.Equal("keep", Read("prod/keep.txt"));
        }

        [Theory]
        [InlineData(Patch, "a.txt")]
        [InlineData(UnPatch, "app/a.txt")]
        public void SetupWithoutPatchVersionChangesNothing(string client, string file)
        {
            // The file is placed where each client would act on it: a.txt as the patch source, or
            // app/a.txt as the copy that unpatch would remove.
            Write(file, "a");
            Directory.CreateDirectory(Path.Combine(Dir, "app"));
            Setup("<Elements>", "<Files><File><SourceFileName>a.txt</SourceFileName><DestinationPath>app/</DestinationPath><Operation>copy</Operation></File></Files>");
            string before = Tree();

            Assert.Contains("Couldn't find the 'Elements' in the xml or the attribute 'PatchVersion'", Run(client));
            Assert.Equal(before, Tree());
        }

        [Theory]
        [InlineData(Patch)]
        [InlineData(UnPatch)]
        public void FolderDeleteWithoutDestinationFolderNamesIt(string client)
        {
            // A folder delete entry with no DestinationFolder; both clients are expected to name
            // the missing element in their output.
            Setup("<Elements PatchVersion=\"2\">", "<Folders><Folder><Operation>delete</Operation></Folder></Folders>");

            Assert.Contains("There wasn't a DestinationFolder in setup", Run(client));
        }
    }
}
