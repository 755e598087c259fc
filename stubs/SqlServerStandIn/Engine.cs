// Stand-in: the statements of the SQL Server stand-in (tests and the example only). Each
// statement that src/ sends is matched by its shape and answered from the instance's state.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    public class SqlError : Exception
    {
        public readonly int Number;

        public SqlError(int number, string format, params object[] args) : base(string.Format(format, args))
        {
            Number = number;
        }
    }

    /// <summary>One request: its session, parameters and variables, and the reply it writes.</summary>
    public class Batch
    {
        public readonly Session Session;
        public readonly Dictionary<string, object> Variables;
        public readonly TokenWriter Reply;
        public readonly bool InProc;
        public bool Answered;

        public Batch(Session session, Dictionary<string, object> variables, TokenWriter reply, bool inProc)
        {
            Session = session;
            Variables = variables ?? new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            Reply = reply;
            InProc = inProc;
        }

        public void Result(Table table)
        {
            Reply.Table(table);
            Reply.Done(InProc ? TokenWriter.DoneInProcToken : TokenWriter.DoneToken, TokenWriter.DoneMore | TokenWriter.DoneCount, table.Rows.Count);
            Answered = true;
        }

        /// <summary>A value as written in a statement: @variable, N'text', 'text' or a number.</summary>
        public object Value(string token)
        {
            token = token.Trim();
            if (token.StartsWith("@"))
            {
                object value;
                if (!Variables.TryGetValue(token, out value))
                    throw new SqlError(137, "Must declare the scalar variable \"{0}\".", token);
                return value;
            }
            if (token.StartsWith("N'", StringComparison.OrdinalIgnoreCase))
                token = token.Substring(1);
            if (token.StartsWith("'"))
                return token.Substring(1, token.Length - 2).Replace("''", "'");
            return int.Parse(token, CultureInfo.InvariantCulture);
        }

        public string Text(string token)
        {
            object value = Value(token);
            return value == null ? null : value.ToString();
        }
    }

    /// <summary>The arguments of an EXEC: named (@name = value [OUTPUT]) or by position (#0, #1 ...).</summary>
    public class Arguments
    {
        readonly Batch batch;
        readonly Dictionary<string, string> tokens = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public Arguments(Batch batch, string text)
        {
            this.batch = batch;
            int position = 0;
            foreach (string argument in Engine.SplitOutsideQuotes(text, ','))
            {
                Match named = Regex.Match(argument, @"^\s*(@\w+)\s*=\s*(.*?)\s*$", RegexOptions.Singleline);
                if (named.Success)
                    tokens[named.Groups[1].Value] = named.Groups[2].Value;
                else if (argument.Trim().Length > 0)
                    tokens["#" + position++] = argument.Trim();
            }
        }

        public Arguments(Batch batch, Dictionary<string, object> values)
        {
            this.batch = batch;
            foreach (var pair in values)
            {
                string variable = "@#" + pair.Key;
                batch.Variables[variable] = pair.Value;
                tokens[pair.Key] = variable;
            }
        }

        /// <summary>The named argument, or else the one at that position.</summary>
        public string Text(string name, int position = -1)
        {
            string token;
            if (tokens.TryGetValue(name, out token) || tokens.TryGetValue("#" + position, out token))
                return batch.Text(Regex.Replace(token, @"\s+OUTPUT$", "", RegexOptions.IgnoreCase));
            return null;
        }

        /// <summary>Sets the variable that an OUTPUT argument names.</summary>
        public void Output(string name, object value)
        {
            string token;
            if (tokens.TryGetValue(name, out token))
            {
                Match output = Regex.Match(token, @"^(@\w+)\s+OUTPUT$", RegexOptions.IgnoreCase);
                if (output.Success)
                    batch.Variables[output.Groups[1].Value] = value;
            }
        }
    }

    public partial class Engine
    {
        public readonly Instance Instance;
        readonly List<KeyValuePair<Regex, Action<Match, Batch>>> statements = new List<KeyValuePair<Regex, Action<Match, Batch>>>();
        readonly Dictionary<string, Action<Arguments, Batch>> procedures = new Dictionary<string, Action<Arguments, Batch>>(StringComparer.OrdinalIgnoreCase);
        // The Agent's procedures live in msdb: without a database prefix they resolve only there.
        readonly Dictionary<string, Action<Arguments, Batch>> msdbProcedures = new Dictionary<string, Action<Arguments, Batch>>(StringComparer.OrdinalIgnoreCase);

        public Engine(Instance instance)
        {
            Instance = instance;
            On(@"DECLARE (@\w+) \w+(?:\(\d+\))?", (m, b) => b.Variables[m.Groups[1].Value] = null);
            On(@"select (@\w+)", (m, b) => b.Result(new Table("").Add(b.Value(m.Groups[1].Value))));
            On(@"USE \[?(\w+)\]?", (m, b) =>
            {
                string old = b.Session.Database;
                b.Session.Database = m.Groups[1].Value;
                b.Reply.EnvChange(1, b.Session.Database, old);
            });
            On(@"EXEC(?:UTE)? ((?:\[?\w+\]?\.)*)\[?(\w+)\]?(.*)", (m, b) => Procedure(m.Groups[1].Value, m.Groups[2].Value, new Arguments(b, m.Groups[3].Value), b));
            AddCatalog();
            AddAgent();
            AddClr();
        }

        void On(string pattern, Action<Match, Batch> handler)
        {
            statements.Add(new KeyValuePair<Regex, Action<Match, Batch>>(new Regex("^" + pattern + "$", RegexOptions.IgnoreCase | RegexOptions.Singleline), handler));
        }

        void Procedure(string prefix, string name, Arguments arguments, Batch batch)
        {
            Action<Arguments, Batch> procedure;
            string[] parts = prefix.Split('.');
            string database = parts.Length > 2 ? parts[0].Trim('[', ']') : batch.Session.Database;
            if (!procedures.TryGetValue(name, out procedure) && !(Instance.Same(database, "msdb") && msdbProcedures.TryGetValue(name, out procedure)))
                throw new SqlError(2812, "Could not find stored procedure '{0}'.", name);
            procedure(arguments, batch);
        }

        /// <summary>Runs a SQL batch, or the statement of sp_executesql with its parameters.</summary>
        public void ExecuteBatch(Session session, string text, TokenWriter reply, Dictionary<string, object> parameters = null, bool inProc = false)
        {
            var batch = new Batch(session, parameters, reply, inProc);
            Run(batch, () =>
            {
                foreach (string statement in Statements(text))
                {
                    batch.Answered = false;
                    Execute(statement, batch);
                    if (!batch.Answered)
                        reply.Done(inProc ? TokenWriter.DoneInProcToken : TokenWriter.DoneToken, TokenWriter.DoneMore, 0);
                }
            });
        }

        /// <summary>Runs a procedure that an RPC names, such as sp_helpdb.</summary>
        public void ExecuteProcedure(Session session, string name, Dictionary<string, object> parameters, TokenWriter reply)
        {
            var batch = new Batch(session, null, reply, true);
            Run(batch, () => Procedure("", name, new Arguments(batch, parameters), batch));
        }

        void Run(Batch batch, Action action)
        {
            byte final = batch.InProc ? TokenWriter.DoneProcToken : TokenWriter.DoneToken;
            try
            {
                lock (Instance)
                    action();
            }
            catch (SqlError e)
            {
                batch.Reply.Error(e.Number, 16, e.Message);
                batch.Reply.Done(final, TokenWriter.DoneError, 0);
                return;
            }
            if (batch.InProc)
                batch.Reply.ReturnStatus(0);
            batch.Reply.Done(final, 0, 0);
        }

        void Execute(string statement, Batch batch)
        {
            foreach (var entry in statements)
            {
                Match match = entry.Key.Match(statement);
                if (match.Success)
                {
                    entry.Value(match, batch);
                    return;
                }
            }
            throw new SqlError(102, "Incorrect syntax near '{0}'.", statement.Split(' ')[0]);
        }

        /// <summary>
        /// Splits a batch into statements at ';' and before each EXEC, outside quoted literals, and
        /// folds white space outside literals into one space.
        /// </summary>
        public static List<string> Statements(string text)
        {
            var statements = new List<string>();
            var current = new StringBuilder();
            bool quoted = false;
            Action flush = () =>
            {
                string statement = current.ToString().Trim();
                if (statement.Length > 0)
                    statements.Add(statement);
                current.Clear();
            };
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                if (c == '\'')
                    quoted = !quoted;
                if (quoted || c == '\'')
                    current.Append(c);
                else if (c == ';')
                    flush();
                else if (char.IsWhiteSpace(c))
                {
                    if (current.Length > 0 && current[current.Length - 1] != ' ')
                        current.Append(' ');
                }
                else
                {
                    if ((i == 0 || !char.IsLetterOrDigit(text[i - 1])) && Regex.IsMatch(text.Substring(i), @"^EXEC(UTE)?\b", RegexOptions.IgnoreCase))
                        flush();
                    current.Append(c);
                }
            }
            flush();
            return statements;
        }

        public static List<string> SplitOutsideQuotes(string text, char separator)
        {
            var parts = new List<string>();
            bool quoted = false;
            int start = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '\'')
                    quoted = !quoted;
                else if (text[i] == separator && !quoted)
                {
                    parts.Add(text.Substring(start, i - start));
                    start = i + 1;
                }
            }
            parts.Add(text.Substring(start));
            return parts;
        }
    }
}
