// Stand-in for System.Data.SqlClient (SQL Server is not available here): the same class names, with only the
// members the site calls. Commands go to MariaDB through MySqlConnector after Tsql.Rewrite turns the T-SQL forms
// the site uses into MariaDB ones; values come back as SqlClient gives them (integers that fit as Int32).
// OBJECT_ID and COL_LENGTH are stored functions in src/Database/schema.sql.
#pragma warning disable CS0436
using System.Text.RegularExpressions;
using MySqlConnector;

namespace System.Data.SqlClient
{
    public class SqlConnection : IDisposable
    {
        internal readonly MySqlConnection Db;
        public SqlConnection(string connectionString) { Db = new MySqlConnection(connectionString); }
        public void Open() => Db.Open();
        public void Close() => Db.Close();
        public void Dispose() => Db.Dispose();
        public SqlTransaction BeginTransaction() => new SqlTransaction(Db.BeginTransaction());
    }

    public class SqlTransaction : IDisposable
    {
        internal readonly MySqlTransaction Tx;
        internal SqlTransaction(MySqlTransaction tx) { Tx = tx; }
        public void Commit() => Tx.Commit();
        public void Dispose() => Tx.Dispose();
    }

    public class SqlParameter
    {
        public string ParameterName { get; }
        public object Value { get; }
        public SqlParameter(string parameterName, object value) { ParameterName = parameterName; Value = value; }
    }

    public class SqlParameterCollection
    {
        readonly MySqlParameterCollection p;
        internal SqlParameterCollection(MySqlParameterCollection p) { this.p = p; }
        /// <summary>
        /// A null value is sent as DBNull here; the real AddWithValue keeps null, and SQL Server
        /// then rejects the command as missing that parameter. This also returns nothing where the
        /// library returns the new SqlParameter.
        /// </summary>
        public void AddWithValue(string parameterName, object value) => p.AddWithValue(parameterName, value ?? DBNull.Value);
        /// <summary>
        /// Copies each name and value; the real AddRange adds the SqlParameter objects themselves
        /// and throws when one already belongs to another command's collection, which this stub
        /// allows.
        /// </summary>
        public void AddRange(SqlParameter[] values) { foreach (var v in values) AddWithValue(v.ParameterName, v.Value); }
    }

    public class SqlCommand : IDisposable
    {
        internal readonly MySqlCommand Cmd;
        public SqlParameterCollection Parameters { get; }
        public SqlCommand(string cmdText, SqlConnection connection, SqlTransaction transaction = null)
        {
            Cmd = new MySqlCommand(Tsql.Rewrite(cmdText), connection.Db, transaction?.Tx);
            Parameters = new SqlParameterCollection(Cmd.Parameters);
        }
        public int ExecuteNonQuery() => Cmd.ExecuteNonQuery();
        public object ExecuteScalar() => Tsql.Value(Cmd.ExecuteScalar());
        public SqlDataReader ExecuteReader() => new SqlDataReader(Cmd.ExecuteReader());
        public void Dispose() => Cmd.Dispose();
    }

    public class SqlDataReader : IDisposable
    {
        readonly MySqlDataReader r;
        internal SqlDataReader(MySqlDataReader r) { this.r = r; }
        public bool HasRows => r.HasRows;
        public bool Read() => r.Read();
        public object this[string name] => Tsql.Value(r[name]);
        public void Close() => r.Close();
        public void Dispose() => r.Dispose();
    }

    public class SqlDataAdapter
    {
        readonly SqlCommand c;
        public SqlDataAdapter(SqlCommand selectCommand) { c = selectCommand; }
        /// <summary>
        /// Rows come through MySqlConnector's adapter without Tsql.Value, so a COUNT or other
        /// BIGINT column lands in the DataTable as Int64, where SQL Server's COUNT gives Int32.
        /// </summary>
        public int Fill(DataTable dataTable) => new MySqlDataAdapter(c.Cmd).Fill(dataTable);
    }

    static class Tsql
    {
        const RegexOptions I = RegexOptions.IgnoreCase, S = RegexOptions.IgnoreCase | RegexOptions.Singleline;

        // MariaDB gives COUNT(*) and LAST_INSERT_ID() as Int64/UInt64; SQL Server gives INT.
        internal static object Value(object v) =>
            v is long l && l >= int.MinValue && l <= int.MaxValue ? (int)l : v is ulong u && u <= int.MaxValue ? (object)(int)u : v;

        static string R(string s, string pattern, string replacement, RegexOptions o = I) => Regex.Replace(s, pattern, replacement, o);

