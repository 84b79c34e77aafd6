/*
 * Runs a worker that takes task files (.xml or .json) one at a time from the received folder and
 * turns each into calls on the shared aoc connection service. Main holds a named mutex per
 * instance and loads settings. It can run a config test that reports over a pipe and then ends;
 * otherwise it loops GetFileToProcess, then a login when needed, then ProcessFile, until no file
 * is left. ProcessFile moves the file into the processing folder and picks a handler from the
 * file-name prefix through GetXmlFileType. It then moves the file to the loaded folder, or writes
 * XML and JSON error files into the bad folder. The static aoc, logger, processingFiles and
 * documentRORules fields keep their state from one file to the next, and optimaLogin runs in Main
 * before any file is processed.
 */
using EvraTo_AtomStore;
using EvraTo_AtomStore.Custom_Objects;
using WelbelioSOAPCore;
using WelbelioWorkflow;
using FuturitiOptimaConnect;
using FuturitiOptimaConnect.Print;
using Logger;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using static WelbelioWorkflow.WelbelioWorkflowSettings;

namespace CalsaVo
{
	class Program
	{
		/// <summary>
		/// Age in days, counted from the file's creation time, at which a file that failed with a
		/// system exception is moved to the bad folder. Younger files are left where they are so a
		/// later run picks them up again. For example, a file created 2.5 days ago stays and one
		/// created 3.0 days ago moves.
		/// </summary>
		private const int RetryFileProcessingDaysLimit = 3;

		/// <summary>
		/// Created in Main only after the mutex is taken and the config file is checked. It is null
		/// before that, which is why sayException and the finally block use null-conditional calls
		/// on it.
		/// </summary>
		private static ILog logger;

		/// <summary>
		/// Captured on the first sayException call only, so every later call restores that same
		/// colour after printing in red.
		/// </summary>
		private static ConsoleColor? consoleColorTmp;

		/// <summary>
		/// Snapshot of task files found in the processing folder, taken once and handed out one per
		/// call by GetFileToProcess. It is set back to null when used up, so the next pass rescans
		/// the folder.
		/// </summary>
		static List<FileInfo> processingFiles;

		/// <summary>
		/// Backing field for documentRORules. It stays null until the property is first read.
		/// </summary>
		private static FuturitiOptimaConnect.AocsAddFullyRules _documentRORules;

		/// <summary>
		/// Prints a timestamped red error with its stack trace and passes it to the logger. If the
		/// cursor is mid-line, for example after the Console.Write progress text in the sales-order
		/// branch, it starts a new line first so the error does not run into that text.
		/// </summary>
		public static void sayException(Exception ex, string topic = "")
		{
			if (Console.CursorLeft > 0)
				Console.WriteLine();

			StringBuilder msg = new StringBuilder();
			// With a topic, the format places it before the message: {2} is the topic and {1} is
			// ex.Message. A null or empty topic takes the shorter format.
			if (topic != null && topic.Length > 0)
				msg.AppendFormat("{0} : Błąd        -> {2}: {1}", DateTime.Now, ex.Message, topic);
			else
				msg.AppendFormat("{0} : Błąd        -> {1}", DateTime.Now, ex.Message);
			msg.AppendLine();
			msg.Append(ex.StackTrace);

			if (!consoleColorTmp.HasValue) consoleColorTmp = Console.ForegroundColor;
			Console.ForegroundColor = ConsoleColor.Red;
			Console.WriteLine(msg.ToString());
			Console.ForegroundColor = consoleColorTmp.Value;

			// Skipped when the error happens before Main creates the logger, for example when the
			// named config file is missing.
			logger?.Error(topic, ex);
		}

		/// <summary>
		/// Rule set for AddSalesOrder files, built on first read and then reused for the life of
		/// the process. Because every sales-order file shares this one instance, ProcessFile
		/// overwrites bufor and KontrahentUpdateDefaultPrice on it before each use, and any other
		/// change would carry over to later files.
		/// </summary>
		public static FuturitiOptimaConnect.AocsAddFullyRules documentRORules
		{
			get
			{
				if (_documentRORules == null)
				{
					_documentRORules = new FuturitiOptimaConnect.AocsAddFullyRules();
					_documentRORules.AddDocumentWhenNoArticles = true;
					_documentRORules.ArticleAddWhenNotExist = false;
					_documentRORules.ArticleSkipWhenQuantityIsZero = true;
					_documentRORules.AtricleSkipWhenNotExist = false;
					_documentRORules.KontrahentAddWhenNotExist = true;
					_documentRORules.KontrahentUpdate = true;
					_documentRORules.KontrahentUpdateOnDocument = true;
					_documentRORules.KontrahentCompareNip = false;
					_documentRORules.KontrahentSearchByAkronim = true;
					_documentRORules.KontrahentSearchByNip = true;
					_documentRORules.OptimaDiscounts = false;
					_documentRORules.AllowDuplicatedForeingNumber = false;
					_documentRORules.DeleteDuplicatedForeingNumberDocumentIfInBuffor = false;
					_documentRORules.ArticleCheckArticleQuantity = true;
					_documentRORules.KontrahentUpdateDefaultPrice = true;
				}
				return _documentRORules;
			}
			set { _documentRORules = value; }
		}

		/// <summary>
		/// Shared connection service, replaced with a new instance on each optimaLogin call. After
		/// a login in Main it is also assigned to LoaderService.aoc, so the LoaderService handlers
		/// use the same session as ProcessFile.
		/// </summary>
		public static FuturitiOptimaConnect.FuturitiOptimaConnectService aoc;

		/// <summary>
		/// Copies the module flags from Settings into static fields of FuturitiOptimaConnectService
		/// before constructing the service, so they are already set when the new instance is
		/// created. It then sets two connection strings (the main database and the configuration
		/// database), logs in under a fixed application name, and writes an OK status file. Any
		/// exception from Login propagates to the caller.
		/// </summary>
		public static void optimaLogin()
		{
			System.Console.Out.WriteLine("Logowanie do O!...");

			System.Console.Out.WriteLine("Moduł KBP - " + Settings.Modul_KBP);
			FuturitiOptimaConnect.FuturitiOptimaConnectService.modul_KBP = Settings.Modul_KBP;

			System.Console.Out.WriteLine("Moduł KB - " + Settings.Modul_KB);
			FuturitiOptimaConnect.FuturitiOptimaConnectService.modul_KB = Settings.Modul_KB;

			System.Console.Out.WriteLine("Moduł MAG_HANDEL - " + Settings.Modul_MAG_HANDEL);
			FuturitiOptimaConnect.FuturitiOptimaConnectService.modul_MAG_HANDEL = Settings.Modul_MAG_HANDEL;

			System.Console.Out.WriteLine("Moduł HAP - " + Settings.Modul_HAP);
			FuturitiOptimaConnect.FuturitiOptimaConnectService.modul_HAP = Settings.Modul_HAP;

			System.Console.Out.WriteLine("Moduł FA - " + Settings.Modul_FA);
			FuturitiOptimaConnect.FuturitiOptimaConnectService.modul_FA = Settings.Modul_FA;

			Console.WriteLine("Current Directory: " + Directory.GetCurrentDirectory());

			// The two connection strings differ only in the catalog.
			// GetSqlServerConnectionString(true) selects SQLDatabaseConfiguration.
			aoc = new FuturitiOptimaConnect.FuturitiOptimaConnectService();
			aoc.connectionString = GetSqlServerConnectionString();
			aoc.connectionString_DBConfig = GetSqlServerConnectionString(true);

			Console.Out.WriteLine("Login: " + Settings.optimaLogin);
			// The password itself is never printed; a single '*' appears only when one is set.
			if (Settings.optimaPassword.Length > 0)
				Console.Out.WriteLine("Password: *");
			Console.Out.WriteLine("Database: " + Settings.optimaDatabase);
			aoc.Login("EvraTo!AtomStoreXmlLoaderWorker", Settings.optimaLogin, Settings.optimaPassword, Settings.optimaDatabase, Settings.optimaPath);
			System.Console.Out.WriteLine("OK");

			// Reached only when Login did not throw, so the status file records OK only after a
			// login that raised no exception.
			LoaderWorkerFileLogService.LoaderWorkerFileLogService.SaveStatusOkToFile();
		}

