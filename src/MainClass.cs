using System;
using System.IO;
using System.Diagnostics;
using System.Xml;
using System.Windows.Forms;

namespace Stealthy
{
    public class MainClass
    {
        /// <summary>
        /// Build a sample XML task list file next to the EXE program, if it doesn't exist already
        /// as StealthySample.xml
        /// </summary>
        public static void DumpSampleXml()
        {
            System.Reflection.Assembly assemblyInfo = System.Reflection.Assembly.GetExecutingAssembly();
            FileInfo info = new FileInfo(assemblyInfo.Location);
            // An existing sample file is never overwritten.
            if (!File.Exists(info.DirectoryName + "\\StealthySample.xml"))
            {
                XmlTextWriter xWriter = new XmlTextWriter(info.DirectoryName + "\\StealthySample.xml", null);
                xWriter.Formatting = Formatting.Indented;
                xWriter.Indentation = 2;
                xWriter.WriteStartDocument();
                xWriter.WriteStartElement("stealthy");
                xWriter.WriteStartElement("task");
                xWriter.WriteElementString("application", "Path of a you want to be launched by stealthy");
                xWriter.WriteElementString("args", "Arguments of the application");
                xWriter.WriteElementString("OutputLog", "Optional path of your application's standard output");
                xWriter.WriteEndElement();
                xWriter.WriteEndElement();
                xWriter.WriteEndDocument();
                xWriter.Close();
            }
        }
        /// <summary>
        /// Lancer une tache
        /// </summary>
        /// <param name="app">Application à lancer</param>
        /// <param name="args">Arguments de l'application</param>
        /// <param name="outlog">Fichier de log, vide pour absence de log</param>
        public static void LaunchTask(string app, string args, string outlog)
        {
            try
            {
                Process proc = new Process();
                proc.EnableRaisingEvents=false;
                proc.StartInfo.FileName = app;
                proc.StartInfo.Arguments = args;
                if ( outlog!="")
                {
                    // Redirecting standard output requires UseShellExecute false; without a log
                    // the shell may launch the program, so documents and non-executables can still
                    // open.
                    proc.StartInfo.UseShellExecute = false;
                    proc.StartInfo.RedirectStandardOutput=true;
                }
                proc.StartInfo.WindowStyle=ProcessWindowStyle.Hidden;
                proc.StartInfo.CreateNoWindow=true;
                // Start returns false when the shell hands a document to a program already
                // running: there is no new process to lower or wait for.
                if (!proc.Start())
                {
                    return;
                }
                // The priority is lowered only after Start, so the child begins at the default
                // priority; a program that has already exited has nothing left to lower.
                try
                {
                    proc.PriorityClass=ProcessPriorityClass.BelowNormal;
                }
                catch (InvalidOperationException)
                {
                }
                // Reading all of stdout before WaitForExit avoids the child blocking on a full
                // output pipe while this process waits for it to exit.
                string output = "";
                if ( outlog != "")
                {
                    output = proc.StandardOutput.ReadToEnd();
                }
                proc.WaitForExit();

                if ( outlog != "")
                {
                    // The log is overwritten on each run, and only once the program has exited.
                    TextWriter writer = new StreamWriter(outlog, false);
                    writer.Write(output);
                    writer.Close();
                }
                proc.Close();
            }
            catch (Exception)
            {
                throw;
            }
        }
        /// <summary>
        /// Launch tasks defined by an XML file
        /// </summary>
        /// <param name="xmlPath">XML definition path</param>
        public static void LaunchXml(string xmlPath)
        {
            try 
            {
                XmlDocument doc = new XmlDocument();
                // A null resolver stops the document from loading external DTDs or entities.
                doc.XmlResolver = null;
                doc.Load(xmlPath);
                XmlNode root = doc.DocumentElement;
                // The absolute path selects only task elements directly under a stealthy root
                // element.
                XmlNodeList tasks = root.SelectNodes("/stealthy/task");
                foreach (XmlNode task in tasks)
                {
                    // A task lacking an application or args element throws a
                    // NullReferenceException here and stops all later tasks; a missing OutputLog
                    // means no log.
                    LaunchTask(task.SelectSingleNode("application").InnerText, task.SelectSingleNode("args").InnerText, task.SelectSingleNode("OutputLog")==null?"":task.SelectSingleNode("OutputLog").InnerText);
                }
            }
            catch(Exception)
            {
                throw;
            }
        }

		/// <summary>
		/// Point d'entrée principal de l'application.
		/// </summary>
		[STAThread]
		public static void Main(string[] args)
		{
            if (args.Length>0)
            {
                try
                {
                    FileInfo fi=new FileInfo(args[0]);
                    // The comparison ignores case, so a file ending in ".XML" is read as a task
                    // list too.
                    if (string.Equals(fi.Extension, ".xml", StringComparison.OrdinalIgnoreCase))
                    {
                        LaunchXml(args[0]);
                    }
                    else
                    {
                        string buildargs = "";
                        for (int a = 1; a < args.Length; a++)
                        {
                            // Arguments containing a space are re-wrapped in quotes; embedded
                            // quotes are not escaped. Example: a, "b c" becomes a "b c" with a
                            // trailing space.
                            bool hasSpace=args[a].Contains(" ");
                            if (hasSpace)
                            {
                                buildargs += "\"";
                            }
                            buildargs += args[a];
                            if (hasSpace)
                            {
                                buildargs += "\"";
                            }
                            buildargs += " ";
                        }
                        LaunchTask(args[0], buildargs,"");
                    }
                }
                catch (Exception ex)
                {
                    // Any failure from a launch or XML load ends up as a message box.
                    MessageBox.Show(ex.Message, "Stealthy error");
                }
            }
            else
            {
                DumpSampleXml();
                MessageBox.Show("Stealthy, by Alex Martin\r\nalex.martin@mail.example\r\n\r\nProxy app that will launch a program in hidden and low priority mode\r\n\r\nSyntax:\r\n\tStealthy.exe application.exe [application arguments]\r\n\r\nor\r\n\tStealthy.exe XmlFileOfTasks\r\n\r\nSee StealthySample.xml that was just generated.", "Stealthy");
            }
		}
	}
}
