// Part of the SQL Server stand-in: rewrites the T-SQL forms the program sends into SQLite's dialect
// (TOP, isnull, getdate, convert/cast with their styles, dateadd, Scope_Identity, + on strings,
// [names], dbo., positional inserts that skip the identity column, CREATE TABLE types).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServer
{
    /// <summary>
    /// Lex turns a T-SQL batch into tokens, Statements splits them at top-level semicolons, and
    /// Rewrite turns each statement into SQLite text. CREATE TABLE goes to its own column-type
    /// mapping; every other statement goes through Rewriter, which recurses into parentheses and
    /// maps functions, TOP, string concatenation and literals.
    /// </summary>
    public enum Kind { Space, Word, Str, Num, Sym, Name, Var }

    public class Token
    {
        public Kind Kind;
        public string Text;
        public Token(Kind kind, string text) { Kind = kind; Text = text; }
        public bool Is(string text) { return (Kind == Kind.Word || Kind == Kind.Sym) && string.Equals(Text, text, StringComparison.OrdinalIgnoreCase); }
        public string Identifier { get { return Kind == Kind.Name ? Text.Substring(1, Text.Length - 2).Replace("\"\"", "\"") : Text; } }
    }

    public static class TSql
    {
        const string Now = "(strftime('%Y-%m-%d %H:%M:%f','now','localtime'))";
        static readonly Regex DateLiteral = new Regex(@"^(\d{1,2}[/-]\d{1,2}[/-]\d{4}(\s+\d{1,2}:\d{2}(:\d{2}(\.\d+)?)?\s*([AaPp][Mm])?)?|\d{4}-\d{1,2}-\d{1,2}([ T]\d{1,2}:\d{2}(:\d{2}(\.\d+)?)?)?)$");
        static readonly string[] CharTypes = { "char", "varchar", "nchar", "nvarchar", "text", "ntext" };

        public static List<Token> Lex(string sql)
        {
            List<Token> tokens = new List<Token>();
            int i = 0;
            while (i < sql.Length)
            {
                char c = sql[i];
                int start = i;
                if (char.IsWhiteSpace(c))
                {
                    while (i < sql.Length && char.IsWhiteSpace(sql[i])) i++;
                    tokens.Add(new Token(Kind.Space, " "));
                }
                else if (c == '-' && i + 1 < sql.Length && sql[i + 1] == '-')
                {
                    while (i < sql.Length && sql[i] != '\n') i++;
                    tokens.Add(new Token(Kind.Space, " "));
                }
                else if (c == '/' && i + 1 < sql.Length && sql[i + 1] == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    // An unclosed block comment swallows the rest of the batch here, whereas SQL
                    // Server stops with a missing end comment mark error.
                    i = end < 0 ? sql.Length : end + 2;
                    tokens.Add(new Token(Kind.Space, " "));
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < sql.Length && sql[i + 1] == '\''))
                {
                    if (c != '\'') start = ++i;
                    i++;
                    while (i < sql.Length && (sql[i] != '\'' || (i + 1 < sql.Length && sql[i + 1] == '\'' && i++ >= 0))) i++;
                    i++;
                    // An unclosed quotation mark leaves the string running to the end of the
                    // batch, whereas SQL Server rejects the batch.
                    tokens.Add(new Token(Kind.Str, sql.Substring(start, Math.Min(i, sql.Length) - start)));
                }
                else if (c == '[' || c == '"')
                {
                    char close = c == '[' ? ']' : '"';
                    StringBuilder name = new StringBuilder();
                    i++;
                    while (i < sql.Length && (sql[i] != close || (i + 1 < sql.Length && sql[i + 1] == close && i++ >= 0))) name.Append(sql[i++]);
                    i++;
                    tokens.Add(new Token(Kind.Name, "\"" + name.ToString().Replace("\"", "\"\"") + "\""));
                }
                else if (char.IsDigit(c) || (c == '.' && i + 1 < sql.Length && char.IsDigit(sql[i + 1])))
                {
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '.')) i++;
                    tokens.Add(new Token(Kind.Num, sql.Substring(start, i - start)));
                }
                else if (char.IsLetter(c) || c == '_' || c == '#' || c == '@')
                {
                    i++;
                    while (i < sql.Length && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '#' || sql[i] == '$' || sql[i] == '@')) i++;
                    tokens.Add(new Token(c == '@' ? Kind.Var : Kind.Word, sql.Substring(start, i - start)));
                }
                else
                {
                    string two = i + 1 < sql.Length ? sql.Substring(i, 2) : "";
                    i += two == "!=" || two == "<>" || two == "<=" || two == ">=" || two == "||" ? 2 : 1;
                    tokens.Add(new Token(Kind.Sym, sql.Substring(start, i - start)));
                }
            }
            return tokens;
        }

        /// <summary>The batch's statements, split at semicolons outside parentheses.</summary>
        public static List<List<Token>> Statements(string batch)
        {
            List<List<Token>> statements = new List<List<Token>>();
            List<Token> current = new List<Token>();
            int depth = 0;
            foreach (Token token in Lex(batch))
            {
                if (token.Is("(")) depth++;
                if (token.Is(")")) depth--;
                if (depth == 0 && token.Is(";"))
                {
                    statements.Add(current);
                    current = new List<Token>();
                }
                else current.Add(token);
            }
            statements.Add(current);
            return statements.Where(s => s.Any(t => t.Kind != Kind.Space)).ToList();
        }

        public static List<Token> Words(List<Token> tokens)
        {
            return tokens.Where(t => t.Kind != Kind.Space).ToList();
        }

        public static string Rewrite(List<Token> statement, Catalog catalog)
        {
            List<Token> words = Words(statement);
            if (words.Count > 2 && words[0].Is("create") && words[1].Is("table"))
                return CreateTable(words);
            if (words.Count > 1 && words[0].Is("delete") && !words[1].Is("from"))
                statement.Insert(statement.IndexOf(words[0]) + 1, new Token(Kind.Word, " from"));
            if (words.Count > 2 && words[0].Is("insert"))
            {
                int table = words[1].Is("into") ? 2 : 1;
                if (table == 1) statement.Insert(statement.IndexOf(words[0]) + 1, new Token(Kind.Word, " into"));
                if (words.Count > table + 1 && words[table + 1].Is("values"))
                {
                    // A positional insert names no columns: SQL Server fills the columns after the
                    // identity, so name them for SQLite.
                    List<string> columns = catalog.InsertableColumns(words[table].Identifier);
                    if (columns != null)
                        statement.Insert(statement.IndexOf(words[table]) + 1, new Token(Kind.Word, " (\"" + string.Join("\",\"", columns) + "\") "));
                }
            }
            return new Rewriter(statement).Range(0, statement.Count);
        }

        static string CreateTable(List<Token> words)
        {
            int open = words.FindIndex(t => t.Is("("));
            StringBuilder sql = new StringBuilder("CREATE TABLE " + string.Join("", words.Take(open).Skip(2).Select(t => t.Text)) + " (");
            List<List<Token>> definitions = Split(words, open + 1, Match(words, open));
            for (int d = 0; d < definitions.Count; d++)
            {
                List<Token> definition = definitions[d];
                if (d > 0) sql.Append(", ");
                string type = definition.Count > 1 ? definition[1].Text.ToLowerInvariant() : "";
                // An IDENTITY column becomes the table's INTEGER PRIMARY KEY whatever its declared
                // type, and any seed and increment are ignored. SQL Server honours IDENTITY(seed,
                // increment) and does not make the column a key.
                if (definition[0].Is("primary") || definition[0].Is("constraint") || definition[0].Is("unique"))
                    sql.Append(string.Join(" ", definition.Select(t => t.Text)));
                else if (definition.Any(t => t.Is("identity")))
                    sql.Append(definition[0].Text + " INTEGER PRIMARY KEY AUTOINCREMENT");
                else
                {
                    int rest = 2;
                    string size = "";
                    if (definition.Count > 2 && definition[2].Is("("))
                    {
                        rest = Match(definition, 2) + 1;
                        size = string.Join("", definition.Skip(2).Take(rest - 2).Select(t => t.Text));
                        if (size.ToLowerInvariant() == "(max)") size = "";
                    }
                    List<Token> constraints = Spaced(definition.Skip(rest));
                    sql.Append(definition[0].Text + " t_" + type + size + " " + new Rewriter(constraints).Range(0, constraints.Count));
                    if (CharTypes.Contains(type)) sql.Append(" COLLATE NOCASE");
                }
            }
            return sql.Append(")").ToString();
        }

        static List<Token> Spaced(IEnumerable<Token> words)
        {
            List<Token> tokens = new List<Token>();
            foreach (Token word in words) { tokens.Add(word); tokens.Add(new Token(Kind.Space, " ")); }
            return tokens;
        }

        /// <summary>The index of the parenthesis that closes the one at open.</summary>
        public static int Match(List<Token> tokens, int open)
        {
            int depth = 0;
            for (int i = open; i < tokens.Count; i++)
            {
                if (tokens[i].Is("(")) depth++;
                if (tokens[i].Is(")") && --depth == 0) return i;
            }
            throw new FormatException("Incorrect syntax: missing ')'.");
        }

        /// <summary>The tokens between from and to, split at commas outside parentheses.</summary>
        public static List<List<Token>> Split(List<Token> tokens, int from, int to)
        {
            List<List<Token>> parts = new List<List<Token>> { new List<Token>() };
            for (int i = from; i < to; i++)
            {
                if (tokens[i].Is("("))
                {
                    int close = Match(tokens, i);
                    parts[parts.Count - 1].AddRange(tokens.Skip(i).Take(close - i + 1));
                    i = close;
                }
                else if (tokens[i].Is(",")) parts.Add(new List<Token>());
                else parts[parts.Count - 1].Add(tokens[i]);
            }
            return parts;
        }

        class Rewriter
        {
            readonly List<Token> t;
            public Rewriter(List<Token> tokens) { t = tokens; }

            int Next(int i, int to)
            {
                for (i++; i < to; i++) if (t[i].Kind != Kind.Space) return i;
                return to;
            }

            int Previous(int i)
            {
                for (i--; i >= 0; i--) if (t[i].Kind != Kind.Space) return i;
                return -1;
            }

            public string Range(int from, int to)
            {
                StringBuilder sql = new StringBuilder();
                string limit = null;
                // Inside this loop, + becomes || only when a string literal stands next to it. Two
                // character columns joined with + therefore stay an addition in SQLite, whereas
                // SQL Server concatenates them.
                for (int i = from; i < to; i++)
                {
                    Token token = t[i];
                    int next = Next(i, to);
                    if (token.Is("("))
                    {
                        int close = Match(t, i);
                        sql.Append("(" + Range(i + 1, close) + ")");
                        i = close;
                    }
                    else if (token.Kind == Kind.Word && next < to && t[next].Is("(") && Function(token.Text.ToLowerInvariant(), next, sql))
                        i = Match(t, next);
                    else if (token.Is("dbo") && next < to && t[next].Is("."))
                        i = next;
                    else if (token.Is("top") && Previous(i) >= 0 && (t[Previous(i)].Is("select") || t[Previous(i)].Is("distinct")))
                    {
                        // TOP n becomes LIMIT n at the end of this select.
                        int count = next;
                        if (t[count].Is("(")) { limit = Range(count + 1, Match(t, count)); i = Match(t, count); }
                        else { limit = t[count].Text; i = count; }
                    }
                    else if (token.Is("+") && ((next < to && t[next].Kind == Kind.Str) || (Previous(i) >= 0 && t[Previous(i)].Kind == Kind.Str)))
                        sql.Append("||");
                    else if (token.Kind == Kind.Str)
                        sql.Append(Literal(token.Text));
                    else
                        sql.Append(token.Text);
                }
                if (limit != null) sql.Append(" LIMIT " + limit);
                return sql.ToString();
            }

            bool Function(string name, int open, StringBuilder sql)
            {
                int close = Match(t, open);
                List<List<Token>> args = Split(t, open + 1, close);
                switch (name)
                {
                    case "isnull": sql.Append("ifnull(" + Range(open + 1, close) + ")"); return true;
                    case "getdate": sql.Append(Now); return true;
                    case "scope_identity": sql.Append("last_insert_rowid()"); return true;
                    case "dateadd":
                        sql.Append("tds_dateadd('" + Words(args[0])[0].Text.ToLowerInvariant() + "'," + Expression(args[1]) + "," + Expression(args[2]) + ")");
                        return true;
                    case "convert":
                        sql.Append(Convert(Words(args[0]), Expression(args[1]), args.Count > 2 ? Expression(args[2]) : null));
                        return true;
                    case "cast":
                        int asWord = t.FindLastIndex(close, close - open, x => x.Is("as"));
                        sql.Append(Convert(Words(t.GetRange(asWord + 1, close - asWord - 1)), Range(open + 1, asWord), null));
                        return true;
                    default:
                        return false;
                }
            }

            static string Expression(List<Token> tokens)
            {
                return new Rewriter(tokens).Range(0, tokens.Count);
            }

            static string Convert(List<Token> type, string expression, string style)
            {
                switch (type[0].Text.ToLowerInvariant())
                {
                    case "datetime": case "date": case "smalldatetime": case "datetime2":
                        return "tds_datetime(" + expression + ")";
                    case "int": case "bigint": case "smallint": case "tinyint": case "bit":
                        // A nonzero value converted to bit keeps its value here, whereas SQL
                        // Server gives 1.
                        return "CAST(" + expression + " AS INTEGER)";
                    case "money": case "smallmoney": case "float": case "real":
                        return "CAST(" + expression + " AS REAL)";
                    case "decimal": case "numeric":
                        string scale = type.Count > 4 ? type[4].Text : "0";
                        return "round(CAST(" + expression + " AS REAL)," + scale + ")";
                    default:
                        // A declared length such as varchar(3) is dropped, so the value is not cut
                        // short the way SQL Server would cut it.
                        return style == null ? "CAST(" + expression + " AS TEXT)" : "tds_format(" + expression + "," + style + ")";
                }
            }

            /// <summary>Date literals in any of the program's formats become the stored form;
            /// 'true' and 'false' become the bit values.</summary>
            static string Literal(string text)
            {
                string value = text.Substring(1, text.Length - 2);
                // 'true' and 'false' become 1 and 0 in every context. SQL Server turns them into
                // bit values only when converting to bit and otherwise keeps them as text.
                if (value.Equals("true", StringComparison.OrdinalIgnoreCase)) return "1";
                if (value.Equals("false", StringComparison.OrdinalIgnoreCase)) return "0";
                DateTime date;
                if (DateLiteral.IsMatch(value.Trim()) && Catalog.TryParseDate(value, out date)) return "'" + Catalog.FormatDate(date) + "'";
                return text;
            }
        }
    }
}