		/// <summary>
		/// Reads key=value arguments. Only optimaDatabase is recognised, and it overrides the value
		/// loaded from settings. An argument that does not split into exactly two parts is ignored
		/// (for example 'a=b=c' gives three parts, and a bare flag like TEST gives one), as is one
		/// with a blank key.
		/// </summary>
		public static void LoadArgsDic(string[] args)
		{
			if (args == null || args.Length == 0)
				return;

			foreach (string paramValue in args)
			{
				string[] paramValues = paramValue.Split('=');
				if (paramValues.Length == 2 && !string.IsNullOrWhiteSpace(paramValues[0]))
				{
					switch (paramValues[0])
					{
						case "optimaDatabase":
							{ Settings.optimaDatabase = paramValues[1]; break; }
						default:
							break;
					}
				}
			}
		}

		/// <summary>
		/// Unlike documentRORules, this returns a new rule object on every read. The bufor and
		/// KontrahentSearchByNip values set in the SaveInvoice branch therefore apply only to the
		/// file being processed.
		/// </summary>
		public static FuturitiOptimaConnect.AocsAddFullyRules invoiceRules
		{
			get
			{
				return new FuturitiOptimaConnect.AocsAddFullyRules()
				{
					AddDocumentWhenNoArticles = true,
					ArticleAddWhenNotExist = false,
					ArticleSkipWhenQuantityIsZero = true,
					AtricleSkipWhenNotExist = false,
					KontrahentAddWhenNotExist = true,
					KontrahentUpdate = false,
					KontrahentUpdateOnDocument = true,
					KontrahentCompareNip = true,
					KontrahentSearchByAkronim = true,
					KontrahentSearchByNip = true,
					OptimaDiscounts = false,
					AllowDuplicatedForeingNumber = true,//zamierzenie!
					DeleteDuplicatedForeingNumberDocumentIfInBuffor = false,
					ArticleCheckArticleQuantity = false,
					bufor = 1
				};
			}
		}

		/// <summary>
		/// Everything after the settings load and resolver registration runs inside one try. Any
		/// failure there is printed, logged and written to the status file, and the finally block
		/// logs out and releases the mutex.
		/// </summary>
		static void Main(string[] args)
		{
			// Settings are loaded first because the mutex name below is built from
			// Settings.InstanceName.
			Settings.loadSettings();

			var currentDomain = AppDomain.CurrentDomain;
			// Both resolvers are registered before the worker uses the connection and workflow
			// libraries. They are consulted only when the runtime cannot find an assembly by its
			// normal probing.
			currentDomain.AssemblyResolve += WelbelioWorkflow.WelbelioWorkflowResolveEventHandler.ResolveEventHandler;
			currentDomain.AssemblyResolve += CurrentDomain_AssemblyResolveOptima;

			// Grants Synchronize and Modify on the mutex to the world SID, so a worker started
			// under a different account with the same instance name can also wait on it and
			// release it.
			System.Security.AccessControl.MutexSecurity mutexSecurity = new System.Security.AccessControl.MutexSecurity();
			mutexSecurity.AddAccessRule(new System.Security.AccessControl.MutexAccessRule(new System.Security.Principal.SecurityIdentifier(System.Security.Principal.WellKnownSidType.WorldSid, null), System.Security.AccessControl.MutexRights.Synchronize | System.Security.AccessControl.MutexRights.Modify, System.Security.AccessControl.AccessControlType.Allow));

			Mutex mutex = null;
			try
			{
				// One mutex per instance name: workers for the same instance run one after
				// another, while different instances run side by side.
				mutex = new Mutex(false, string.Format("EvraTo!AtomStoreXmlLoaderWorkerMutex_{0}", Settings.InstanceName), out _, mutexSecurity);
				try
				{
					Console.WriteLine("Czekam na mutex");
					// Waits with no timeout. An AbandonedMutexException means the previous holder
					// ended without releasing the mutex; ownership still passes to this thread, so
					// the exception is swallowed and the run continues.
					mutex.WaitOne();
				}
				catch (AbandonedMutexException)
				{

				}

				Console.WriteLine("Dostałem mutex");

				// The argument after 'config' is taken as the config file name. If no such file
				// exists, the thrown exception ends the run through the outer catch.
				if (args != null && args.Length > 0 && args.Contains("config"))
				{
					Settings.configFileName = args[Array.IndexOf(args, "config") + 1];

					Console.WriteLine(Settings.configFileName);

					if (!File.Exists(Settings.configFileName))
						throw new Exception("Brak pliku konfiguracyjnego o podanej nazwie");
				}

				// workerPipeName is used below as a format string with the process id as {0}, so
				// each worker sends its answer to a pipe name that includes its own id.
				string pipeName = Settings.workerPipeName;

				Process process = Process.GetCurrentProcess();

				//1 sec timeout
				ProcessCommunication.PipeSendTimeOutSec = 1;

				// Sets the workflow library's static connection string, built as plain text by
				// GetConnectionString.
				WelbelioWorkflowSettings.ConnectionString = GetConnectionString();

				logger = new Logger.Logger("EvraTo!AtomStore", true);
				logger.Info("LoaderWorker startuje params:" + String.Join(",", args), null);

				// Applied before any login, so an optimaDatabase override takes effect both in the
				// test mode below and in the processing loop.
				LoadArgsDic(args);
				// TEST and TESTLOGIN both log in and report 'OK' or the exception text to the
				// pipe. TEST also checks that the attribute definition named by
				// attributeName_PlikXML exists. In either case the run then ends without
				// processing any files.
				if (args.Count() > 0 && (args.Contains("TEST") || args.Contains("TESTLOGIN")))
				{
					bool error = false;
					try
					{
						Console.WriteLine("Test ustawień");
						optimaLogin();

						//TestConfigMode
						if (args.Contains("TEST"))
						{
							List<string> elementy = new List<string>();
							elementy.Add(Settings.attributeName_PlikXML);
							// Only one name is checked, so any returned entry means that attribute
							// has no definition.
							List<string> nonExistingAttribs = aoc.findWhatNoExist_DefAtrybuty(elementy);
							if (nonExistingAttribs.Count > 0)
							{
								throw new Exception("Brak definicji atrybutu '" + elementy[0] + "' - dodaj definicje atrybutu do dokumentu (atrybut tekstowy)");
							}
						}

						Console.WriteLine("OK");
						// The process waiting on the pipe receives 'OK' here, or the full
						// ex.ToString() text in the catch below.
						ProcessCommunication.Send(String.Format(pipeName, process.Id), "OK");
					}
					catch (Exception ex)
					{
						error = true;
						Console.WriteLine("ERROR " + ex.Message + " " + ex.StackTrace);
						if (ex.InnerException != null)
							Console.WriteLine("IE: " + ex.InnerException.Message);
						sayException(ex, "configTestMode");
						ProcessCommunication.Send(String.Format(pipeName, process.Id), ex.ToString());
						LoaderWorkerFileLogService.LoaderWorkerFileLogService.SaveStatusErrorToFile(ex.Message);
					}
					finally
					{
						// aoc is still null if optimaLogin failed before constructing the service,
						// so Logout is skipped in that case.
						if (aoc != null)
						{
							aoc.Logout();
						}
					}
					// The process waits for a keypress only when the test failed, so the error
					// stays on screen; any key ends the wait.
					if (error)
					{
						Console.WriteLine("Naciśnij ENTER...");
						Console.ReadKey();
					}
					return;
				}

				FileInfo fileInfo = null;

				// The loop ends when GetFileToProcess finds nothing in either folder. Login
				// happens only when there is work to do and no session exists or the current one
				// reports it is not logged in.
				while ((fileInfo = GetFileToProcess()) != null)
				{
					if (aoc == null || !aoc.IsLogged)
					{
						optimaLogin();
						LoaderService.aoc = aoc;
					}

					// A system exception that ProcessFile rethrows leaves this loop and reaches
					// the outer catch, which ends the whole run.
					ProcessFile(fileInfo);
				}
			}
			catch (Exception ex)
			{
				// The topic repeats the message, so the printed line shows it twice, once as the
				// topic and once as the message.
				sayException(ex, "LoaderWorker error : " + ex.Message);
				LoaderWorkerFileLogService.LoaderWorkerFileLogService.SaveStatusErrorToFile(ex.Message);
			}
			finally
			{
				logger?.Info("LoaderWorker kończy prace");
				logger?.Dispose();
				aoc?.Logout();
				// Reached on every exit path after the try, including the early return from test
				// mode.
				if (mutex != null) mutex.ReleaseMutex();
			}
		}

