/*
 * Tests for the service that trims old backup files: each test builds temporary folders of files
 * with set write times, runs the service, then checks which files survive. One test launches the
 * built assembly under mono-service with a chosen working folder, and the others call OnStart in
 * this process after changing the current directory. File ages come from MakeFile's last-write
 * times, and WaitFor polls until the expected file count appears. The last test calls the static
 * series-matching method directly.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ScheduleDeleteFile.Tests
{
    // One class, so xunit runs these one at a time: OnStart works in the process-wide working folder.
    public class Service1Tests
    {
        /// <summary>
        /// Subclass used only to reach the protected OnStart from a test.
        /// </summary>
        class StartedService : Service1
        {
            public void Start() { OnStart(new string[0]); }
        }

        static string NewFolder()
        {
            // The GUID in "N" format gives each test its own folder, so runs don't see each
            // other's files; the folders are not removed afterwards.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        static void MakeFile(string folder, string name, int hoursOld)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, name);
            // The write time is set back by hoursOld hours, so a larger value makes an older file.
            File.SetLastWriteTime(path, DateTime.Now.AddHours(-hoursOld));
        }

        static string[] Names(string folder)
        {
            // Sorting makes the result independent of directory enumeration order, so it can be
            // compared with a fixed array.
            return Directory.GetFiles(folder).Select(Path.GetFileName).OrderBy(n => n).ToArray();
        }

        static void WaitFor(Func<bool> done)
        {
            // Polls at most 100 times at 100 ms, about ten seconds in all, and returns quietly on
            // timeout, leaving the asserts that follow to fail.
            for (int i = 0; i < 100 && !done(); i++)
            {
                Thread.Sleep(100);
            }
        }

        [Fact]
        public void StartWithNoConfigWritesDefaultAndKeepsFiveNewest()
        {
            var work = NewFolder();
            var scripts = Path.Combine(work, "C:", "ScriptService");
            Directory.CreateDirectory(scripts);
            for (int i = 1; i <= 7; i++)
            {
                // Ages run from 9 hours for db_a_1 to 3 hours for db_a_7, so keeping five should
                // delete db_a_1 and db_a_2.
                MakeFile(scripts, "db_a_" + i + ".mbk", 10 - i);
            }
            var exe = typeof(Service1).Assembly.Location;
            // The --no-daemon option keeps the service in the foreground so this Process handle
            // can kill it; -d sets the working folder that the C: folder is created under.
            var process = Process.Start(new ProcessStartInfo("mono-service",
                "--no-daemon -d:" + work + " -l:" + Path.Combine(work, "service.lock") + " " + exe) { UseShellExecute = false });
            try
            {
                WaitFor(() => Directory.GetFiles(scripts, "*.mbk").Length == 5);
            }
            finally
            {
                // The kill runs in finally so the service never outlives the test, even after a
                // timeout.
                process.Kill();
            }
            Assert.Equal("CountFile = 5\nRootFolders = C:/ScriptService\nextentions = .mbk", File.ReadAllText(Path.Combine(scripts, "script.config")));
            Assert.Equal(new[] { "db_a_3.mbk", "db_a_4.mbk", "db_a_5.mbk", "db_a_6.mbk", "db_a_7.mbk", "script.config" }, Names(scripts));
        }

        [Fact]
        public void ConfiguredPassKeepsNewestOfEachSeriesInEachFolder()
        {
            var work = NewFolder();
            var first = NewFolder();
            var second = NewFolder();
            Directory.CreateDirectory(Path.Combine(work, "C:", "ScriptService"));
            File.WriteAllText(Path.Combine(work, "C:", "ScriptService", "script.config"),
                "CountFile = 2\nRootFolders = " + first + ", " + Path.Combine(work, "missing") + ", " + second + "\nextentions = .mbk, .bak");
            for (int i = 1; i <= 3; i++)
            {
                MakeFile(first, "db_a_" + i + ".mbk", i);       // newest by time is the lowest name
                MakeFile(first, "log_b_" + i + ".mbk", 10 - i);
                MakeFile(first, "plain" + i + ".mbk", 20);
                MakeFile(second, "db_c_" + i + ".bak", 10 - i);
            }
            MakeFile(first, "db_a_9.MBK", 30);
            MakeFile(first, "db_a_8.txt", 30);
            Directory.SetCurrentDirectory(work);
            Func<string, Process> chattr = flag => Process.Start(new ProcessStartInfo("chattr", flag + " " + Path.Combine(first, "log_b_1.mbk"))
                { UseShellExecute = false });
            chattr("+i").WaitForExit();   // the first file to delete can't be, as a locked file on Windows
            try
            {
                new StartedService().Start();

                // The first folder goes from 11 files to 10, since only db_a_3 (3 hours old) can
                // go: log_b_1 is immutable, and the expected list keeps the plain names, the .txt
                // file and the upper-case .MBK file.
                WaitFor(() => Directory.GetFiles(first).Length == 10 && Directory.GetFiles(second).Length == 2);
                Assert.Equal(new[] { "db_a_1.mbk", "db_a_2.mbk", "db_a_8.txt", "db_a_9.MBK", "log_b_1.mbk", "log_b_2.mbk", "log_b_3.mbk",
                    "plain1.mbk", "plain2.mbk", "plain3.mbk" }, Names(first));
                Assert.Equal(new[] { "db_c_2.bak", "db_c_3.bak" }, Names(second));
            }
            finally
            {
                chattr("-i").WaitForExit();
            }
        }

        [Fact]
        public void UnreadableConfigSkipsThePass()
        {
            var work = NewFolder();
            var config = Path.Combine(work, "C:", "ScriptService", "script.config");
            Directory.CreateDirectory(Path.GetDirectoryName(config));
            var text = "CountFile = two\nRootFolders = " + work + "\nextentions = .mbk";
            File.WriteAllText(config, text);
            for (int i = 1; i <= 7; i++)
            {
                MakeFile(work, "db_a_" + i + ".mbk", 10 - i);
            }
            Directory.SetCurrentDirectory(work);

            new StartedService().Start();

            // There is no change to wait for, so a fixed pause gives the pass time to run before
            // checking that nothing was deleted or rewritten.
            Thread.Sleep(2000);
            Assert.Equal(7, Directory.GetFiles(work, "*.mbk").Length);
            Assert.Equal(text, File.ReadAllText(config));
        }

        [Fact]
        public void CompareFileNameMisaGroupsBySeriesPrefix()
        {
            Func<string, FileInfo> file = name => new FileInfo(Path.Combine(Path.GetTempPath(), name));

            Assert.True(Service1.CompareFileNameMisa(file("db_a_1.mbk"), file("db_b_2.mbk")));
            Assert.False(Service1.CompareFileNameMisa(file("db_a_1.mbk"), file("log_a_1.mbk")));
            Assert.False(Service1.CompareFileNameMisa(file("db1.mbk"), file("db1.mbk")));
            // FileInfo.Name drops the folder part, so the prefixes compared are db and log; the
            // expected false shows the folder's underscore is not used.
            Assert.False(Service1.CompareFileNameMisa(file("my_dir/db_1.mbk"), file("my_dir/log_2.mbk")));
        }
    }
}
