// Part of the SQL Server stand-in: one database (catalog) kept as an SQLite file, reached through
// Mono.Data.Sqlite. Runs rewritten statements, types result columns from the declared column types
// (or from the values, for expressions), and provides the server's own functions and procedures:
// dbo.FormatNDC, dbo.FormatPhoneNumber, RXP_BackupDatabase_Mannual and GetODBPriceUpdate.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mono.Data.Sqlite;

namespace SqlServer
{
    public enum ColumnType { String, Int, BigInt, Bit, Float, DateTime }

    public class Column
    {
        public string Name;
        public ColumnType Type;
    }

    public class Result
    {
        public List<Column> Columns;
        public List<object[]> Rows = new List<object[]>();
        public long Count;
    }

    public class Catalog : IDisposable
    {
        public static string Folder;
        static readonly CultureInfo UsEnglish = new CultureInfo("en-US");
        static readonly string[] DateFormats = { "yyyy-MM-dd HH:mm:ss.fff", "yyyy-MM-dd HH:mm:ss", "yyyy-M-d", "yyyy-M-d H:mm", "yyyyMMdd", "yyyy-MM-ddTHH:mm:ss", "M/d/yyyy", "M-d-yyyy", "M/d/yyyy H:mm:ss", "M/d/yyyy h:mm:ss tt", "M/d/yyyy h:mm tt" };
        static readonly Regex StoredDate = new Regex(@"^\d{4}-\d{2}-\d{2} \d{2}:\d{2}:\d{2}\.\d{3}$");

        readonly string name;
        readonly SqliteConnection connection;
        Dictionary<string, Dictionary<string, string>> tables;

        Catalog(string name, SqliteConnection connection)
        {
            this.name = name;
            this.connection = connection;
        }

        public static Catalog Open(string name, bool create)
        {
            string file = Path.Combine(Folder, name + ".db");
            if (!create && !File.Exists(file)) throw new FileNotFoundException(file);
            SqliteConnection connection = new SqliteConnection("Data Source=" + file);
            connection.Open();
            using (SqliteCommand command = new SqliteCommand("PRAGMA busy_timeout = 10000", connection)) command.ExecuteNonQuery();
            return new Catalog(name, connection);
        }

        public void Dispose()
        {
            connection.Dispose();
        }

        public List<Result> Execute(string batch, Dictionary<string, object> parameters)
        {
            List<Result> results = new List<Result>();
            Execute(batch, parameters, results);
            return results;
        }

        public void Execute(string batch, Dictionary<string, object> parameters, List<Result> results)
        {
            foreach (List<Token> statement in TSql.Statements(batch))
            {
                if (Procedure(statement, parameters, results)) continue;
                string sql = TSql.Rewrite(statement, this);
                using (SqliteCommand command = new SqliteCommand(sql, connection))
                {
                    if (parameters != null)
                        foreach (KeyValuePair<string, object> parameter in parameters)
                            if (sql.IndexOf(parameter.Key, StringComparison.OrdinalIgnoreCase) >= 0)
                                command.Parameters.AddWithValue(parameter.Key, parameter.Value ?? DBNull.Value);
                    using (SqliteDataReader reader = command.ExecuteReader())
                    {
                        if (reader.FieldCount > 0) results.Add(Read(reader, statement));
                        else results.Add(new Result { Count = Math.Max(0, reader.RecordsAffected) });
                    }
                }
                Token verb = TSql.Words(statement)[0];
                if (verb.Is("create") || verb.Is("alter") || verb.Is("drop")) tables = null;
            }
        }