		/// <summary>
		/// Builds a plain-text connection string for the workflow library. When
		/// SQLTrustedConnection is true, it adds Trusted_Connection=True (the bool as String.Format
		/// renders it) and still includes UID and PWD. Otherwise only the server, user, password
		/// and database keys are written.
		/// </summary>
		private static String GetConnectionString()
		{
			String cs = String.Empty;

			if (Settings.SQLTrustedConnection)
				cs = String.Format("Server={0};UID={1};PWD={2};Database={3};Trusted_Connection={4}",
					Settings.SQLServerName,
					Settings.SQLUserID,
					Settings.SQLPassword,
					Settings.SQLDatabase,
					Settings.SQLTrustedConnection);
			else
				cs = String.Format("Server={0};UID={1};PWD={2};Database={3}",
					Settings.SQLServerName,
					Settings.SQLUserID,
					Settings.SQLPassword,
					Settings.SQLDatabase);

			return cs;
		}

		/// <summary>
		/// Builds the string through SqlConnectionStringBuilder, which quotes values that need it.
		/// configDataBase selects SQLDatabaseConfiguration instead of SQLDatabase as the catalog,
		/// and the user name and password are set only when integrated security is off.
		/// </summary>
		private static String GetSqlServerConnectionString(bool configDataBase = false)
		{
			System.Data.SqlClient.SqlConnectionStringBuilder sb = new System.Data.SqlClient.SqlConnectionStringBuilder();
			sb.DataSource = Settings.SQLServerName;
			sb.InitialCatalog = configDataBase ? Settings.SQLDatabaseConfiguration : Settings.SQLDatabase;
			sb.IntegratedSecurity = Settings.SQLTrustedConnection;
			if (!sb.IntegratedSecurity)
			{
				sb.UserID = Settings.SQLUserID;
				sb.Password = Settings.SQLPassword;
			}
			return sb.ConnectionString;
		}

		/// <summary>
		/// Doubles each single quote so the value can sit inside a '...' literal in the queries
		/// built below; for example ab'c becomes ab''c. A null value stays null and String.Format
		/// renders it as empty text.
		/// </summary>
		private static string SqlEscape(string value)
		{
			return value?.Replace("'", "''");
		}

		/// <summary>
		/// Starts cmd.exe to delete *.tmp files under %TEMP%, recursively and without prompting. It
		/// returns without waiting for the command to finish. A failure to start is only printed,
		/// so it never fails the PDF task that called it.
		/// </summary>
		private static void TryClearTMPFiles()
		{
			Console.WriteLine("---Startuje czyszczenie plików TMP");
			var comand = "/C del /s /q %TEMP%\\*.tmp";
			try
			{
				System.Diagnostics.Process procces = new System.Diagnostics.Process();
				System.Diagnostics.ProcessStartInfo startInfo = new System.Diagnostics.ProcessStartInfo();
				startInfo.FileName = "cmd.exe";
				startInfo.Arguments = comand;
				procces.StartInfo = startInfo;
				procces.Start();
				procces.Dispose();
			}
			catch (Exception ex)
			{
				Console.WriteLine(ex.Message);
				Console.WriteLine(ex.StackTrace);
			}
		}

		/// <summary>
		/// Moves source to target and reports success as a bool instead of throwing. With
		/// renameOldTarget, an existing target is first renamed to the first free name
		/// target_old_N, counting N from 1. For example, with x.xml and x.xml_old_1 present, x.xml
		/// becomes x.xml_old_2. The search stops at N = 100000; if that name is also taken, the old
		/// target stays in place, the final move throws, and the method returns false.
		/// </summary>
		public static bool moveFile(string source, string target, bool renameOldTarget, bool createDirectoryIfNotExists = false)
		{
			try
			{
				if (renameOldTarget && File.Exists(target))
				{
					int i = 0;
					int limit = 100000;
					string newName = target;
					while (File.Exists(newName))
					{
						try
						{
							i++;
							newName = target + "_old_" + i;
							if (i == limit)
								break;
						}
						catch (Exception)
						{
						}
					}
					if (!File.Exists(newName))
						File.Move(target, target + "_old_" + i);
				}
				File.Move(source, target);
			}
			catch (DirectoryNotFoundException)
			{
				// On a missing directory, it creates the target's directory and tries once more.
				// The retry does not pass createDirectoryIfNotExists, so a second
				// DirectoryNotFoundException returns false instead of recursing again.
				if (createDirectoryIfNotExists)
				{
					Directory.CreateDirectory(Path.GetDirectoryName(target));
					return moveFile(source, target, renameOldTarget);
				}

				return false;
			}
			catch (Exception)
			{
				return false;
			}

			return true;
		}

		/// <summary>
		/// Maps a file-name prefix to a handler type using case-sensitive StartsWith checks, in the
		/// order written. A name that matches no prefix, such as order_1.xml, falls back to
		/// AddSalesOrder. 'GenerateFAFromWZ_' is tested before 'GenerateFAFromWZConfirmSettlement_'
		/// without capturing it, because the longer name has 'C' where the shorter prefix has '_'.
		/// </summary>
		private static XmlFileType GetXmlFileType(string fileName)
		{
			if (fileName.StartsWith("article_"))
			{
				return XmlFileType.AddArticle;
			}
			else if (fileName.StartsWith("customer_"))
			{
				return XmlFileType.SaveCustomer;
			}
			else if (fileName.StartsWith("invoice_"))
			{
				return XmlFileType.SaveInvoice;
			}
			else if (fileName.StartsWith("registryInvoice_"))
			{
				return XmlFileType.AddInvToRegistry;
			}
			else if (fileName.StartsWith("addPhotoToProForma_"))
			{
				return XmlFileType.AddPhotoToProForma;
			}
			else if (fileName.StartsWith("pdfRequest_"))
			{
				return XmlFileType.PdfRequest;
			}
			else if (fileName.StartsWith("setSalesOrderPayment_"))
			{
				return XmlFileType.SetSalesOrderPayment;
			}
			else if (fileName.StartsWith("editArticle_"))
				return XmlFileType.EditArticle;
			else if (fileName.StartsWith("WZMAG_"))
				return XmlFileType.GenerateExternalReleaseOnWholeWarehouse;
			else if (fileName.StartsWith("DOC_"))
				return XmlFileType.AddDocument;
			else if (fileName.StartsWith("kb_"))
				return XmlFileType.AddDocumentKb;
			else if (fileName.StartsWith("addOrEditCustomerBankAccount_"))
				return XmlFileType.AddOrEditCustomerBankAccount;
			else if (fileName.StartsWith("pdfPrint_"))
				return XmlFileType.PdfPrint;
			else if (fileName.StartsWith("GenerateFAFromWZ_"))
				return XmlFileType.GenerateFAFromWZ;
			else if (fileName.StartsWith("GenerateFAFromWZConfirmSettlement_"))
				return XmlFileType.GenerateFAFromWZConfirmSettlement;
			else if (fileName.StartsWith("GenerateFAFromROConfirmSettlement_"))
				return XmlFileType.GenerateFAFromROConfirmSettlement;
			else if (fileName.StartsWith("GeneratePAFromRO_"))
				return XmlFileType.GeneratePAFromWZ;
			else if (fileName.StartsWith("ConfirmDocument_"))
				return XmlFileType.ConfirmDocument;
			else if (fileName.StartsWith("GenerateWZFromRO_"))
				return XmlFileType.GenerateWZFromRO;
			else if (fileName.StartsWith("GenerateFA_PAFromRO_"))
				return XmlFileType.GenerateFA_PAFromRO;
			else if (fileName.StartsWith("SaveArticle_"))
				return XmlFileType.SaveArticle;
			else if (fileName.StartsWith("InvoiceSettlement_"))
				return XmlFileType.InvoiceSettlement;

			return XmlFileType.AddSalesOrder;
		}

