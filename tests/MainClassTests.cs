/*
 * Exercises MainClass with real programs under /bin: a program path plus arguments, XML task lists
 * with application, args and optional OutputLog per task, a sample list beside the assembly, and a
 * missing program. Each test works in its own temp folder, and reading files right after Main
 * relies on Main returning only once the launched programs are done.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Xml;
using Xunit;

namespace Stealthy.Tests
{
    public class MainClassTests
    {
        /// <summary>
        /// A GUID name keeps folders from repeated or parallel runs apart; nothing deletes them
        /// afterwards.
        /// </summary>
        private static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "stealthy-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        [Fact]
        public void Main_LaunchesProgramBelowNormalWithSpacedArgumentWhole()
        {
            string received = Path.Combine(NewFolder(), "received.txt");

            // sh takes "a b" as $0, so the script writes e.g. "a b 10"; the half-second sleep lets
            // the priority drop before nice runs.
            MainClass.Main(new[] { "/bin/sh", "-c", "sleep 0.5; echo $0 $(nice) > " + received, "a b" });

            string[] words = File.ReadAllText(received).Trim().Split(' ');
            Assert.Equal(3, words.Length);
            Assert.Equal("a b", words[0] + " " + words[1]);
            // Normal niceness is 0, so any positive value shows the program runs below normal.
            Assert.True(int.Parse(words[2]) > 0, "niceness " + words[2]);
        }

        [Fact]
        public void Main_RunsEachTaskOfXmlList()
        {
            string folder = NewFolder();
            string log = Path.Combine(folder, "output.log");
            string marker = Path.Combine(folder, "second-ran");
            string tasks = Path.Combine(folder, "tasks.xml");
            // The inner double quotes keep each -c script a single argument; only the first task
            // logs its stdout.
            File.WriteAllText(tasks,
                "<stealthy>" +
                "<task><application>/bin/sh</application><args>-c \"sleep 0.5; echo logged\"</args><OutputLog>" + log + "</OutputLog></task>" +
                "<task><application>/bin/sh</application><args>-c \"sleep 0.5; touch " + marker + "\"</args></task>" +
                "</stealthy>");

            MainClass.Main(new[] { tasks });

            Assert.Equal("logged\n", File.ReadAllText(log));
            Assert.True(File.Exists(marker));
        }

        [Fact]
        public void Main_ReadsUpperCaseXmlListAndLogsProgramThatExitsAtOnce()
        {
            string folder = NewFolder();
            string log = Path.Combine(folder, "output.log");
            string tasks = Path.Combine(folder, "TASKS.XML");
            File.WriteAllText(tasks,
                "<stealthy><task><application>/bin/echo</application><args>at once</args><OutputLog>" + log + "</OutputLog></task></stealthy>");

            // A fresh Stealthy.exe is still slow at its first launch, so echo has surely exited
            // before its priority is lowered.
            Process stealthy = Process.Start(new ProcessStartInfo("mono", "\"" + typeof(MainClass).Assembly.Location + "\" \"" + tasks + "\"") { UseShellExecute = false });
            // After 30 seconds the log is read even if the child still runs.
            stealthy.WaitForExit(30000);

            Assert.Equal("at once\n", File.ReadAllText(log));
        }

        [Fact]
        public void DumpSampleXml_WritesSampleNextToExeOnlyOnce()
        {
            string sample = Path.Combine(Path.GetDirectoryName(typeof(MainClass).Assembly.Location), "StealthySample.xml");
            File.Delete(sample);
            try
            {
                MainClass.DumpSampleXml();

                XmlDocument doc = new XmlDocument();
                doc.Load(sample);
                Assert.Equal(1, doc.SelectNodes("/stealthy/task/application").Count);

                // Overwriting the sample shows that a second call leaves an existing file alone.
                File.WriteAllText(sample, "kept");
                MainClass.DumpSampleXml();
                Assert.Equal("kept", File.ReadAllText(sample));
            }
            finally
            {
                File.Delete(sample);
            }
        }

        [Fact]
        public void LaunchTask_MissingProgramThrows()
        {
            Assert.ThrowsAny<Exception>(() => MainClass.LaunchTask("/nonexistent/program", "", ""));
        }
    }
}