        /// <summary>Stored procedures, called with EXEC or as the first words of a batch.</summary>
        bool Procedure(List<Token> statement, Dictionary<string, object> parameters, List<Result> results)
        {
            List<Token> words = TSql.Words(statement);
            int at = words[0].Is("exec") || words[0].Is("execute") ? 1 : 0;
            if (words.Count > at + 2 && words[at].Is("dbo") && words[at + 1].Is(".")) at += 2;
            string procedure = words.Count > at ? words[at].Identifier.ToLowerInvariant() : "";
            List<object> args = words.Skip(at + 1).Where(w => !w.Is(",")).Select(w => w.Kind == Kind.Var ? parameters[w.Text] : (object)w.Text.Trim('\'').Replace("''", "'")).ToList();
            if (procedure == "rxp_backupdatabase_mannual")
            {
                // The caller copies <column 0>\<column 1>, so the copy is made under that very name,
                // <catalog>.bak, replacing the last one as a backup to the same file WITH INIT does.
                string file = name + ".bak";
                // SQL Server's BACKUP writes its own backup format, but here the .bak file is a
                // plain SQLite copy of the catalog made by VACUUM INTO in the data folder, so it
                // opens as an SQLite database and not as a SQL Server backup.
                File.Delete(Folder + "\\" + file);
                using (SqliteCommand command = new SqliteCommand("VACUUM INTO @file", connection))
                {
                    command.Parameters.AddWithValue("@file", Folder + "\\" + file);
                    command.ExecuteNonQuery();
                }
                Result result = new Result { Columns = new List<Column> { new Column { Name = "DataSourcePath" }, new Column { Name = "BackupFileName" }, new Column { Name = "Iscopy", Type = ColumnType.Int } }, Count = 1 };
                result.Rows.Add(new object[] { Folder, file, 1L });
                results.Add(result);
                return true;
            }
            if (procedure == "getodbpriceupdate")
            {
                // The central prices changed since that pharmacy's last ODB update.
                Execute("select d.NDC, d.AWP from ODB_DrugPrice d where d.UpdatedDate > isnull((select p.LastUpdateDate from ODB_PriceUpdate_Pharmacy p where p.NCPDP = @ncpdp), '1900-01-01') order by d.NDC",
                    new Dictionary<string, object> { { "@ncpdp", args[0] } }, results);
                return true;
            }
            if (at == 1) throw new InvalidOperationException("Could not find stored procedure '" + words[1].Text + "'.");
            return false;
        }

        /// <summary>The columns a positional insert fills: all but the identity, when there is one.</summary>
        public List<string> InsertableColumns(string table)
        {
            Dictionary<string, string> columns;
            if (!Tables().TryGetValue(table.ToLowerInvariant(), out columns) || !columns.ContainsValue("identity")) return null;
            return columns.Where(c => c.Value != "identity").Select(c => c.Key).ToList();
        }

        Dictionary<string, Dictionary<string, string>> Tables()
        {
            if (tables != null) return tables;
            tables = new Dictionary<string, Dictionary<string, string>>();
            List<string> names = new List<string>();
            using (SqliteCommand command = new SqliteCommand("select name from sqlite_master where type in ('table','view')", connection))
            using (SqliteDataReader reader = command.ExecuteReader())
                while (reader.Read()) names.Add(reader.GetString(0));
            foreach (string table in names)
            {
                Dictionary<string, string> columns = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                using (SqliteCommand command = new SqliteCommand("PRAGMA table_info(\"" + table + "\")", connection))
                using (SqliteDataReader reader = command.ExecuteReader())
                    while (reader.Read())
                    {
                        string type = reader.GetValue(2).ToString();
                        columns[reader.GetString(1)] = type == "INTEGER" && Convert.ToInt64(reader.GetValue(5)) == 1 ? "identity" : BaseType(type);
                    }
                tables[table.ToLowerInvariant()] = columns;
            }
            return tables;
        }

        static string BaseType(string declared)
        {
            string type = declared.StartsWith("t_", StringComparison.OrdinalIgnoreCase) ? declared.Substring(2) : declared;
            int size = type.IndexOf('(');
            return (size < 0 ? type : type.Substring(0, size)).Trim().ToLowerInvariant();
        }

        Result Read(SqliteDataReader reader, List<Token> statement)
        {
            Result result = new Result { Columns = new List<Column>() };
            while (reader.Read())
            {
                object[] row = new object[reader.FieldCount];
                for (int i = 0; i < row.Length; i++) row[i] = reader.IsDBNull(i) ? null : reader.GetValue(i);
                result.Rows.Add(row);
            }
            result.Count = result.Rows.Count;
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string column = reader.GetName(i);
                string declared = BaseType(reader.GetDataTypeName(i) ?? "");
                if (declared == "") declared = Declared(column, statement);
                ColumnType type = declared != null ? TypeOf(declared) : Infer(result.Rows, i);
                foreach (object[] row in result.Rows)
                {
                    row[i] = ToType(row[i], type);
                    // If any row falls outside the int range, this stub switches the whole column
                    // to bigint. SQL Server keeps an int column int and raises an arithmetic
                    // overflow error for such a value.
                    if (type == ColumnType.Int && row[i] != null && ((long)row[i] > int.MaxValue || (long)row[i] < int.MinValue)) type = ColumnType.BigInt;
                }
                // SQLite names an unnamed expression by its text; SQL Server leaves it unnamed.
                result.Columns.Add(new Column { Name = column.Contains("(") ? "" : column, Type = type });
            }
            return result;
        }

