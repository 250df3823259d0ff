/*
 * Packs a project's fixed set of CSV files, kept in one folder as "<project>_<name>", into a
 * single "<project>.tcs" zip archive, or unpacks such an archive back into that folder. Both
 * commands stage their work in a randomly named subfolder of the target folder, held in
 * m_tmpFolder, and Sweeper removes that subfolder afterwards whether the step succeeded or failed.
 * Compression runs PreCompress to copy files without the project prefix, zips the staging folder,
 * then AftCompress copies the archive out. Expansion moves existing project files aside, extracts,
 * re-adds the prefix, and moves the set-aside files back if anything throws.
 */
using System;
using Ionic.Zip;
using System.IO;



namespace Archiver
{
    internal class Program
    {
        public Program()
        {
            
        }

        static void Main(string[] args)
        {
            Program prg = new Program();
            // The exit code is 0 only when the command and the staging-folder cleanup both
            // succeed, and -1 otherwise.
            Environment.Exit(prg.proc(args));
        }

        private int proc(string[] args)
        {
            if (args.Length != 3) {
                Console.WriteLine("引数の指定が間違っています");
                Console.WriteLine("使い方 : Archiver c/e フォルダパス プロジェクト名");
                return -1;
            }
            m_Command = args[0];
            m_FolderPath = args[1];
            m_ProjectName = args[2];

            // Commands are matched case-insensitively, so "C" and "E" also work. A failed step
            // still calls Sweeper, but its result is ignored and -1 is returned.
            if (m_Command.ToLower().Equals("c")) {
                if (Compress() == 0) return Sweeper();
                Sweeper();
                return -1;
            }
            if (m_Command.ToLower().Equals("e")) {
                if (Expand() == 0) return Sweeper();
                Sweeper();
                return -1;
            }
            Console.WriteLine("引数の指定が間違っています");
            Console.WriteLine("使い方 : Archiver c/e フォルダパス プロジェクト名");
            return -1;
        }

        private int Compress()
        {
            ZipFile zp = null;
            try {

                // 一次作成
                int ret = PreCompress();
                if (ret != 0) return ret;

                // 圧縮
                string filePrj = m_ProjectName + EXTEND;
                // The archive is written inside the staging folder and copied out afterwards by
                // AftCompress. Its entries carry the prefix-free names that PreCompress gave them.
                zp = new ZipFile(m_tmpFolder + "\\" + filePrj);
                zp.AddDirectory(m_tmpFolder);
                zp.Save();
                zp.Dispose();

                //　圧縮ファイル作成物
                return AftCompress();
            }
            catch (Exception ex) {
                Console.WriteLine("例外発生:" + ex.Message);
                if (zp != null) zp.Dispose();
                return -1;
            }
        }
        private int Expand()
        {
            ZipFile zf = null;
            string bakFolder = null;
            try {
                string filePrj = m_ProjectName + EXTEND;
                zf = ZipFile.Read(m_FolderPath + "\\" + filePrj);

                // This builds the same prefixed-name table as PreCompress; for project "Proj" the
                // first entry is "Proj_Set.csv".
                m_csvFilesPrj = new string[m_csvFiles.Length];
                for (int i = 0; i < m_csvFiles.Length; i++)
                    m_csvFilesPrj[i] = string.Format("{0}_{1}", m_ProjectName, m_csvFiles[i]);

                m_tmpFolder = string.Format("{0}\\{1}", m_FolderPath, Path.GetRandomFileName());
                Directory.CreateDirectory(m_tmpFolder);
                // The backup folder sits inside the staging folder, so on success Sweeper deletes
                // the backups along with it.
                bakFolder = string.Format("{0}\\{1}", m_tmpFolder, Path.GetRandomFileName());
                Directory.CreateDirectory(bakFolder);

                // Existing project files are moved aside before the archive is extracted, and moved
                // back if a later step fails.
                string[] csvFiles = Directory.GetFiles(m_FolderPath, "*");

                foreach (var csv in csvFiles) {
                    string target = Path.GetFileName(csv);
                    foreach (string x in m_csvFilesPrj) {
                        // Names are compared case-insensitively, so "proj_set.csv" is also moved
                        // aside for project "Proj".
                        if (target.ToLower().Equals(x.ToLower())) {
                            File.Move(csv, string.Format("{0}\\{1}", bakFolder, target));
                            break;
                        }
                    }
                }

                foreach (ZipEntry ze in zf) {
                    // An entry that resolves outside the staging folder stops the extraction there
                    // and sends control to the catch block, which restores the backups.
                    if (!IsInsideFolder(m_tmpFolder, ze.FileName))
                        throw new IOException("不正なエントリ名です: " + ze.FileName);
                    ze.Extract(m_tmpFolder);
                }
                zf.Dispose();

                // GetFiles lists only top-level files, so the backup subfolder and any extracted
                // subdirectories stay behind and are deleted by Sweeper.
                csvFiles = Directory.GetFiles(m_tmpFolder, "*");
                foreach (var csv in csvFiles) {
                    string filename = Path.GetFileName(csv);
                    // Extracted entries are renamed back to "<project>_<name>" in the project
                    // folder; File.Move throws if such a file still exists, which the earlier
                    // move-aside pass prevents for the fixed names only.
                    string newFile = string.Format("{0}\\{1}_{2}", m_FolderPath, m_ProjectName, filename);
                    File.Move(csv, newFile);
                }
                return 0;
            }
            catch (Exception ex) {
                Console.WriteLine("例外発生:" + ex.Message);
                if (zf != null) zf.Dispose();
                // Only the files moved aside earlier are restored. Extracted files that were moved
                // in under names that match no backup stay in the project folder.
                if (bakFolder != null) {
                    foreach (var bak in Directory.GetFiles(bakFolder, "*")) {
                        // A file already unpacked under the same name gives way to the original.
                        string orig = string.Format("{0}\\{1}", m_FolderPath, Path.GetFileName(bak));
                        File.Delete(orig);
                        File.Move(bak, orig);
                    }
                }
                return -1;
            }
        }

