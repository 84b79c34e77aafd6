// Stand-in for the ERP's company database: a SQLite file <company>.db in the working folder, laid
// from optima.sql when it is missing, its tables attached under the schema name cdn.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using Mono.Data.Sqlite;

namespace FuturitiOptimaConnect
{
    internal class CompanyDb : IDisposable
    {
        private readonly SqliteConnection connection;

        public CompanyDb(string company)
        {
            string file = Path.GetFullPath(company + ".db");
            if (!File.Exists(file))
            {
                string script;
                using (var stream = typeof(CompanyDb).Assembly.GetManifestResourceStream("optima.sql"))
                using (var reader = new StreamReader(stream))
                    script = reader.ReadToEnd();
                string newFile = file + ".new";
                File.Delete(newFile);
                using (var seed = new SqliteConnection("Data Source=" + newFile))
                {
                    seed.Open();
                    using (var command = seed.CreateCommand())
                    {
                        command.CommandText = script;
                        command.ExecuteNonQuery();
                    }
                }
                File.Move(newFile, file);
            }
            connection = new SqliteConnection("Data Source=:memory:");
            connection.Open();
            Exec("ATTACH DATABASE @p0 AS cdn", file);
        }

        private SqliteCommand Command(string sql, object[] args)
        {
            var command = connection.CreateCommand();
            command.CommandText = sql;
            for (int i = 0; i < args.Length; i++)
                command.Parameters.AddWithValue("@p" + i, args[i] is decimal d ? (double)d : args[i] ?? DBNull.Value);
            return command;
        }

        public int Exec(string sql, params object[] args)
        {
            using (var command = Command(sql, args))
                return command.ExecuteNonQuery();
        }

        /// <summary>Rows as read, typed by each column's declared type (INT gives Int32).</summary>
        public DataTable Query(string sql, params object[] args)
        {
            var table = new DataTable();
            using (var command = Command(sql, args))
            using (var reader = command.ExecuteReader())
            {
                for (int i = 0; i < reader.FieldCount; i++)
                    table.Columns.Add(table.Columns.Contains(reader.GetName(i)) ? reader.GetName(i) + i : reader.GetName(i), reader.GetFieldType(i));
                var values = new object[reader.FieldCount];
                while (reader.Read())
                {
                    reader.GetValues(values);
                    table.Rows.Add(values);
                }
            }
            return table;
        }

        public object Scalar(string sql, params object[] args)
        {
            using (var command = Command(sql, args))
            {
                object value = command.ExecuteScalar();
                return value == DBNull.Value ? null : value;
            }
        }

        public int? Id(string sql, params object[] args)
        {
            object value = Scalar(sql, args);
            return value == null ? (int?)null : Convert.ToInt32(value);
        }

        /// <summary>Inserts a row with the next id; columnsAndValues alternate name, value.</summary>
        public int Insert(string table, string idColumn, params object[] columnsAndValues)
        {
            int id = Convert.ToInt32(Scalar($"SELECT IFNULL(MAX({idColumn}), 0) + 1 FROM cdn.{table}"));
            var columns = new List<string> { idColumn };
            var values = new List<object> { id };
            for (int i = 0; i < columnsAndValues.Length; i += 2)
            {
                columns.Add((string)columnsAndValues[i]);
                values.Add(columnsAndValues[i + 1]);
            }
            Exec($"INSERT INTO cdn.{table} ({string.Join(", ", columns)}) VALUES ({string.Join(", ", values.Select((v, i) => "@p" + i))})", values.ToArray());
            return id;
        }

        public void Dispose()
        {
            connection.Dispose();
        }
    }
}