        internal static string Rewrite(string s)
        {
            s = R(s, @"\bdbo\.", "");
            s = R(s, @"\bGETDATE\(\)", "NOW(6)");
            s = R(s, @"\bSYSDATETIME\(\)", "NOW(6)");
            s = R(s, @"\bGETUTCDATE\(\)", "UTC_TIMESTAMP()");
            // SQL Server's NEWID() yields a uniqueidentifier, while RAND() yields a number, so the
            // two agree only when the value orders rows at random, not when it is stored or
            // compared as an id.
            s = R(s, @"\bNEWID\(\)", "RAND()");
            s = R(s, @"\bDATEADD\(", "TIMESTAMPADD(");
            s = R(s, @"\bISNULL\(", "IFNULL(");
            s = R(s, @"\bSCOPE_IDENTITY\(\)", "LAST_INSERT_ID()");
            s = R(s, @"\bAS\s+INT\)", "AS SIGNED)");
            s = R(s, @"\bIDENTITY\s*\(\s*1\s*,\s*1\s*\)", "AUTO_INCREMENT");
            s = R(s, @"\bBIT\b", "TINYINT(1)", RegexOptions.None);
            s = R(s, @"\bCONSTRAINT\s+\w+\s+(?=DEFAULT\b)", "");
            // UPDATE M SET a=1 FROM T M JOIN ... WHERE  ->  UPDATE T M JOIN ... SET M.a=1 WHERE
            s = Regex.Replace(s, @"\bUPDATE\s+(\w+)\s+SET\s+((?:(?!\bWHERE\b)[^();])*?)\s+FROM\s+([^;]*?)\s+WHERE\b", m => "UPDATE " + m.Groups[3] + " SET "
                + Regex.Replace(m.Groups[2].Value, @"(^|,)\s*(\w+)\s*=", "$1" + m.Groups[1] + ".$2=") + " WHERE", S);
            // SELECT TOP n ...  ->  SELECT ... LIMIT n, placed before the ')' closing a subquery, a ';' or the end
            for (Match m; (m = Regex.Match(s, @"\bSELECT\s+TOP\s*\(?\s*(\d+)\s*\)?", I)).Success;)
            {
                int i = m.Index + m.Length;
                for (int d = 0; i < s.Length; i++)
                {
                    if (s[i] == '\'') { i = s.IndexOf('\'', i + 1); if (i < 0) { i = s.Length; break; } }
                    else if (s[i] == '(') d++;
                    else if (s[i] == ')' && d-- == 0 || s[i] == ';' && d == 0) break;
                }
                s = s.Substring(0, m.Index) + "SELECT " + s.Substring(m.Index + m.Length, i - m.Index - m.Length).TrimEnd()
                    + " LIMIT " + m.Groups[1].Value + s.Substring(i);
            }
            if (!Regex.IsMatch(s, @"^\s*(IF|DECLARE|BEGIN)\b", I | RegexOptions.Multiline)) return s;

            // A T-SQL batch with control flow becomes one compound statement: BEGIN NOT ATOMIC ... END
            s = R(s, @"\b(COMMIT|ROLLBACK)\s+TRAN(SACTION)?\b", "$1");
            s = R(s, @"\bBEGIN\s+TRAN(SACTION)?\b", "START TRANSACTION");
            s = R(s, @"\bBEGIN\s+TRY\b(.*?)\bEND\s+TRY\s*BEGIN\s+CATCH\b(.*?)\bEND\s+CATCH\s*;?",
                "BEGIN DECLARE EXIT HANDLER FOR SQLEXCEPTION BEGIN $2 END;$1END;", S);
            s = R(s, @"\bTHROW\s*;", "RESIGNAL;");
            foreach (Match d in Regex.Matches(s, @"\bDECLARE\s+@(\w+)", I)) s = R(s, "@" + d.Groups[1].Value + @"\b", "v_" + d.Groups[1].Value);
            s = R(s, @"\bDECLARE\s+(v_\w+)\s+([^;]+);", "DECLARE $1 $2 DEFAULT NULL;");
            s = R(s, @"\bSELECT\s+(v_\w+)\s*=\s*(.+?)\s+FROM\b", "SELECT $2 INTO $1 FROM", S);
            // IF cond stmt; [ELSE stmt;]  (a stmt may be BEGIN ... END)  ->  IF cond THEN stmt; [ELSE stmt;] END IF;
            int p = 0;
            var rx = new Regex(@"^\s*IF\s+(.+?)\s+(?=(BEGIN|UPDATE|INSERT|DELETE|ALTER|CREATE|SET|DROP)\b)", S | RegexOptions.Multiline);
            for (Match m; (m = rx.Match(s, p)).Success;)
            {
                int e = End(s, m.Index + m.Length);
                string body = Stmt(s.Substring(m.Index + m.Length, e - m.Index - m.Length)), rest = s.Substring(e);
                var el = Regex.Match(rest, @"^\s*ELSE\b", I);
                if (el.Success) { e = End(rest, el.Length); body += " ELSE " + Stmt(rest.Substring(el.Length, e - el.Length)); rest = rest.Substring(e); }
                string head = s.Substring(0, m.Index) + " IF " + m.Groups[1].Value + " THEN ";
                s = head + body + " END IF;" + rest;
                p = head.Length;
            }
            return "BEGIN NOT ATOMIC\n" + s.TrimEnd().TrimEnd(';') + ";\nEND";
        }

        static string Stmt(string s) => s.Trim().TrimEnd(';') + ";";

        // End of the statement starting at i: after its ';' (outside quotes and brackets), or after END; for a BEGIN ... END block.
        static int End(string s, int i)
        {
            if (Regex.IsMatch(s.Substring(i), @"^\s*BEGIN\b", I))
            {
                int d = 0;
                for (var m = Regex.Match(s.Substring(i), @"\b(BEGIN|CASE|END)\b", I); m.Success; m = m.NextMatch())
                    if ((d += m.Value.ToUpper() == "END" ? -1 : 1) == 0) return i + m.Index + m.Length + Regex.Match(s.Substring(i + m.Index + m.Length), @"^\s*;?").Length;
                return s.Length;
            }
            for (int d = 0; i < s.Length; i++)
            {
                if (s[i] == '\'') { i = s.IndexOf('\'', i + 1); if (i < 0) return s.Length; }
                else if (s[i] == '(') d++;
                else if (s[i] == ')') d--;
                else if (s[i] == ';' && d == 0) return i + 1;
            }
            return s.Length;
        }
    }
}