		/// <summary>
		/// Handles one task file from start to finish. On success the file ends in the loaded
		/// folder. On failure it writes _errMsg.xml and _errMsg2.txt into the bad folder and moves
		/// the file there or leaves it for a retry, depending on the exception kind and the file's
		/// age.
		/// </summary>
		private static void ProcessFile(FileInfo fileInfo)
		{
			try
			{
				// Moving the file into the processing folder marks it as taken. The move is
				// skipped when this path string equals the file's full name. If the move fails,
				// processing continues from the original location.
				string fileLockPath = Settings.recivedProcessingFolder + "/" + fileInfo.Name;

				if (fileLockPath != fileInfo.FullName)
				{
					bool sourceMoved = moveFile(fileInfo.FullName, fileLockPath, false, true);
					if (sourceMoved)
					{
						fileInfo = new FileInfo(fileLockPath);
					}
				}

				XmlFileType xmlType = GetXmlFileType(fileInfo.Name);

				string result = null;
				// Sales orders: the file is loaded as an order document and tagged with its file
				// name. The shared documentRORules is adjusted, missing articles are created if
				// configured, the customer group is set if configured, and then the document is
				// added.
				if (xmlType == XmlFileType.AddSalesOrder)
				{
					Console.Out.Write(string.Format("Ładowanie {0} (Ceny od netto {1}, zatwierdz {2})... ", fileInfo.FullName, Settings.NetPrices, Settings.AcceptRO));
					FuturitiOptimaConnect.AocsDocument document;

					document = FuturitiOptimaConnect.FuturitiOptimaConnectXCBL.LoadOrderDocument(fileInfo.FullName, Settings.NetPrices, false, false, false, null, null, null, null, null, Settings.SetPodmiotGospodarczyByNIP);

					// The loader may return the document with no attribute list, so one is created
					// before the file-name attribute is added.
					if (document.Atrybuty == null)
						document.Atrybuty = new List<AocsAttribute>();

					AocsAttribute atr = new AocsAttribute();
					atr.Kod = Settings.attributeName_PlikXML;
					atr.Wartosc = fileInfo.Name;
					document.Atrybuty.Add(atr);

					// Adds an attribute with the configured code and an empty value.
					if (!string.IsNullOrWhiteSpace(Settings.AtrSourceName))
                    {
						System.Console.WriteLine("Dodanie atrybutu " + Settings.AtrSourceName);
						AocsAttribute atr_source_name = new AocsAttribute();
						atr_source_name.Kod = Settings.AtrSourceName;
						atr_source_name.Wartosc = "";
						document.Atrybuty.Add(atr_source_name);
					}

					// bufor is 0 when AcceptRO is set and 1 otherwise. It is written for every
					// file because documentRORules is shared across files.
					if (Settings.AcceptRO)
						documentRORules.bufor = 0;
					else
						documentRORules.bufor = 1;

					documentRORules.KontrahentUpdateDefaultPrice = Settings.UpdateDefaultPriceOnCustomer;

					// Every element's ElemJednostka is cleared before the document is added.
					if (document.Elementy != null)
						document.Elementy.ForEach(a => { a.ElemJednostka = string.Empty; });

					// Each element whose Kod does not exist as an article gets a new article built
					// from the element's code, name, unit and VAT. A zero VATspr takes
					// AddSalesOrder_DefVatAmount instead; for example, with a default of 23, an
					// element with 0 gets 23 and an element with 8 keeps 8.
					if (Settings.AddSalesOrder_CreateArticle && document.Elementy != null && document.Elementy.Count > 0)
					{
						foreach (AocsDocumentElement element in document.Elementy)
						{
							if (!aoc.ArticleExists(element.Kod))
							{
								AocsArticle newArticle = new AocsArticle();
								newArticle.Kod = element.Kod;
								newArticle.Nazwa = element.Nazwa;
								newArticle.Jednostka = element.Jednostka;
								newArticle.VATspr = element.VATspr == 0 ? (decimal)Settings.AddSalesOrder_DefVatAmount : element.VATspr;

								aoc.AddArticle(newArticle);
							}
						}
					}

					if (!string.IsNullOrWhiteSpace(Settings.SalesOrderWarehouseCode))
					{
						document.MagazynZrodlowy = Settings.SalesOrderWarehouseCode;
					}

					System.Console.WriteLine($"documentRORules.KontrahentSearchByNip {documentRORules.KontrahentSearchByNip}");

					// With AddCustomerToGroupWhenNew, the group is set only when no customer
					// matches the Akronim. When search by NIP is also on, no customer may match
					// NipAuto with dashes removed either (123-456 becomes 123456). Without that
					// flag, every document that has a customer gets the group.
					if (Settings.SalesOrder_AddCustomerToGroup
						&& !String.IsNullOrWhiteSpace(Settings.SalesOrder_CustomerGroup) 
						&& document.Kontrahent != null)
					{
						if (Settings.SalesOrder_AddCustomerToGroupWhenNew)
						{
							string query = String.Format(@"select top 1 * from cdn.Kontrahenci with(nolock) where knt_kod = '{0}'", SqlEscape(document.Kontrahent.Akronim));
							var dt = aoc.sqlQuery2(query);
							if (dt == null || dt.Rows.Count == 0)
							{
								if (documentRORules.KontrahentSearchByNip)
								{
									var nip = document.Kontrahent.NipAuto;
									string query2 = String.Format(@"select top 1 * from cdn.Kontrahenci with(nolock) where knt_nip = '{0}'", SqlEscape(nip?.Replace("-","")));
									var dt2 = aoc.sqlQuery2(query2);
									if (dt2 == null || dt2.Rows.Count == 0)
									{
										document.Kontrahent.GrupaAkronim = Settings.SalesOrder_CustomerGroup;
									}
								}
								else
								{
									document.Kontrahent.GrupaAkronim = Settings.SalesOrder_CustomerGroup;
								}							
							} //new customer (yet)
						} //AddCustomerToGroup
						else
							document.Kontrahent.GrupaAkronim = Settings.SalesOrder_CustomerGroup;
					} //AddCustomerToGroup

					// The returned number becomes result. The response-file step after the
					// branches does not cover this type, so result is only printed here.
					string resultNumber = aoc.AddFullyDocumentGetNumber(document, documentRORules);
					
					Console.Out.WriteLine(resultNumber.ToString());

					result = resultNumber;
				}
				else if (xmlType == XmlFileType.AddDocument)
				{
					// Generic documents: the file is parsed into an ADocument and converted, and
					// the rules start from AocsAddFullyRulesDefaults.GetRules for the converted
					// document's type, with settings applied over them.
					System.Console.WriteLine("AddDocument");

					XmlParserService parser = new XmlParserService();
					ADocument doc = parser.LoadFromFile(fileInfo.FullName);

					AocsDocument document = parser.ConvertToAocsDocument(doc);

					AocsAddFullyRules rules = AocsAddFullyRulesDefaults.GetRules(document.DocumentType);

					rules.ArticleSearchByEan = true;
					rules.ArticleAddWhenNotExist = Settings.AddSalesOrder_CreateArticle;
					rules.KontrahentUpdateDefaultPrice = Settings.UpdateDefaultPriceOnCustomer;
					rules.SetTransactionTypeByVatNumber = Settings.SetTransactionTypeByVatNumber;
					rules.UseOssProcedure = Settings.UseOssProcedure;
					rules.UseDefaultArticleVatRateForExport = Settings.UseDefaultArticleVatRateForExport;
					rules.KontrahentUpdate = !Settings.NotModifyDataOnCustomer;
					// Search by NIP is forced off here, so the group block below never runs its
					// NIP query and sets the group whenever the Akronim query finds no customer.
					rules.KontrahentSearchByNip = false;

					// A bufor given in the file replaces the rule default, but AcceptRO further
					// down still forces it to 0. The effective order is rule default, then file
					// value, then AcceptRO.
					if (document.OptimaDocumentBufor != null)
						rules.bufor = document.OptimaDocumentBufor.Value;

					if (doc.SetCorrespondenceAddressWithShipmentAddress != null)
						rules.KontrahentSetCorrespondenceAddressWithShipmentAddress = doc.SetCorrespondenceAddressWithShipmentAddress.Value;

					AocsAttribute atr = new AocsAttribute();
					atr.Kod = Settings.attributeName_PlikXML;
					atr.Wartosc = fileInfo.Name;

					document.Atrybuty.Add(atr);

					if (Settings.SalesOrder_AddCustomerToGroup 
						&& !String.IsNullOrWhiteSpace(Settings.SalesOrder_CustomerGroup)
						&& document.Kontrahent != null)
					{
						if (Settings.SalesOrder_AddCustomerToGroupWhenNew)
						{
							string query = String.Format(@"select top 1 * from cdn.Kontrahenci with(nolock) where knt_kod = '{0}'", SqlEscape(document.Kontrahent.Akronim));
							var dt = aoc.sqlQuery2(query);
							if (dt == null || dt.Rows.Count == 0)
							{
								if (rules.KontrahentSearchByNip)
								{
									var nip = document.Kontrahent.NipAuto;
									string query2 = String.Format(@"select top 1 * from cdn.Kontrahenci with(nolock) where knt_nip = '{0}'", SqlEscape(nip?.Replace("-", "")));
									var dt2 = aoc.sqlQuery2(query2);
									if (dt2 == null || dt2.Rows.Count == 0)
									{
										document.Kontrahent.GrupaAkronim = Settings.SalesOrder_CustomerGroup;
									}
								}
								else
								{
									document.Kontrahent.GrupaAkronim = Settings.SalesOrder_CustomerGroup;
								}
							} //new customer (yet)
						} //AddCustomerToGroup
						else
							document.Kontrahent.GrupaAkronim = Settings.SalesOrder_CustomerGroup;
					} //AddCustomerToGroup

					if (Settings.AcceptRO)
						rules.bufor = 0;

					string resultNumber = aoc.AddFullyDocumentGetNumber(document, rules);

					Console.Out.WriteLine(resultNumber.ToString());

					result = resultNumber;
				}
				else if (xmlType == XmlFileType.GenerateExternalReleaseOnWholeWarehouse)
				{
					XmlParserService parser = new XmlParserService();
					AocsDocument document = parser.ParseWZMAG(fileInfo.FullName);

					// Whole-warehouse release: the rules start from DocumentWZRules. A missing
					// customer is added, but an existing one is never updated, either in its own
					// data or on the document.
					AocsAddFullyRules rules = AocsAddFullyRulesDefaults.DocumentWZRules;

					rules.AddDocumentWhenNoArticles = true;
					rules.KontrahentAddWhenNotExist = true;
					rules.KontrahentUpdate = false;
					rules.KontrahentUpdateOnDocument = false;

					if (document.OptimaDocumentBufor != null)
						rules.bufor = document.OptimaDocumentBufor.Value;

					AocsAttribute atr = new AocsAttribute();
					atr.Kod = Settings.attributeName_PlikXML;
					atr.Wartosc = fileInfo.Name;

					document.Atrybuty.Add(atr);

					string resultNumber = aoc.AddFullyDocumentGetNumber(document, rules);

					Console.Out.WriteLine(resultNumber.ToString());

					result = resultNumber;
				}
				else if (xmlType == XmlFileType.AddArticle)
				{
					// result holds the id that AddArticle returns.
					XmlParserService parser = new XmlParserService();
					AocsArticle article = parser.ParseArticleXml(fileInfo.FullName);

					int resultId = aoc.AddArticle(article);

					result = resultId.ToString();
				}
				else if (xmlType == XmlFileType.GenerateFAFromWZ)
				{					
					// These LoaderService branches all follow one pattern: read the task from the
					// file, call the matching LoaderService method, and keep the returned integer
					// id as result. The response file written after the branches carries that id.
					// LoaderService works through the aoc that Main assigned after login.
					var message = LoaderService.GetFileTaskFromFile(fileInfo.FullName);
					int resultId = LoaderService.GenerateFAFromWZ(message);

					result = resultId.ToString();
				}
				else if (xmlType == XmlFileType.GenerateFAFromWZConfirmSettlement)
				{
					var message = LoaderService.GetFileTaskFromFile(fileInfo.FullName);
					int resultId = LoaderService.GenerateFAFromWZConfirmSettlement(message);

					result = resultId.ToString();
				}
				else if (xmlType == XmlFileType.GenerateFAFromROConfirmSettlement)
				{
					var message = LoaderService.GetFileTaskFromFile(fileInfo.FullName);
					int resultId = LoaderService.GenerateFAFromROConfirmSettlement(message);

					result = resultId.ToString();
				}
				else if (xmlType == XmlFileType.GeneratePAFromWZ)
				{
					var message = LoaderService.GetFileTaskFromFile(fileInfo.FullName);
					int resultId = LoaderService.GeneratePAFromWZ(message);

					result = resultId.ToString();
				}
				else if (xmlType == XmlFileType.ConfirmDocument)
				{
					var message = LoaderService.GetFileTaskFromFile(fileInfo.FullName);
					int resultId = LoaderService.ConfirmDocument(message);

					result = resultId.ToString();
				}
				else if (xmlType == XmlFileType.GenerateFA_PAFromRO)
				{
					var message = LoaderService.GetFileTaskFromFile(fileInfo.FullName);
					int resultId = LoaderService.GenerateFA_PAFromRO(message);

					result = resultId.ToString();
				}
				else if (xmlType == XmlFileType.GenerateWZFromRO)
				{
					var message = LoaderService.GetFileTaskFromFile(fileInfo.FullName);
					int resultId = LoaderService.GenerateWZFromRO(message);

					result = resultId.ToString();
				}
				else if (xmlType == XmlFileType.InvoiceSettlement)
				{
					var message = LoaderService.GetFileTaskFromFile(fileInfo.FullName);
					int resultId = LoaderService.InvoiceSettlement(message);

					result = resultId.ToString();
				}
				else if (xmlType == XmlFileType.SaveArticle)
				{
					XmlParserService parser = new XmlParserService();
					// Only the first parsed article is saved. FirstOrDefault gives null when the
					// file holds none.
					AocsArticle article = parser.ParseSaveArticleXml(fileInfo.FullName).FirstOrDefault();

					int resultId = aoc.SaveArticle(article, true);

					result = resultId.ToString();
				}
				else if (xmlType == XmlFileType.EditArticle)
				{
					XmlParserService parser = new XmlParserService();
					AocsArticle article = parser.ParseEditArticleXml(fileInfo.FullName);

					int resultId = aoc.EditArticle(article, false);

					result = resultId.ToString();
				}
				else if (xmlType == XmlFileType.AddDocumentKb)
				{
					string error = String.Empty;
					string documentKB_Number = String.Empty;
					System.Data.DataTable dtPaymentEstimate = null;
					System.Data.DataTable dtSettlementDocument = null;
					string settlementDocumentNumber = null;
					AocsDocumentKB kbDocument = null;
					try
					{
						XmlParserService parser = new XmlParserService();
						kbDocument = parser.ParseKbXml(fileInfo.FullName, out settlementDocumentNumber);

						if (!String.IsNullOrWhiteSpace(settlementDocumentNumber))
						{
							// The settlement document is looked up by its full number. When
							// nothing is found, the save is stopped and the message goes into the
							// response.
							dtSettlementDocument = aoc.sqlQuery2(@"select * from cdn.TraNag with(nolock) where TrN_NumerPelny = '" + SqlEscape(settlementDocumentNumber) + "'");
							if (dtSettlementDocument == null || dtSettlementDocument.Rows.Count == 0)
							{
								throw new Exception("Nie znaleziono dokumentu do rozliczenia o nr " + settlementDocumentNumber + ". Dokument KB nie został dodany");
							}
							// Takes the newest matching cdn.BnkZdarzenia row (highest BZd_BZdID)
							// for that document with BZd_Kierunek = 1 and BZd_DokumentTyp = 1. Its
							// BZd_KwotaSys must equal the KB value exactly: 100.00 against 100.00
							// passes, while 100.00 against 99.99 throws.
							string sqlCommand = String.Format(@"select top 1 BZd_BZdID, BZd_PodmiotID, BZd_KwotaSys from cdn.BnkZdarzenia with(nolock) where BZd_DokumentID = {0} and BZd_Kierunek = 1 and BZd_DokumentTyp = 1 order by BZd_BZdID desc", dtSettlementDocument.Rows[0].Field<int>("TrN_TrNID"));
							dtPaymentEstimate = aoc.sqlQuery2(sqlCommand);

							//check value equality
							if (dtPaymentEstimate.Rows[0].Field<decimal>("BZd_KwotaSys") != kbDocument.Value)
							{
								throw new Exception(String.Format("Niezgodne kwoty: KP {0}, dokument {1}", kbDocument.Value, dtPaymentEstimate.Rows[0].Field<decimal>("BZd_KwotaSys")));
							}

							documentKB_Number = aoc.SaveDocumetnKB(kbDocument, dtSettlementDocument.Rows[0].Field<int>("TrN_TrNID"));
						}
						else
						{
							documentKB_Number = aoc.SaveDocumetnKB(kbDocument);
						}
					}
					catch (Exception e)
					{
						// When the save fails because the message contains the text about no open
						// report in the register, a report is added for kbDocument.AccountCode and
						// the same save is tried once more, with the same settlement link. Any
						// other failure, or a failure of that retry, is only stored in error.
						if (e.Message.Contains("Brak otwartego raportu w rejestrze"))
						{
							try
							{
								aoc.AddKbReport(kbDocument.AccountCode);

								if (!String.IsNullOrWhiteSpace(settlementDocumentNumber))
									documentKB_Number = aoc.SaveDocumetnKB(kbDocument, dtSettlementDocument.Rows[0].Field<int>("TrN_TrNID"));
								else
									documentKB_Number = aoc.SaveDocumetnKB(kbDocument);
							}
							catch (Exception ex)
							{
								error = ex.ToString();
							}
						}
						else
						{
							error = e.ToString();
						}
					}
					finally
					{
						// Runs whether or not a save succeeded. On failure KbNo is empty and Error
						// holds the full exception text.
						XDocument xml = new XDocument(
							new XDeclaration("1.0", "utf-8", "yes"),
							new XElement("Documents",
								new XElement("KbNo", documentKB_Number),
								new XElement("Error", error)));

						var bytes = System.Text.Encoding.UTF8.GetBytes(xml.ToString());
						File.WriteAllBytes(Settings.recivedLoadedFolder + string.Format("/response_{0}.xml", Path.GetFileNameWithoutExtension(fileInfo.FullName)), bytes);
                    }
				}
				else if (xmlType == XmlFileType.SaveCustomer)
				{
					// SearchCustomerByNIP is passed through to SaveCustomer, and result holds the
					// id it returns.
					XmlParserService parser = new XmlParserService();
					AocsCustomer customer = parser.ParseCustomerXml(fileInfo.FullName, Settings.SetPodmiotGospodarczyByNIP);

					int resultId = aoc.SaveCustomer(customer, Settings.SearchCustomerByNIP);

					result = resultId.ToString();
				}
				else if (xmlType == XmlFileType.SaveInvoice)
				{
					// invoiceRules supplies a new object, so the bufor and NIP-search values set
					// here affect only this file. The number returned by AddFullyDocumentGetNumber
					// is not kept.
					var document = FuturitiOptimaConnectXCBL.ParseInvoiceXmlToAocsDocument(fileInfo.FullName);

					var rules = invoiceRules;
					AocsAttribute atr = new AocsAttribute();
					atr.Kod = Settings.attributeName_PlikXML;
					atr.Wartosc = fileInfo.Name;
					if (document.Atrybuty == null)
					{
						document.Atrybuty = new List<AocsAttribute>();
					}
					document.Atrybuty.Add(atr);

					if (Settings.AcceptInvoice)
						rules.bufor = 0;
					else
						rules.bufor = 1;

					rules.KontrahentSearchByNip = Settings.SearchCustomerByNIP;

					aoc.AddFullyDocumentGetNumber(document, rules);
				}
				else if (xmlType == XmlFileType.AddInvToRegistry)
				{
					// Parses the file into a VAT register entry and adds it. No result is kept.
					var regInvoice = FuturitiOptimaConnectXCBL.ParseRegInvoiceXmlToAocsVatRegister(fileInfo.FullName);

					aoc.AddVatRegister(regInvoice);
				}
				else if (xmlType == XmlFileType.AddPhotoToProForma)
				{
					// Reads document ids, a customer code and the Path elements (file path mapped
					// to its FileName attribute) from the XML. If the transaction found by IdDoc
					// has no related parent document, a new one is created with these files;
					// otherwise the files are added to that parent. The listed source files are
					// then deleted. Two Path elements with the same value make ToDictionary throw,
					// which fails the file.
					if (!File.Exists(fileInfo.FullName))
						throw new Exception(String.Format("Nie znaleziono pliku do wczytania w lokalizacji: '{0}'", fileInfo.FullName));

					XDocument xDoc = XDocument.Load(fileInfo.FullName);

					int idObd = int.Parse(xDoc.Element("Document").Element("IdOBD").Value);
					string documentFullName = xDoc.Element("Document").Element("FullName").Value;
					string customerCode = xDoc.Element("Document").Element("Customer").Value;
					int idDoc = int.Parse(xDoc.Element("Document").Element("IdDoc").Value);
					Dictionary<string, string> dictionary = xDoc.Descendants("Path").Select(path => new { Key = path.Value, Value = path.Attribute("FileName").Value }).ToDictionary(x => x.Key, x => x.Value);

					StringBuilder stringBuilder = new StringBuilder();
					stringBuilder.Append("Select TrN_NumerPelny, Knt_Kod ,DoN_DoNID from cdn.TraNag with(nolock) left join cdn.DokRelacje with(nolock) ");
					stringBuilder.Append("on TrN_TrNID=DoR_DokumentId left join cdn.DokNag with(nolock) on DoN_DoNID=DoR_ParentId join cdn.Kontrahenci with(nolock) on TrN_PodID=Knt_KntId ");
					stringBuilder.AppendFormat("where TrN_TrNID={0}", idDoc);

					// Column 2 is DoN_DoNID. A DBNull from the left joins means no parent exists
					// and is turned into -1. An IdDoc that matches no row leaves Rows empty, so
					// Rows[0] throws.
					var dt = aoc.sqlQuery(stringBuilder.ToString());

					var parentIdDoN = dt.Rows[0][2] == DBNull.Value ? -1 : (int)dt.Rows[0][2];

					if (parentIdDoN == -1)
					{
						AocsDocumentOBD doc = new AocsDocumentOBD();
						doc.CustomerCode = customerCode;
						doc.Title = string.Format("{0} - {1}", documentFullName, customerCode);
						doc.DocumentODBType = AocsDocumentODBTypes.Document;
						doc.RealatedDocumentId = idDoc;
						doc.RealatedDocumentTypeId = 320;
						doc.FilePathDictionary = dictionary;

						aoc.AddDocumentODB(doc);
					}
					else
					{
						aoc.addFilesToDocOBD(parentIdDoN, dictionary);
					}

					foreach (var file in dictionary)
					{
						if (File.Exists(file.Key))
						{
							File.Delete(file.Key);
						}
					}
				}
				else if (xmlType == XmlFileType.PdfRequest)
				{
					// The print id comes from the file's PrintId when it parses as an int.
					// Otherwise it comes from a default chosen by document type: PA and WZ have
					// their own defaults, and any other or unknown type uses the FS default.
					// IsPrintDefault comes from the file when it parses as a bool, else from
					// Settings.DefaultPrint. A null or zero id stops with an error; for example, a
					// file with PrintId 0, or no PrintId on a PA document while DefaultPrintIdPA
					// is 0.
					int? printId = null;
					bool isDefaultPrint = false; //To diffrentiate system default prints from user customized ones
					if (!File.Exists(fileInfo.FullName))
						throw new Exception(String.Format("Nie znaleziono pliku: '{0}'", fileInfo.FullName));

					XDocument xDoc = XDocument.Load(fileInfo.FullName);

					int optimaDocumentId = int.Parse(xDoc.Element("Documents").Element("DocumentId").Value);

					if (int.TryParse(xDoc.Element("Documents").Element("PrintId")?.Value, out int printIdTmp))
					{
						printId = printIdTmp;
					}
					if(bool.TryParse(xDoc.Element("Documents").Element("IsPrintDefault")?.Value, out bool isPrintDefaultTmp))
					{
						isDefaultPrint = isPrintDefaultTmp;
					}
					else
					{
						isDefaultPrint = Settings.DefaultPrint;
					}

					WelbelioOptimaConnectPrintService print = new WelbelioOptimaConnectPrintService();
					var documentType = aoc.GetDocumentTypeByDocumentId(optimaDocumentId);
					if (!printId.HasValue)
					{
						if (documentType.HasValue)
						{
							switch (documentType.Value)
							{
								case AocsDocument.DocumentTypes.PA:
									printId = Settings.DefaultPrintIdPA;
									break;
								case AocsDocument.DocumentTypes.WZ:
									printId = Settings.DefaultPrintIdWZ;
									break;
								default:
									printId = Settings.DefaultPrintIdFS;
									break;
							}
						}
						else
						{
							printId = Settings.DefaultPrintIdFS;
						}
					}

					if (printId == null || printId == 0)
						throw new Exception("Brak wydruku o podanym ID");

					System.Console.WriteLine($"Generuję wydruk {printId} dla dokumentu {optimaDocumentId}");

					string tempFilePath;
					try
					{
						// An exception with a blank message is wrapped in one with readable text,
						// so the error files say something. Exceptions with a message pass through
						// unchanged.
						print.GenerateInvoicePrintPDF(optimaDocumentId, Settings.PrintPDFTempFolder, printId, isDefaultPrint, out tempFilePath);
					}
					catch (Exception exn) when (string.IsNullOrWhiteSpace(exn.Message))
					{
						throw new Exception("Błąd podczas generowania wydruku faktury", exn);
					}

					System.Console.WriteLine("Wygenrowany wydruk: " + tempFilePath);

					File.Move(tempFilePath, $"{Path.GetDirectoryName(tempFilePath)}/{optimaDocumentId}.pdf");

					// Cleanup is started only after the PDF has been renamed, and it runs without
					// being waited on.
					TryClearTMPFiles();
				}
				else if (xmlType == XmlFileType.PdfPrint)
				{
					// Uses the same type-based default print choice as PdfRequest, but never reads
					// a print id from the file and always uses Settings.DefaultPrint. The output
					// is renamed to pdfPrint_<id>.pdf. A file named 'Kopia ' followed by the
					// temporary file name is deleted if it sits in the same place.
					if (!File.Exists(fileInfo.FullName))
						throw new Exception(String.Format("Nie znaleziono pliku: '{0}'", fileInfo.FullName));

					XDocument xDoc = XDocument.Load(fileInfo.FullName);

					int optimaDocumentId = int.Parse(xDoc.Element("Documents").Element("DocumentId").Value);

					string tempFilePath;
					WelbelioOptimaConnectPrintService print = new WelbelioOptimaConnectPrintService();

					var documentType = aoc.GetDocumentTypeByDocumentId(optimaDocumentId);
					int? printId;
					if (documentType != null)
					{
						switch (documentType.Value)
						{
							case AocsDocument.DocumentTypes.PA:
								printId = Settings.DefaultPrintIdPA;
								break;
							case AocsDocument.DocumentTypes.WZ:
								printId = Settings.DefaultPrintIdWZ;
								break;
							default:
								printId = Settings.DefaultPrintIdFS;
								break;
						}
					}
					else
					{
						printId = Settings.DefaultPrintIdFS;
					}

					print.GenerateInvoicePrintPDF(optimaDocumentId, Settings.PrintPDFTempFolder, printId, Settings.DefaultPrint, out tempFilePath);
					File.Move(tempFilePath, string.Format("{0}/pdfPrint_{1}.pdf", Path.GetDirectoryName(tempFilePath), optimaDocumentId));

					var fileName = Path.GetFileName(tempFilePath);

					// The path is built by replacing the file name inside the full path, for
					// example C:\t\a.pdf becomes C:\t\Kopia a.pdf.
					var secondfileName = "Kopia " + fileName;
					var secondpath = tempFilePath.Replace(fileName, secondfileName);

					if (File.Exists(secondpath))
					{
						File.Delete(secondpath);
					}
				}
				else if (xmlType == XmlFileType.AddOrEditCustomerBankAccount)
				{
					// The parser returns the bank account and, through the out parameter, the id
					// of the customer it belongs to.
					XmlParserService parser = new XmlParserService();
					int customerId;
					AocsBankAccount bankAccount = parser.ParseAddEditCustomerBankAccXml(fileInfo.FullName, out customerId);

					aoc.AddOrEditCustomerBankAccount(customerId, bankAccount);
				}
				else if (xmlType == XmlFileType.SetSalesOrderPayment)
				{
					// Records a payment on an existing document as a receipt KB document and
					// writes response_<DocumentId>.xml with KpNo and Error. DocumentId is parsed
					// outside the inner try, so a missing or bad id fails the whole file. Errors
					// after that point are only recorded in the response.
					string error = String.Empty;
					string documentKB_Number = String.Empty;
					if (!File.Exists(fileInfo.FullName))
						throw new Exception(String.Format("Nie znaleziono pliku: '{0}'", fileInfo.FullName));

					XDocument xDoc = XDocument.Load(fileInfo.FullName);

					int optimaDocumentId = int.Parse(xDoc.Element("Documents").Element("DocumentId").Value);
					try
					{
						int paymentFormId = int.Parse(xDoc.Element("Documents").Element("PaymentFormId").Value);
						// Dots are replaced with commas and the text is parsed with the pl-PL
						// culture, so both '12.50' and '12,50' give 12.50.
						decimal value = decimal.Parse(xDoc.Element("Documents").Element("Value").Value.Replace(".", ","), new System.Globalization.CultureInfo("pl-PL"));
						string currency = xDoc.Element("Documents").Element("Currency").Value;

						string queryRaport = String.Format(@"select BRa_Akronim from cdn.FormyPlatnosci with (nolock) join cdn.BnkRachunki with(nolock)
	on FPl_BRaId = BRa_BRaID
where FPl_FPlId = {0}", paymentFormId);

						System.Data.DataTable dtRaport = aoc.sqlQuery(queryRaport);

						// The register akronim is looked up first through the payment form named
						// in the file. If that finds no row or a DBNull, it is looked up through
						// the payment form on the document itself. "-1" marks "not found" at each
						// step, and still not found after both lookups is an error.
						string rejestr = dtRaport == null || dtRaport.Rows.Count == 0 ? "-1"
							: dtRaport.Rows[0][0] == DBNull.Value ? "-1" : dtRaport.Rows[0][0].ToString();

						if (rejestr == "-1")
						{
							string queryRaport2 = String.Format(@"select BRa_Akronim from cdn.FormyPlatnosci with (nolock) join cdn.BnkRachunki with(nolock)
	on FPl_BRaId = BRa_BRaID
join cdn.TraNag with(nolock) 
	on TrN_FPlId = FPl_FPlId
where TrN_TrNID = {0}", optimaDocumentId);

							dtRaport = aoc.sqlQuery(queryRaport2);

							rejestr = dtRaport == null || dtRaport.Rows.Count == 0 ? "-1"
								: dtRaport.Rows[0][0] == DBNull.Value ? "-1" : dtRaport.Rows[0][0].ToString();
						}

						if (rejestr == "-1")
						{
							throw new Exception(String.Format("Nie udało się pobrać rejestru dla formy płatności o id '{0}'", paymentFormId));
						}

						string queryKPinfo = String.Format(@"select Knt_Kod, TrN_NumerPelny from cdn.TraNag with (nolock) join cdn.Kontrahenci with(nolock)
	on TrN_PodID = Knt_KntId
where TrN_TrNID = {0}", optimaDocumentId);

						System.Data.DataTable dtKPinfo = aoc.sqlQuery(queryKPinfo);

						if (dtKPinfo == null || dtKPinfo.Rows.Count == 0)
						{
							throw new Exception("Nie udało się pobrać danych do KP");
						}

						string customerCode = dtKPinfo.Rows[0]["Knt_Kod"].ToString();
						string documentNr = dtKPinfo.Rows[0]["TrN_NumerPelny"].ToString();

						AocsDocumentKB kbDocument = new AocsDocumentKB();
						kbDocument.CustomerCode = customerCode;
						// The receipt is dated today, defaults to PLN when the currency is blank,
						// and takes the document's full number as its description.
						kbDocument.DocumentDate = DateTime.Today;
						kbDocument.AccountCode = rejestr;
						kbDocument.Value = value;
						kbDocument.DocCurrency = String.IsNullOrWhiteSpace(currency) ? "PLN" : currency;
						kbDocument.DocumentKBType = DocumentKBTypes.Receipt;
						kbDocument.DocDescription = documentNr;

						documentKB_Number = aoc.SaveDocumetnKB(kbDocument);

						// Confirmation runs only after SaveDocumetnKB returned, since an exception
						// from the save skips it.
						if (Settings.SetSalesOrderPayment_ConfirmRO)
							aoc.ChangeDocumentState(optimaDocumentId, FuturitiOptimaConnectService.DocumentStates.Confirmed);
					}
					catch (Exception e)
					{
						// Only the message is stored here, whereas the KB branch above stores the
						// full exception text.
						error = e.Message;
					}
					finally
					{
						XDocument xml = new XDocument(
							new XDeclaration("1.0", "utf-8", "yes"),
							new XElement("Documents",
								new XElement("KpNo", documentKB_Number),
								new XElement("Error", error)));

						var bytes = System.Text.Encoding.UTF8.GetBytes(xml.ToString());
						File.WriteAllBytes(Settings.recivedLoadedFolder + string.Format("/response_{0}.xml", optimaDocumentId), bytes);
					}
				}
				else
					throw new Exception("Unknown xmlType");

				// For the LoaderService task types, writes response_<name>.xml holding ResultId,
				// where <name> is the file name with '.json' removed; for example, task_1.json
				// gives response_task_1.xml. The other types either write their own responses
				// above or write none.
				if (xmlType == XmlFileType.ConfirmDocument
					|| xmlType == XmlFileType.GenerateFA_PAFromRO
					|| xmlType == XmlFileType.GenerateWZFromRO
					|| xmlType == XmlFileType.GeneratePAFromWZ
					|| xmlType == XmlFileType.GenerateFAFromWZ
					|| xmlType == XmlFileType.GenerateFAFromWZConfirmSettlement
					|| xmlType == XmlFileType.GenerateFAFromROConfirmSettlement
					|| xmlType == XmlFileType.InvoiceSettlement)
				{
					XDocument xml = new XDocument(
								new XDeclaration("1.0", "utf-8", "yes"),
								new XElement("Document",
									new XElement("ResultId", result)));

					var bytes = System.Text.Encoding.UTF8.GetBytes(xml.ToString());
					File.WriteAllBytes(Settings.recivedLoadedFolder + string.Format("/response_{0}.xml", fileInfo.Name.Replace(".json", "")), bytes);
				}

				// Moves the file to the loaded folder, renaming any earlier file of the same name
				// to _old_N first. The returned bool is not checked.
				moveFile(fileInfo.FullName, Settings.recivedLoadedFolder + "/" + fileInfo.Name, true);
			}
			catch (Exception ex)
			{
				// Exceptions that IsSystemException does not flag move the file to the bad folder
				// at once. Flagged exceptions leave the file in place until it reaches
				// RetryFileProcessingDaysLimit days of age, then move it too. Either way the error
				// files are written, and flagged exceptions are then rethrown.
				bool criticalError = false;

				sayException(ex, fileInfo.FullName);

				if (!FuturitiOptimaConnectService.IsSystemException(ex))
				{
					moveFile(fileInfo.FullName, Settings.recivedBadFolder + "/" + fileInfo.Name, true);
				}
				else
				{
					criticalError = true;

					// The age is measured from CreationTime: a file created 4 days ago is moved,
					// while one created 1 day ago stays where it is.
					var timeOffset = DateTime.Now - fileInfo.CreationTime;

					if (timeOffset.TotalDays >= RetryFileProcessingDaysLimit)
					{
						moveFile(fileInfo.FullName, Settings.recivedBadFolder + "/" + fileInfo.Name, true);
					}
				}

				// Both error files carry the same message, with id -44 when the exception was
				// flagged and -1 otherwise.
				XDocument resultDocument = EvraTo_AtomStoreService.getReturnXML_XDocument(false, ex.Message, criticalError ? -44 : -1);

				string errorFilePath = Settings.recivedBadFolder + "/" + Path.GetFileNameWithoutExtension(fileInfo.Name) + "_errMsg.xml";

				// An earlier _errMsg.xml with the same name is moved into archiwum_b (with _old_N
				// renaming there), so the Save below does not simply replace it. A failure while
				// archiving is only reported, and the new error file is still written.
				if (File.Exists(errorFilePath))
				{
					try
					{
						string archiveDirectory = Path.GetDirectoryName(errorFilePath) + "/" + "archiwum_b/";
						if (!Directory.Exists(archiveDirectory))
						{
							Directory.CreateDirectory(archiveDirectory);
						}

						moveFile(errorFilePath, archiveDirectory + Path.GetFileName(errorFilePath), true);
					}
					catch (Exception exn)
					{
						sayException(exn, fileInfo.FullName);
					}
				}

				resultDocument.Save(errorFilePath);

				string errorFilePath2 = Settings.recivedBadFolder + "/" + Path.GetFileNameWithoutExtension(fileInfo.Name) + "_errMsg2.txt";
				// A JSON copy of the same result, written with JsonSerializer. File.CreateText
				// replaces any earlier file of this name.
				AResponse response = new AResponse() { Message = ex.Message, OK = false, MessageId = criticalError ? -44 : -1 };
				using (StreamWriter sw = File.CreateText(errorFilePath2))
				{
					var serializer = new JsonSerializer();
					serializer.Serialize(sw, response);
				}

				if (criticalError)
				{
					// A bare throw keeps the original stack trace for the catch in Main, which
					// then ends the run.
					throw;
				}
			}
		}

		/// <summary>
		/// New files in the received folder come first: the first .xml or .json file (extension
		/// compared case-insensitively) in GetFiles order is returned. Only when there is none does
		/// it turn to the processing folder. It takes a snapshot there once and returns one random
		/// entry per call without repeats. When the snapshot is used up, it is cleared and null is
		/// returned, which ends Main's loop.
		/// </summary>
		private static FileInfo GetFileToProcess()
        {
			List<string> extensions = new List<string>() { ".xml", ".json" };
			DirectoryInfo di = new DirectoryInfo(Settings.recivedFolder);
			FileInfo[] fileInfoList = di.GetFiles();
			// An empty folder yields an empty array, so the FirstOrDefault below then returns
			// null.
			if (fileInfoList == null)
				return null;

			FileInfo fileInfo = fileInfoList.FirstOrDefault(f => extensions.Contains(f.Extension, StringComparer.InvariantCultureIgnoreCase));
			if(fileInfo != null)
            {
				return fileInfo;
            }

			if (Directory.Exists(Settings.recivedProcessingFolder))
			{
				if(processingFiles == null)
                {
					DirectoryInfo dip = new DirectoryInfo(Settings.recivedProcessingFolder);
					processingFiles = dip.GetFiles().Where(f => extensions.Contains(f.Extension, StringComparer.InvariantCultureIgnoreCase)).ToList();
				}
				
				if(processingFiles.Count > 0)
                {
					Random rnd = new Random();
					FileInfo processingFileInfo = processingFiles[rnd.Next(processingFiles.Count)];
					// Removed from the snapshot so the same file is not handed out again in this
					// pass, even if it is still in the folder after failing.
					processingFiles.Remove(processingFileInfo);
					return processingFileInfo;
				}
				else
                {
					// Cleared so the next call rescans the folder. This call itself returns null.
					processingFiles = null;
                }
			}

			return null;
		}

		/// <summary>
		/// Cuts the requested name at its first comma, so 'Foo, Culture=neutral' becomes Foo. It
		/// then looks for Foo.dll in Settings.optimaPath and then in its Interop subfolder, loading
		/// the first that exists. It returns null when neither exists, so the request fails as it
		/// would without this handler.
		/// </summary>
		private static Assembly CurrentDomain_AssemblyResolveOptima(object sender, ResolveEventArgs args)
		{
			string dllName;
			if (args.Name.Contains(","))
			{
				dllName = args.Name.Substring(0, args.Name.IndexOf(','));
			}
			else
			{
				dllName = args.Name;
			}

			List<string> assemblyLocations = new List<string>();
			assemblyLocations.Add(Path.Combine(Settings.optimaPath, dllName + ".dll"));
			assemblyLocations.Add(Path.Combine(Settings.optimaPath + "\\Interop", dllName + ".dll"));

			foreach (var location in assemblyLocations)
			{
				if (File.Exists(location))
				{
					return Assembly.LoadFrom(location);
				}
			}

			return null;
		}
	}
}
