/*
 * Runs a Windows service whose start handler launches a worker loop that prunes old files once a
 * minute. Each pass reads a three-line config file, or creates one with defaults if it is absent.
 * It then scans the top-level files of each listed folder for each listed extension. Files whose
 * names differ only in their last two underscore-separated parts form one series, and only the
 * newest CountFile files of each series are kept. Any error in a pass is swallowed, and the loop
 * tries again after the pause.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using System.Threading;

namespace ScheduleDeleteFile
{
    public partial class Service1 : ServiceBase

    {
        public Service1()
        {
            InitializeComponent();
        }


        protected override void OnStart(string[] args)
        {
           
            // The loop runs on its own thread so that OnStart can return promptly.
            Thread thread = new Thread(() =>
            {
                while (true)
                {
                    try
                    {
                        // These defaults apply only when the config file is absent; when it
                        // exists, all three values come from it.
                        int fileCount = 5;
                        List<string> rootFolders = new List<string>();
                        List<string> extentions = new List<string>();

                        if (!Directory.Exists("C:/ScriptService"))
                        {
                            Directory.CreateDirectory("C:/ScriptService");
                        }

                        if (File.Exists("C:/ScriptService/script.config"))
                        {
                            var lines = File.ReadAllText("C:/ScriptService/script.config").Split(new char[] { '\n' });
                            fileCount = int.Parse(lines[0].Split(new char[] { '=' })[1].Trim());
                            var roots = lines[1].Split(new char[] { '=' })[1].Split(new char[] { ',' });
                            foreach (var p in roots)
                            {
                                rootFolders.Add(p.Trim());
                            }
                            var ext = lines[2].Split(new char[] { '=' })[1].Split(new char[] { ',' });
                            foreach (var ex in ext)
                            {
                                extentions.Add(ex.Trim());
                            }
                        }
                        else
                        {
                            // The default file uses the same format parsed above, and the same
                            // defaults are applied directly to this pass.
                            var newFile = "CountFile = 5\nRootFolders = C:/ScriptService\nextentions = .mbk";
                            File.WriteAllText("C:/ScriptService/script.config", newFile);
                            rootFolders.Add("C:/ScriptService");
                            extentions.Add(".mbk");
                        }

                        foreach (var p in rootFolders)
                        {
                            var directoryInfo = new DirectoryInfo(p);
                            if (!directoryInfo.Exists)
                            {
                                continue;
                            }
                            foreach (var extention in extentions)
                            {
                                // Extension includes the leading dot and is compared
                                // case-sensitively, so ".MBK" does not match ".mbk". Sorting by
                                // name puts files that share a prefix next to each other, so the
                                // grouping below only needs to compare neighbours.
                                List<FileInfo> allFiles = directoryInfo.GetFiles().Where(m => extention.Equals(m.Extension)).OrderByDescending(m => m.Name).ToList();

                                if (allFiles.Count > 0)
                                {


                                    // A file joins the current series if it matches the previous
                                    // file, and otherwise starts a new one. For example, log.mbk,
                                    // db_x_2.mbk, db_x_1.mbk gives [log.mbk] and [db_x_2.mbk,
                                    // db_x_1.mbk].
                                    List<List<FileInfo>> filesDistinct = new List<List<FileInfo>>();
                                    var previous = allFiles[0];
                                    filesDistinct.Add(new List<FileInfo>());
                                    filesDistinct[0].Add(allFiles[0]);

                                    for (int i = 1; i < allFiles.Count; i++)
                                    {
                                        if (!CompareFileNameMisa(previous, allFiles[i]))
                                        {

                                            filesDistinct.Add(new List<FileInfo>());
                                        }

                                        filesDistinct[filesDistinct.Count - 1].Add(allFiles[i]);
                                        previous = allFiles[i];
                                    }

                                    foreach (var series in filesDistinct)
                                    {
                                        // With fileCount 5 and 7 files, indexes 5 and 6 are
                                        // deleted, which are the two oldest by CreationTime. A
                                        // fileCount of 0 deletes every file in the series.
                                        if (series.Count > fileCount)
                                        {
                                            var newestFirst = series.OrderByDescending(m => m.CreationTime).ToList();
                                            for (int i = fileCount; i < newestFirst.Count; i++)
                                            {
                                                // A failed delete is ignored so the remaining files
                                                // are still processed.
                                                try
                                                {
                                                    File.Delete(newestFirst[i].FullName);
                                                }
                                                catch (Exception)
                                                {
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }

                    }
                    catch (Exception)
                    {
                    }
                    // The sleep sits outside the try, so a failed pass still waits a minute before
                    // the next one. The config is reread on every pass.
                    Thread.Sleep(60000);
                }

            });
            thread.IsBackground = true;
            thread.Start();




        }
       
        /// <summary>
        /// The last two underscore-separated pieces of the file name are removed from the full path
        /// before comparing. For example, "C:/b/db_a_1.mbk" and "C:/b/db_b_2.mbk" both become
        /// "C:/b/db_". A name with fewer than two underscores never matches.
        /// </summary>
        public static bool CompareFileNameMisa(FileInfo file1, FileInfo file2)
        {
            var f1 = file1.Name.Split(new char[] { '_' });
            var f2 = file2.Name.Split(new char[] { '_' });
            int f1Length = f1.Length;
            int f2Length = f2.Length;

            if (f1Length < 3 || f2Length < 3)
            {
                return false;
            }

            // The removed text also contains the extension, so only the directory and the name
            // prefix are left to compare.
            string f1s = file1.FullName.Replace(f1[f1Length - 2] + "_" + f1[f1Length - 1], "");
            string f2s = file2.FullName.Replace(f2[f2Length - 2] + "_" + f2[f2Length - 1], "");

            return f1s == f2s;
        }


        /// <summary>
        /// Stopping does nothing here; the worker is a background thread and ends when the process
        /// exits.
        /// </summary>
        protected override void OnStop()
        {
        }
    }
}
