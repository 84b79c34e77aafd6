/*
 * Holds the program's configuration in public static fields, which loadSettings fills by
 * reflection from appSettings keys named exactly like the fields. While configFileName is null the
 * program's own config is read; assigning it a path to an existing file switches to that mapped
 * config and reloads at once. Absent keys leave a field at its initializer or previous value, and
 * afterwards each non-blank folder path is created on disk.
 */
using System;
using System.Configuration;
using System.Globalization;
using System.IO;
using System.Reflection;
using Logger;

namespace CalsaVo
{
    public static class Settings
    {
        public static bool testMode_StartDemo = false;

        public static string InstanceName = "", workerPipeName = "", CustomerMode = "";
        public static string optimaLogin = "", optimaPassword = "", optimaDatabase, optimaPath = "";
        public static string SQLServerName, SQLUserID, SQLPassword, SQLDatabase, SQLDatabaseConfiguration;
        public static bool SQLTrustedConnection;
        public static bool Modul_KBP, Modul_KB, Modul_MAG_HANDEL, Modul_HAP, Modul_FA;
        public static string recivedFolder, recivedProcessingFolder, recivedLoadedFolder, recivedBadFolder, PrintPDFTempFolder;
        public static string attributeName_PlikXML, AtrSourceName, SalesOrderWarehouseCode, SalesOrder_CustomerGroup;
        public static bool NetPrices, AcceptRO, AcceptInvoice, AddSalesOrder_CreateArticle, UpdateDefaultPriceOnCustomer;
        public static double AddSalesOrder_DefVatAmount;
        public static bool SalesOrder_AddCustomerToGroup, SalesOrder_AddCustomerToGroupWhenNew, SearchCustomerByNIP, SetPodmiotGospodarczyByNIP;
        public static bool SetTransactionTypeByVatNumber, UseOssProcedure, UseDefaultArticleVatRateForExport, NotModifyDataOnCustomer;
        public static bool SetSalesOrderPayment_ConfirmRO, DefaultPrint;
        public static int? DefaultDetalPriceTypeId, DefaultNotDetalPriceTypeId, DefaultPrintIdFS, DefaultPrintIdPA, DefaultPrintIdWZ;

        private static string _configFileName;

        /// <summary>
        /// Setting an existing file loads the settings again from that file.
        /// </summary>
        public static string configFileName
        {
            get { return _configFileName; }
            set
            {
                // The path is kept even when no such file exists; it then takes effect only at the
                // next explicit loadSettings call.
                _configFileName = value;
                if (File.Exists(value))
                    loadSettings();
            }
        }

        /// <summary>
        /// Fills every field from appSettings under its own name (the program's config, or configFileName
        /// when set); a key that is missing leaves the field as it is, an empty one clears a nullable.
        /// </summary>
        public static void loadSettings()
        {
            Func<string, string> get;
            if (_configFileName == null)
                get = key => ConfigurationManager.AppSettings[key];
            else
            {
                var appSettings = ConfigurationManager.OpenMappedExeConfiguration(new ExeConfigurationFileMap { ExeConfigFilename = _configFileName }, ConfigurationUserLevel.None).AppSettings.Settings;
                // A missing key gives null here, as it does from the AppSettings indexer, so both
                // sources feed the same skip rule below.
                get = key => appSettings[key]?.Value;
            }

            // Only public static fields are read, so the private backing field and the
            // configFileName property are never set from config.
            foreach (FieldInfo field in typeof(Settings).GetFields(BindingFlags.Public | BindingFlags.Static))
            {
                string value = get(field.Name);
                if (value == null)
                    continue;
                Type type = Nullable.GetUnderlyingType(field.FieldType) ?? field.FieldType;
                // Values are trimmed and parsed with the invariant culture, so "0.23" gives 0.23
                // on any machine and " 12 " for DefaultPrintIdFS gives 12. A blank value gives
                // null for a non-string type, while a string field keeps the empty text. An
                // unconvertible value throws, which stops the loop with later fields unchanged and
                // no folders created.
                field.SetValue(null, value.Trim() == "" && type != typeof(string) ? null : Convert.ChangeType(value.Trim(), type, CultureInfo.InvariantCulture));
            }

            foreach (string folder in new[] { recivedFolder, recivedProcessingFolder, recivedLoadedFolder, recivedBadFolder, PrintPDFTempFolder })
            {
                if (!string.IsNullOrWhiteSpace(folder))
                    Directory.CreateDirectory(folder);
            }
        }
    }
}
