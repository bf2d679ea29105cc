/*
 * Tests FileUtil's hashing, copying and temp folders, and the Log and LiteLog wrappers over
 * log4net. TestEnv.Init runs before each test. The level tests clear TestEnv.Logs first, so they
 * see only their own events. Tests that write log files use a fresh folder named with a GUID and
 * delete it afterwards.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using fenvoZo.Core;
using log4net;
using log4net.Appender;
using log4net.Core;
using log4net.Repository.Hierarchy;
using Xunit;

namespace fenvoZo.Tests
{
    public class FileAndLogTests
    {
        public FileAndLogTests() => TestEnv.Init();

        [Fact]
        public void GetFileMD5_HashesTheFile_OrIsEmptyWhenMissing()
        {
            var file = Path.Combine(TestEnv.TempFolder("md5"), "abc.txt");
            File.WriteAllText(file, "abc");
            // This is the MD5 of the three bytes of "abc" as lowercase hex; a missing file gives
            // an empty string instead of an exception.
            Assert.Equal("900150983cd24fb0d6963f7d28e17f72", FileUtil.GetFileMD5(file));
            Assert.Equal("", FileUtil.GetFileMD5(file + ".missing"));
        }

        [Fact]
        public void DirectoryCopy_CopiesSubfoldersOnlyWhenAsked()
        {
            var source = TestEnv.TempFolder("copy");
            Directory.CreateDirectory(Path.Combine(source, "sub"));
            File.WriteAllText(Path.Combine(source, "a.txt"), "a");
            File.WriteAllText(Path.Combine(source, "sub", "b.txt"), "b");
            var flat = TestEnv.TempFolder("flat");
            var deep = TestEnv.TempFolder("deep");
            var copied = new List<string>();

            // The third argument selects subfolders and the fourth overwriting. The callback
            // receives each copied file's bare name, so only the deep copy adds "a.txt" then
            // "b.txt", and the missing source adds nothing and does not throw.
            FileUtil.DirectoryCopy(source, flat, false, true, null);
            FileUtil.DirectoryCopy(source, deep, true, true, copied.Add);
            FileUtil.DirectoryCopy(source + "missing", deep, true, true, copied.Add);

            Assert.False(Directory.Exists(Path.Combine(flat, "sub")));
            Assert.Equal("b", File.ReadAllText(Path.Combine(deep, "sub", "b.txt")));
            Assert.Equal(new[] { "a.txt", "b.txt" }, copied);
            // Copying again with overwriting off meets the existing files and throws IOException.
            Assert.Throws<IOException>(() => FileUtil.DirectoryCopy(source, deep, true, false, null));
        }

        [Fact]
        public void GetTempDirectory_StartsEmpty()
        {
            var folder = FileUtil.GetTempDirectory("fenvoZoTests", "tempdir");
            File.WriteAllText(Path.Combine(folder, "old.txt"), "old");

            // A second call gives the same path but empties it, so old.txt is gone.
            Assert.Equal(folder, FileUtil.GetTempDirectory("fenvoZoTests", "tempdir"));
            Assert.Empty(Directory.GetFileSystemEntries(folder));
        }

        [Fact]
        public void Log_WritesEachLevelWithTheCaller()
        {
            TestEnv.Logs.Clear();
            Log.Debug("d");
            Log.Info("i");
            Log.Warn("w");
            Log.Error("e");
            Log.Fatal("f");
            Log.Exception("x", new InvalidOperationException("boom"));
            // A 6000-character message checks truncation at Debug level.
            Log.Varbose(new string('v', 6000));

            var events = TestEnv.Logs.GetEvents();
            // Log.Exception yields two Error events, so seven calls give eight events.
            Assert.Equal(new[] { Level.Debug, Level.Info, Level.Warn, Level.Error, Level.Fatal, Level.Error, Level.Error, Level.Debug },
                events.Select(x => x.Level));
            // Each message is prefixed with the calling method's name in brackets.
            Assert.Equal("[Log_WritesEachLevelWithTheCaller] d", events[0].RenderedMessage);
            Assert.Equal("ERROR(exception): boom", events[6].RenderedMessage);
            // The message is cut to 5120 characters and then the caller prefix is added, so the
            // length is 5120 plus the prefix length.
            Assert.Equal(5120 + "[Log_WritesEachLevelWithTheCaller] ".Length, events[7].RenderedMessage.Length);
        }

        [Fact]
        public void CreateNewAppender_KeepsOnlyItsLevelAndAbove()
        {
            var name = "fenvoZoTests_" + Guid.NewGuid().ToString("N");
            // The appender writes into a folder named after it under the log folder, and its Error
            // threshold drops the Info event.
            var appender = Log.CreateNewAppender(name, Level.Error, Encoding.UTF8);
            var logger = Log.log.Logger;
            appender.DoAppend(new LoggingEvent(GetType(), logger.Repository, logger.Name, Level.Info, "kept out", null));
            appender.DoAppend(new LoggingEvent(GetType(), logger.Repository, logger.Name, Level.Error, "kept", null));
            appender.DoAppend(new LoggingEvent(GetType(), logger.Repository, logger.Name, Level.Fatal, "fatal kept", null));
            // Closing before the read ensures the file is flushed and released.
            appender.Close();

            // Single asserts that the appender created exactly one file.
            var file = Directory.GetFiles(Path.Combine(LogHelper.GetLogFolder(), name)).Single();
            var text = File.ReadAllText(file);
            Assert.Contains("[ERROR] kept", text);
            Assert.Contains("[FATAL] fatal kept", text);
            Assert.DoesNotContain("kept out", text);
            Directory.Delete(Path.GetDirectoryName(file), true);
        }

        [Fact]
        public void Initilize_AppliesTheLevel_AndAllAddsTheDebugFileToAHostsLogging()
        {
            var root = ((Hierarchy)LogManager.GetRepository()).Root;
            // The starting count lets the finally block remove exactly the appenders this test
            // adds.
            var appenders = root.Appenders.Count;
            try
            {
                // At WARN the Info call is filtered out.
                Log.Initilize("WARN");
                TestEnv.Logs.Clear();
                Log.Info("i");
                Log.Warn("w");
                Assert.Equal(new[] { Level.Warn }, TestEnv.Logs.GetEvents().Select(x => x.Level));

                // ALL adds one RollingFileAppender to the root, placed after the existing
                // appenders.
                Log.Initilize("ALL");
                Assert.Equal(appenders + 1, root.Appenders.Count);
                Assert.IsType<RollingFileAppender>(root.Appenders[appenders]);
            }
            finally
            {
                while (root.Appenders.Count > appenders) root.RemoveAppender(root.Appenders[appenders]).Close();
                // DEBUG is restored so other tests that expect Debug events still receive them.
                Log.Initilize("DEBUG");
            }
        }

        [Fact]
        public void LiteLog_AppendsToTheDaysFile()
        {
            var dir = "fenvoZoTests_" + Guid.NewGuid().ToString("N");
            var folder = Path.Combine(LogHelper.GetLogFolder(), dir);
            // Mono has no directory ACLs, which LiteLog sets on a folder it creates: start with the folder.
            Directory.CreateDirectory(folder);
            // Init takes a subfolder of the log folder and a file prefix; each day's file is
            // prefix-yyyy-MM-dd.log.
            LiteLog.Default.Init(dir, "app");

            LiteLog.Default.Info("one");
            LiteLog.Default.Exception("two ", new Exception("three"));

            var lines = File.ReadAllLines(Path.Combine(folder, $"app-{DateTime.Now:yyyy-MM-dd}.log"));
            Assert.EndsWith("[Info] one", lines[0]);
            // The exception was never thrown, so its text is only its type and message, and the
            // line ends there.
            Assert.EndsWith("[Error] two System.Exception: three", lines[1]);
            Directory.Delete(folder, true);
        }
    }
}