        /// <summary>isnull(col, default) [as] col keeps the column's type, as in SQL Server: the
        /// declared type of a column of that name in the tables the statement names.</summary>
        string Declared(string column, List<Token> statement)
        {
            string text = string.Join("", statement.Select(t => t.Kind == Kind.Name ? t.Identifier : t.Text));
            string name = Regex.Escape(column);
            if (!Regex.IsMatch(text, @"isnull\s*\(\s*(\w+\.)?" + name + @"\s*,[^()]*\)\s*(as\s+)?'?" + name + @"\b", RegexOptions.IgnoreCase)) return null;
            foreach (Token word in TSql.Words(statement))
            {
                Dictionary<string, string> columns;
                string type;
                if (Tables().TryGetValue(word.Identifier.ToLowerInvariant(), out columns) && columns.TryGetValue(column, out type)) return type;
            }
            return null;
        }

        static ColumnType TypeOf(string declared)
        {
            switch (declared)
            {
                case "int": case "integer": case "smallint": case "tinyint": case "identity": return ColumnType.Int;
                case "bigint": return ColumnType.BigInt;
                case "bit": return ColumnType.Bit;
                case "float": case "real": case "money": case "smallmoney": case "decimal": case "numeric": return ColumnType.Float;
                case "datetime": case "date": case "smalldatetime": case "datetime2": return ColumnType.DateTime;
                default: return ColumnType.String;
            }
        }

        static ColumnType Infer(List<object[]> rows, int i)
        {
            List<object> values = rows.Select(r => r[i]).Where(v => v != null).ToList();
            if (values.Count == 0) return ColumnType.String;
            if (values.All(v => v is string && StoredDate.IsMatch((string)v))) return ColumnType.DateTime;
            if (values.Any(v => v is string || v is byte[])) return ColumnType.String;
            return values.Any(v => v is double) ? ColumnType.Float : ColumnType.Int;
        }

        static object ToType(object value, ColumnType type)
        {
            if (value == null) return null;
            string text = value is byte[] ? Convert.ToBase64String((byte[])value) : Convert.ToString(value, CultureInfo.InvariantCulture);
            double number;
            DateTime date;
            switch (type)
            {
                case ColumnType.Int:
                case ColumnType.BigInt:
                    if (value is long) return value;
                    // A numeric string with a fraction, such as '2.7', is truncated to 2 here. SQL
                    // Server refuses to convert a varchar like that to int and raises a conversion
                    // error.
                    if (double.TryParse(text.Trim() == "" ? "0" : text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return (long)number;
                    break;
                case ColumnType.Float:
                    if (double.TryParse(text.Trim() == "" ? "0" : text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number;
                    break;
                case ColumnType.Bit:
                    if (text.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
                    if (text.Equals("false", StringComparison.OrdinalIgnoreCase) || text.Trim() == "") return false;
                    if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number)) return number != 0;
                    break;
                case ColumnType.DateTime:
                    if (text.Trim() == "") return new DateTime(1900, 1, 1);
                    if (TryParseDate(text, out date)) return date;
                    break;
                default:
                    return text;
            }
            throw new FormatException("Conversion failed when converting the value '" + text + "' to data type " + type.ToString().ToLowerInvariant() + ".");
        }

        public static bool TryParseDate(string text, out DateTime date)
        {
            return DateTime.TryParseExact(text.Trim(), DateFormats, UsEnglish, DateTimeStyles.AllowWhiteSpaces, out date)
                || DateTime.TryParse(text, UsEnglish, DateTimeStyles.AllowWhiteSpaces, out date);
        }

        /// <summary>The form dates are stored in: sortable, and what getdate() gives.</summary>
        public static string FormatDate(DateTime date)
        {
            // Milliseconds are kept exactly as given, for example .001, whereas a SQL Server
            // datetime rounds to 1/300 of a second and would hold .000, .003 or .007 instead.
            return date.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture);
        }

        static DateTime? DateArgument(object value)
        {
            if (value == null || value is DBNull) return null;
            string text = Convert.ToString(value, CultureInfo.InvariantCulture);
            DateTime date;
            if (text.Trim() == "") return new DateTime(1900, 1, 1);
            if (TryParseDate(text, out date)) return date;
            throw new FormatException("Conversion failed when converting date and/or time from character string.");
        }

        public static void RegisterFunctions()
        {
            foreach (Type function in typeof(Catalog).Assembly.GetTypes().Where(t => t.IsSubclassOf(typeof(SqliteFunction))))
                SqliteFunction.RegisterFunction(function);
        }

        [SqliteFunction(Name = "tds_datetime", Arguments = 1, FuncType = FunctionType.Scalar)]
        public class DateTimeFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                DateTime? date = DateArgument(args[0]);
                return date.HasValue ? FormatDate(date.Value) : null;
            }
        }

