/*
 * Runs the built program end to end through Worker, each test in a fresh temporary folder. The
 * tests check its console output, LoaderWorkerStatus.txt, the log, where the job files are moved
 * and the SQLite company file. They cover pipe reporting after TESTLOGIN, the attribute-definition
 * check of TEST, command-line overrides of config and company, a failing file beside a good one,
 * and an empty received folder.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Text;
using System.Threading.Tasks;
using Xunit;

namespace CalsaVo.Tests
{
    public class StartTests
    {
        [Fact]
        public async Task TestLogin_LogsInAndSendsOkToThePipe()
        {
            // A fresh pipe name per run keeps tests that run in parallel from connecting to each
            // other's server.
            string pipeName = "calsavo-" + Guid.NewGuid().ToString("N");
            // The pipe name reaches the program only through this test.config setting.
            var worker = new Worker("workerPipeName=" + pipeName);
            using (var server = new NamedPipeServerStream(pipeName, PipeDirection.In))
            {
                // The server waits on a background task because Run blocks until the program
                // exits. ReadToEnd returns once the program closes its end of the pipe.
                var received = Task.Run(() =>
                {
                    server.WaitForConnection();
                    return new StreamReader(server, Encoding.UTF8).ReadToEnd();
                });
                string output = worker.Run("config", "test.config", "TESTLOGIN");

                Assert.Contains("Database: FIRMA", output);
                // Caps the wait at 10 seconds: if nothing arrives, WhenAny returns the delay task
                // and Assert.Same fails instead of hanging.
                Assert.Same(received, await Task.WhenAny(received, Task.Delay(10000)));
                Assert.Equal("OK", await received);
            }
            Assert.StartsWith("OK", worker.Read("LoaderWorkerStatus.txt"));
            Assert.True(worker.Exists("FIRMA.db"));
        }

        [Fact]
        public void Test_WithoutListener_ChecksTheAttributeDefinition()
        {
            var worker = new Worker();
            // With no pipe configured, the output of TEST ends with two OK lines.
            Assert.EndsWith("OK" + Environment.NewLine + "OK" + Environment.NewLine, worker.Run("config", "test.config", "TEST"));

            // A second config names an attribute that has no definition, so TEST reports the
            // missing definition both on output and in the status file.
            worker.Config("other.config", "optimaDatabase=FIRMA", "attributeName_PlikXML=BRAK_ATR");
            Assert.Contains("Brak definicji atrybutu 'BRAK_ATR'", worker.Run("config", "other.config", "TEST"));
            Assert.Contains("Brak definicji atrybutu 'BRAK_ATR'", worker.Read("LoaderWorkerStatus.txt"));
        }

        [Fact]
        public void ConfigAndCompany_FromTheCommandLine()
        {
            var worker = new Worker();
            Assert.Contains("Brak pliku konfiguracyjnego o podanej nazwie", worker.Run("config", "missing.config"));
            Assert.Contains("Brak pliku konfiguracyjnego o podanej nazwie", worker.Read("LoaderWorkerStatus.txt"));

            worker.Config("other.config", "optimaDatabase=FIRMA", "recivedFolder=inbox", "recivedLoadedFolder=done");
            worker.Write("inbox/customer_1.xml", Samples.Customer);
            // The extra argument overrides optimaDatabase from other.config. The customer
            // therefore lands in INNA.db, and FIRMA.db is never created.
            worker.Run("config", "other.config", "optimaDatabase=INNA");

            Assert.True(worker.Exists("done/customer_1.xml"));
            Assert.Equal("KLIENT1", worker.Query("SELECT Knt_Kod FROM Kontrahenci", "INNA").Rows[0][0]);
            Assert.False(worker.Exists("FIRMA.db"));
        }

        [Fact]
        public void FailedFile_GoesToBadWithItsMessages_AndTheRunGoesOn()
        {
            var worker = new Worker();
            // The article has no item element and fails. The customer, left in processing, is
            // still loaded, and processing must end empty.
            worker.Write("received/article_1.xml", "<items><nothing/></items>");
            worker.Write("processing/customer_1.xml", Samples.Customer);
            worker.Run("config", "test.config");

            Assert.True(worker.Exists("bad/article_1.xml"));
            Assert.Equal("Nie znaleziono elementu towaru w węźle: 'item'", worker.BadMessage("article_1"));
            // Besides the XML message, the failure is also written as JSON to an _errMsg2.txt
            // file, with MessageId -1.
            Assert.Equal("{\"OK\":false,\"MessageId\":-1,\"Message\":\"Nie znaleziono elementu towaru w węźle: 'item'\"}", worker.Read("bad/article_1_errMsg2.txt"));
            Assert.True(worker.Exists("loaded/customer_1.xml"));
            Assert.Empty(Directory.GetFiles(worker.Full("processing")));
            Assert.StartsWith("OK", worker.Read("LoaderWorkerStatus.txt"));
            string log = worker.Read("EvraTo!AtomStore.log");
            Assert.Contains("LoaderWorker startuje params:config,test.config", log);
            Assert.Contains("LoaderWorker kończy prace", log);
        }

        [Fact]
        public void EmptyReceivedFolder_EndsWithoutLogin()
        {
            var worker = new Worker();
            string output = worker.Run("config", "test.config");
            // With nothing to load, the program never logs in, so no company file appears.
            Assert.DoesNotContain("Logowanie", output);
            Assert.False(worker.Exists("FIRMA.db"));
        }
    }
}
