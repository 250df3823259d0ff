/*
 * End-to-end tests that run the built Archiver executable under mono and check what it leaves on
 * disk. Each test builds its input files in a private temp folder with Folder and, where needed, a
 * hand-made zip from Archive. It then calls Run with the mode, folder and project name. Finally it
 * checks the exit code, the printed text, the archive entries and the folder contents through
 * Listing. Packing with "c" and unpacking with "e" are covered, as well as how bad input fails.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using Xunit;

namespace Archiver.Tests
{
    // Runs the built Archiver.exe under mono, as a user does, on real files in a temp folder.
    public class ArchiverTests : IDisposable
    {
        /// <summary>
        /// Climbs four directories from the test output folder to reach the Debug net48 build, so
        /// the Archiver project must be built before these tests run.
        /// </summary>
        private static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
            "..", "..", "..", "..", "src", "bin", "Debug", "net48", "Archiver.exe"));
        private const string Usage = "使い方 : Archiver c/e フォルダパス プロジェクト名";

        /// <summary>
        /// xUnit creates a new instance for every test, so each test gets its own empty temp
        /// folder, and Dispose removes it with everything inside.
        /// </summary>
        private readonly string m_root = Directory.CreateTempSubdirectory("archiver").FullName;

        public void Dispose() => Directory.Delete(m_root, true);

        private static (int code, string output) Run(params string[] args)
        {
            // Only standard output is captured, and it is decoded as UTF-8 so the Japanese
            // messages compare exactly against the expected strings.
            var psi = new ProcessStartInfo("mono") {
                RedirectStandardOutput = true,
                StandardOutputEncoding = Encoding.UTF8,
            };
            psi.ArgumentList.Add(Exe);
            foreach (var arg in args) psi.ArgumentList.Add(arg);
            // MONO_IOMAP=all makes mono resolve file paths without regard to case, as on Windows,
            // which the case-mixed file names in the tests rely on.
            psi.Environment["MONO_IOMAP"] = "all";
            psi.Environment["LANG"] = "C.UTF-8";
            using var process = Process.Start(psi)!;
            // Reading all output before waiting avoids a hang if the child fills the pipe buffer
            // while the test is blocked in WaitForExit.
            string output = process.StandardOutput.ReadToEnd();
            process.WaitForExit();
            return (process.ExitCode, output);
        }

        private string Folder(string name, params (string file, string text)[] files)
        {
            string folder = Directory.CreateDirectory(Path.Combine(m_root, name)).FullName;
            foreach (var (file, text) in files) File.WriteAllText(Path.Combine(folder, file), text);
            return folder;
        }

        private static void Archive(string path, params (string entry, string text)[] entries)
        {
            using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
            foreach (var (entry, text) in entries) {
                using var writer = new StreamWriter(zip.CreateEntry(entry).Open());
                writer.Write(text);
            }
        }

        /// <summary>
        /// Ordinal order puts uppercase before lowercase, e.g. "Q_Set.csv" sorts before "notes.txt"
        /// and "p_model.CSV", so expected arrays follow that order.
        /// </summary>
        private static string[] Listing(string folder) =>
            Directory.GetFileSystemEntries(folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray()!;

        [Fact]
        public void PackTakesTheFixedNamesOfTheProjectOnly()
        {
            // The prefix match is expected to ignore case ("p_model.CSV" becomes entry
            // "Model.csv"), while "notes.txt" and the other project's "Q_Set.csv" stay out of the
            // archive.
            string folder = Folder("f", ("P_Set.csv", "set"), ("p_model.CSV", "model"), ("notes.txt", "n"), ("Q_Set.csv", "q"));

            var (code, _) = Run("c", folder, "P");

            Assert.Equal(0, code);
            using (var zip = ZipFile.OpenRead(Path.Combine(folder, "P.tcs"))) {
                Assert.Equal(new[] { "Model.csv", "Set.csv" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
                string Read(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
                Assert.Equal("set", Read("Set.csv"));
                Assert.Equal("model", Read("Model.csv"));
            }
            // Packing must leave every source file in place and add only P.tcs.
            Assert.Equal(new[] { "P.tcs", "P_Set.csv", "Q_Set.csv", "notes.txt", "p_model.CSV" }, Listing(folder));
        }

        /// <summary>
        /// Both too few arguments and an unknown mode letter must give exit code 255 and print the
        /// usage text.
        /// </summary>
        [Theory]
        [InlineData("c", "only-two")]
        [InlineData("x", "folder", "P")]
        public void WrongArgumentsPrintTheUsage(params string[] args)
        {
            var (code, output) = Run(args);

            Assert.Equal(255, code);
            Assert.Contains(Usage, output);
        }

        [Fact]
        public void UnpackRestoresTheFilesUnderAnotherProjectName()
        {
            string source = Folder("src", ("P_Set.csv", "set"), ("P_Model.csv", "model"));
            Assert.Equal(0, Run("c", source, "P").code);
            // R_Set.csv is expected to be overwritten, and R_notes.csv, which the archive lacks,
            // must survive untouched.
            string folder = Folder("dst", ("R_Set.csv", "old"), ("R_notes.csv", "keep"));
            File.Copy(Path.Combine(source, "P.tcs"), Path.Combine(folder, "R.tcs"));

            var (code, _) = Run("e", folder, "R");

            Assert.Equal(0, code);
            Assert.Equal("set", File.ReadAllText(Path.Combine(folder, "R_Set.csv")));
            Assert.Equal("model", File.ReadAllText(Path.Combine(folder, "R_Model.csv")));
            Assert.Equal("keep", File.ReadAllText(Path.Combine(folder, "R_notes.csv")));
            Assert.Equal(new[] { "R.tcs", "R_Model.csv", "R_Set.csv", "R_notes.csv" }, Listing(folder));
        }

        [Fact]
        public void UnpackRefusesAnEntryOutsideItsTempFolder()
        {
            string folder = Folder("f", ("E_Set.csv", "old"));
            // The entry name climbs out of the extraction folder, so the tool must reject it
            // before any file is written.
            Archive(Path.Combine(folder, "E.tcs"), ("../evil.csv", "evil"));

            var (code, output) = Run("e", folder, "E");

            Assert.Equal(255, code);
            Assert.Contains("不正なエントリ名です", output);
            // Searches the whole temp root, not just the project folder, so a file written one
            // level up would also be caught.
            Assert.Empty(Directory.GetFiles(m_root, "evil.csv", SearchOption.AllDirectories));
            Assert.Equal(new[] { "E.tcs", "E_Set.csv" }, Listing(folder));
            Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "E_Set.csv")));
        }

        [Fact]
        public void UnpackThatFailsToRenameKeepsTheProjectFiles()
        {
            string folder = Folder("f", ("R_Set.csv", "old"), ("R_Memo.txt", "mine"));
            // R_Memo.txt already exists as the target for the Memo.txt entry. The test expects the
            // run to fail without having replaced R_Set.csv, even though its own target could be
            // written.
            Archive(Path.Combine(folder, "R.tcs"), ("Set.csv", "new"), ("Memo.txt", "memo"));

            var (code, output) = Run("e", folder, "R");

            Assert.Equal(255, code);
            Assert.Contains("例外発生:", output);
            Assert.Equal(new[] { "R.tcs", "R_Memo.txt", "R_Set.csv" }, Listing(folder));
            Assert.Equal("old", File.ReadAllText(Path.Combine(folder, "R_Set.csv")));
            Assert.Equal("mine", File.ReadAllText(Path.Combine(folder, "R_Memo.txt")));
        }

        [Fact]
        public void UnpackWithoutAnArchiveFails()
        {
            // The folder is empty, so P.tcs is missing and the tool must report an exception and
            // exit with 255.
            var (code, output) = Run("e", Folder("f"), "P");

            Assert.Equal(255, code);
            Assert.Contains("例外発生:", output);
        }
    }
}