        /// <summary>convert(varchar, x, style): styles 101 (mm/dd/yyyy) and 112 (yyyymmdd) on
        /// dates; other values are returned as they are.</summary>
        [SqliteFunction(Name = "tds_format", Arguments = 2, FuncType = FunctionType.Scalar)]
        public class FormatFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[0] is DBNull) return null;
                string text = Convert.ToString(args[0], CultureInfo.InvariantCulture);
                DateTime date;
                // Only string input is restyled, and only styles 101 and 112 are applied. SQL
                // Server also applies the style to datetime values and knows many more styles (103
                // gives dd/mm/yyyy), which this stub returns as unchanged text.
                if (!(args[0] is string) || !TryParseDate(text, out date)) return text;
                switch (Convert.ToInt32(args[1]))
                {
                    case 101: return date.ToString("MM/dd/yyyy", CultureInfo.InvariantCulture);
                    case 112: return date.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
                    default: return text;
                }
            }
        }

        [SqliteFunction(Name = "tds_dateadd", Arguments = 3, FuncType = FunctionType.Scalar)]
        public class DateAddFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                DateTime? date = DateArgument(args[2]);
                if (!date.HasValue || args[1] is DBNull) return null;
                int n = Convert.ToInt32(args[1], CultureInfo.InvariantCulture);
                switch ((string)args[0])
                {
                    case "year": case "yy": case "yyyy": return FormatDate(date.Value.AddYears(n));
                    case "month": case "mm": case "m": return FormatDate(date.Value.AddMonths(n));
                    case "day": case "dd": case "d": return FormatDate(date.Value.AddDays(n));
                    case "hour": case "hh": return FormatDate(date.Value.AddHours(n));
                    case "minute": case "mi": case "n": return FormatDate(date.Value.AddMinutes(n));
                    // Any other datepart, such as week or quarter, adds seconds here. SQL Server
                    // adds the named unit for wk or qq and rejects a datepart it does not know.
                    default: return FormatDate(date.Value.AddSeconds(n));
                }
            }
        }

        [SqliteFunction(Name = "day", Arguments = 1, FuncType = FunctionType.Scalar)]
        public class DayFunction : SqliteFunction
        {
            public override object Invoke(object[] args) { DateTime? date = DateArgument(args[0]); return date.HasValue ? (object)(long)date.Value.Day : null; }
        }

        [SqliteFunction(Name = "month", Arguments = 1, FuncType = FunctionType.Scalar)]
        public class MonthFunction : SqliteFunction
        {
            public override object Invoke(object[] args) { DateTime? date = DateArgument(args[0]); return date.HasValue ? (object)(long)date.Value.Month : null; }
        }

        /// <summary>dbo.FormatNDC: an 11-digit NDC as 5-4-2; anything else as it is.</summary>
        [SqliteFunction(Name = "FormatNDC", Arguments = 1, FuncType = FunctionType.Scalar)]
        public class FormatNdcFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[0] is DBNull) return null;
                string digits = Convert.ToString(args[0], CultureInfo.InvariantCulture).Replace("-", "").Trim();
                return digits.Length == 11 ? digits.Substring(0, 5) + "-" + digits.Substring(5, 4) + "-" + digits.Substring(9) : Convert.ToString(args[0], CultureInfo.InvariantCulture);
            }
        }

        /// <summary>dbo.FormatPhoneNumber: 10 digits as (999) 999-9999; anything else as it is.</summary>
        [SqliteFunction(Name = "FormatPhoneNumber", Arguments = 1, FuncType = FunctionType.Scalar)]
        public class FormatPhoneNumberFunction : SqliteFunction
        {
            public override object Invoke(object[] args)
            {
                if (args[0] is DBNull) return null;
                string text = Convert.ToString(args[0], CultureInfo.InvariantCulture);
                string digits = new string(text.Where(char.IsDigit).ToArray());
                return digits.Length == 10 ? "(" + digits.Substring(0, 3) + ") " + digits.Substring(3, 3) + "-" + digits.Substring(6) : text;
            }
        }
    }
}
