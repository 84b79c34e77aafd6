/*
 * Each instance owns a temporary folder and writes appSettings config files into it. It runs the
 * built CalsaVo.exe under mono in that folder and then reads back files, response XML and the
 * SQLite file named after each company. The usual order is: construct (which writes test.config),
 * Write inputs, Run, then Read, Exists, Query, Response or BadMessage.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Mono.Data.Sqlite;

namespace CalsaVo.Tests
{
    /// <summary>A temporary working folder with its own config and company; runs the built program in it as a user does.</summary>
    public sealed class Worker
    {
        /// <summary>
        /// Goes up four levels from the test base directory to src/bin. It then inserts the name of
        /// the base directory's parent folder before net48, so the tests pick the program built
        /// under the same folder name as themselves.
        /// </summary>
        public static readonly string Exe = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src/bin",
            new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent.Name, "net48/CalsaVo.exe"));

        /// <summary>
        /// A fresh folder per instance keeps tests from sharing files or databases.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "calsavo-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds the combined output of the last Run.
        /// </summary>
        public string Output;
        /// <summary>
        /// Passed to the program as LANG on every Run; set it before Run to change it.
        /// </summary>
        public string Lang = "pl_PL.UTF-8";

        /// <summary>settings: key=value pairs for test.config beside the company FIRMA.</summary>
        public Worker(params string[] settings)
        {
            Directory.CreateDirectory(Dir);
            // The defaults come first and the caller's settings are appended. A repeated key is
            // written as a second add element, not merged.
            Config("test.config", new[] { "InstanceName=" + Guid.NewGuid(), "optimaDatabase=FIRMA", "SQLDatabase=FIRMA" }.Concat(settings).ToArray());
        }

        public void Config(string name, params string[] settings)
        {
            // The key is the text before the first '=' and the value is everything after it, so
            // "a=b=c" gives key "a" and value "b=c". A setting with no '=' gets the whole string
            // as both key and value.
            new XElement("configuration", new XElement("appSettings", settings.Select(s => new XElement("add",
                new XAttribute("key", s.Split('=')[0]), new XAttribute("value", s.Substring(s.IndexOf('=') + 1))))))
                .Save(Path.Combine(Dir, name));
        }

        public string Full(string relative) => Path.Combine(Dir, relative);

        public void Write(string relative, string content)
        {
            // Creates any subfolder in the path, such as received/, before writing.
            Directory.CreateDirectory(Path.GetDirectoryName(Full(relative)));
            File.WriteAllText(Full(relative), content);
        }

        public string Read(string relative) => File.ReadAllText(Full(relative));

        public bool Exists(string relative) => File.Exists(Full(relative));

        /// <summary>Drops the file in the received folder and runs the program with config test.config.</summary>
        public string Load(string name, string content)
        {
            Write("received/" + name, content);
            return Run("config", "test.config");
        }

        public string Run(params string[] args)
        {
            // Arguments are joined with spaces and not quoted, so no argument may contain a space.
            var start = new ProcessStartInfo("mono", "\"" + Exe + "\" " + string.Join(" ", args))
            {
                WorkingDirectory = Dir, UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true
            };
            // Mono's IO mapping makes file names case-insensitive and accepts backslashes in
            // paths.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["LANG"] = Lang;
            using (var process = Process.Start(start))
            {
                // Sends one empty line and then closes input, so a program that waits for Enter
                // goes on instead of blocking.
                process.StandardInput.WriteLine();
                process.StandardInput.Close();
                // Standard error is read asynchronously while standard output is read to its end,
                // so neither full pipe buffer can stall the child. The output is stdout followed
                // by stderr, not interleaved.
                var error = process.StandardError.ReadToEndAsync();
                Output = process.StandardOutput.ReadToEnd() + error.Result;
                // The streams have already ended here. Waits up to two minutes more, then kills
                // the process.
                if (!process.WaitForExit(120000))
                    process.Kill();
            }
            return Output;
        }

        public DataTable Query(string sql, string company = "FIRMA")
        {
            // Each company is a separate SQLite file, company + ".db", in the working folder.
            using (var connection = new SqliteConnection("Data Source=" + Full(company + ".db")))
            using (var adapter = new SqliteDataAdapter(sql, connection))
            {
                var table = new DataTable();
                adapter.Fill(table);
                return table;
            }
        }

        public object Scalar(string sql)
        {
            var rows = Query(sql).Rows;
            // Returns null when the query yields no rows, otherwise the first column of the first
            // row.
            return rows.Count == 0 ? null : rows[0][0];
        }

        /// <summary>The ResultId, KbNo, KpNo or Error of a response file in the loaded folder.</summary>
        public string Response(string name, string element) => XDocument.Load(Full("loaded/response_" + name + ".xml")).Root.Element(element).Value;

        /// <summary>
        /// Reads the Message element of the XML error file written beside a failed file in the bad
        /// folder.
        /// </summary>
        public string BadMessage(string name) => XDocument.Load(Full("bad/" + name + "_errMsg.xml")).Root.Element("Message").Value;
    }
}