        private static bool IsInsideFolder(string baseFolder, string entryName)
        {
            // Both paths get exactly one trailing separator so that the prefix test respects
            // folder boundaries. For example, base "C:\p\abc" becomes "C:\p\abc\", and an entry
            // "../x.csv" becomes "C:\p\x.csv\", which does not start with the base. A sibling
            // folder such as "C:\p\abc2\" is also rejected.
            string basePath = Path.GetFullPath(baseFolder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string fullPath = Path.GetFullPath(Path.Combine(baseFolder, entryName)).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            return fullPath.StartsWith(basePath, StringComparison.OrdinalIgnoreCase);
        }

        private int PreCompress()
        {
            // Each fixed name gets the project prefix, so the arrays line up by index. Index i in
            // m_csvFilesPrj maps back to the bare name m_csvFiles[i] used inside the archive.
            m_csvFilesPrj = new string[m_csvFiles.Length];
            for (int i = 0; i < m_csvFiles.Length; i++)
                m_csvFilesPrj[i] = string.Format("{0}_{1}", m_ProjectName, m_csvFiles[i]);

            m_tmpFolder = string.Format("{0}\\{1}", m_FolderPath, Path.GetRandomFileName());
            Directory.CreateDirectory(m_tmpFolder);

            string[] csvFiles = Directory.GetFiles(m_FolderPath, "*");
            foreach (var csv in csvFiles) {
                string target = Path.GetFileName(csv);
                for (int i = 0; i < m_csvFilesPrj.Length; ++i) {
                    if (target.ToLower().Equals(m_csvFilesPrj[i].ToLower())) {
                        // The copy drops the prefix, so "Proj_Set.csv" is staged as "Set.csv". If
                        // no files match, the staging folder stays empty and an empty archive is
                        // produced.
                        File.Copy(csv, string.Format("{0}\\{1}", m_tmpFolder, m_csvFiles[i]), true);
                    }
                }
            }
            return 0;
        }

        private int AftCompress()
        {
            // コピー元のファイルパス
            string sourcePath = string.Format("{0}\\{1}{2}", m_tmpFolder, m_ProjectName, EXTEND);

            // コピー先のファイルパス
            string destPath = string.Format("{0}\\{1}{2}", m_FolderPath, m_ProjectName, EXTEND);

            // ファイルのコピー
            File.Copy(sourcePath, destPath, true);

            return 0;
        }

        /// <summary>
        /// Returns 0 when the temporary folder is removed, by the first delete or by the retry after
        /// clearing read-only attributes.
        /// </summary>
        private int Sweeper()
        {
            try {
                Directory.Delete(m_tmpFolder, true);
                return 0;
            }
            catch (Exception) {
                try {
                    // The retry clears read-only flags throughout the tree, then deletes again.
                    var dInfo = new DirectoryInfo(m_tmpFolder);
                    RemoveReadonlyAttribute(dInfo);
                    dInfo.Delete(true);
                    return 0;
                }
                catch (Exception ex) {
                    Console.WriteLine("例外発生:" + ex.Message);
                    return -1;
                }
            }
        }

        private void RemoveReadonlyAttribute(DirectoryInfo dirInfo)
        {
            //ディレクトリに付いている読み取り専用属性を削除
            if ((dirInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) {
                // Setting Normal clears every attribute, not only ReadOnly. This method is called
                // only from Sweeper, just before the folder is deleted.
                dirInfo.Attributes = FileAttributes.Normal;
            }

            //ディレクトリ内のファイルに付いている読み取り専用属性を削除
            foreach (FileInfo fileInfo in dirInfo.GetFiles()) {
                if ((fileInfo.Attributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly) {
                    fileInfo.Attributes = FileAttributes.Normal;
                }
            }

            //再帰を使って、ディレクトリ内のディレクトリも同様に読み取り属性を削除
            foreach (DirectoryInfo subDirInfo in dirInfo.GetDirectories()) {
                RemoveReadonlyAttribute(subDirInfo);
            }
        }

        private string m_Command;
        private string m_FolderPath;
        private string m_ProjectName;
        /// <summary>
        /// This is set per run by PreCompress or Expand, before Sweeper reads it.
        /// </summary>
        private string m_tmpFolder;

        /// <summary>
        /// These are the eleven base names handled by both commands. A file in the folder is packed
        /// or replaced only when its name is the project name, an underscore and one of these.
        /// </summary>
        private string[] m_csvFiles = {
            "Set.csv",
            "Log_condition.csv",
            "Log_at.csv",
            "Log_data.csv",
            "Model.csv",
            "Data1.csv",
            "Data2.csv",
            "Data3.csv",
            "Sim_condition.csv",
            "Sim_data.csv",
            "Else.csv"
        };
        private string[] m_csvFilesPrj;
        /// <summary>
        /// This is the archive suffix appended to the project name, as in "Proj.tcs".
        /// </summary>
        private string EXTEND = ".tcs";
    }
}
