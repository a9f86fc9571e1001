// Stand-in for Microsoft SQL Server (not the real product): an in-memory engine that runs only the
// T-SQL statements that CSqlDataBase, its procedures and System.Data.SqlClient send. Anything else
// fails with an error that says so.
using System.Globalization;

namespace SqlServerStandIn;

public enum ColType { Int, BigInt, SmallInt, DateTime, NChar, NVarChar }

public record SqlType(ColType Kind, int Length);   // Length in characters, -1 for max

public record Column(string Name, SqlType Type, bool Nullable = true, bool Identity = false);

public record Val(object? Value, SqlType Type);

public class SqlError(int nNumber, string strMessage) : Exception(strMessage)
{
    public int Number { get; } = nNumber;
}

public class Table(string strName, List<Column> columns)
{
    public string Name = strName;
    public List<Column> Columns = columns;
    public List<object?[]> Rows = new();
    public long LastIdentity;

    public int Index(string strColumn)
    {
        int i = Columns.FindIndex(c => c.Name.Equals(strColumn, StringComparison.OrdinalIgnoreCase));
        return i >= 0 ? i : throw new SqlError(207, $"Invalid column name '{strColumn}'.");
    }

    // sets the identity, checks NOT NULL and adds the row
    public void Add(Session session, object?[] row)
    {
        int i = Columns.FindIndex(c => c.Identity);
        if (i >= 0)
            row[i] = session.Identity = ++LastIdentity;
        Check(row, "INSERT");
        Rows.Add(row);
    }

    public void Check(object?[] row, string strVerb)
    {
        for (int i = 0; i < Columns.Count; i++)
            if (row[i] == null && !Columns[i].Nullable)
                throw new SqlError(515, $"Cannot insert the value NULL into column '{Columns[i].Name}', table '{Name}'; column does not allow nulls. {strVerb} fails.");
    }
}

public record Param(string Name, SqlType Type, Func<Ctx, Row?, Val>? Default);

public class Procedure(string strName, List<Param> parameters, List<Token> body)
{
    public string Name = strName;
    public List<Param> Params = parameters;
    public List<Token> Body = body;
    public List<Action<Ctx>>? Compiled;
}

public class Database(string strName)
{
    public string Name = strName;
    public Dictionary<string, Table> Tables = new(StringComparer.OrdinalIgnoreCase);
    public Dictionary<string, Procedure> Procedures = new(StringComparer.OrdinalIgnoreCase);
}

public record Row(Table Table, object?[]? Values);

public class Ctx(Session session)
{
    public Session Session = session;
    public Dictionary<string, Val> Vars = new(StringComparer.OrdinalIgnoreCase);
}

public enum TokenKind { Word, Quoted, Var, Str, Num, Sym, End }

public record Token(TokenKind Kind, string Text);

public class Engine
{
    public Dictionary<string, Database> Databases = new(StringComparer.OrdinalIgnoreCase) { ["master"] = new Database("master") };

    static readonly SqlType s_typeName = new(ColType.NVarChar, 128);

    public void RunBatch(Session session, string strText)
    {
        try
        {
            var statements = new Parser(this, Lex(strText)).Batch();
            var ctx = new Ctx(session);
            foreach (var statement in statements)
                statement(ctx);
            session.Done(0, 0);
        }
        catch (Exception e)
        {
            // Any error ends the batch, and the statements already run stay done; SQL Server
            // carries on after statement-level errors such as 515.
            session.Error((e as SqlError)?.Number ?? 50000, e.Message);
            session.Done(2, 0);
        }
    }

    public Database Database(string strName) =>
        Databases.TryGetValue(strName, out var db) ? db
            : throw new SqlError(911, $"Database '{strName}' does not exist. Make sure that the name is entered correctly.");

    // a table of the session's database, or the catalog views that CSqlDataBase reads
    public Table Table(Ctx ctx, string strName)
    {
        // These two views have only a name column, so any other column of sysdatabases or
        // sys.tables fails with error 207, unlike SQL Server.
        IEnumerable<string>? names = strName.ToLowerInvariant() switch
        {
            "sysdatabases" => Databases.Keys,
            "sys.tables" => ctx.Session.Database.Tables.Keys,
            _ => null
        };
        if (names != null)
            return new Table(strName, [new Column("name", s_typeName)]) { Rows = names.Select(n => new object?[] { n }).ToList() };
        return ctx.Session.Database.Tables.TryGetValue(strName, out var table) ? table
            : throw new SqlError(208, $"Invalid object name '{strName}'.");
    }

    public static void CheckNew(Database db, string strName)
    {
        if (db.Tables.ContainsKey(strName) || db.Procedures.ContainsKey(strName))
            throw new SqlError(2714, $"There is already an object named '{strName}' in the database.");
    }

    // converts a value to a column's or variable's type, as SQL Server's implicit conversion does
    public static object? To(object? v, SqlType type)
    {
        if (v == null)
            return null;
        switch (type.Kind)
        {
            case ColType.DateTime:
                if (v is DateTime) return v;
                if (v is string s && DateTime.TryParse(s.Trim(), CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return d;
                throw new SqlError(241, "Conversion failed when converting date and/or time from character string.");
            case ColType.NChar:
            case ColType.NVarChar:
                // Strings are not cut to the column length and no error is raised, whereas SQL
                // Server reports truncation on INSERT and UPDATE.
                return v is DateTime dt ? dt.ToString("MMM d yyyy h:mmtt", CultureInfo.InvariantCulture) : Convert.ToString(v, CultureInfo.InvariantCulture);
            default:
                // No range check is made for int or smallint, where SQL Server raises an overflow
                // error.
                if (v is long) return v;
                if (v is string s2 && long.TryParse(s2.Trim(), out var l)) return l;
                throw new SqlError(245, $"Conversion failed when converting the nvarchar value '{v}' to data type int.");
        }
    }

    // compares as the default collation does: strings without case or trailing blanks, a string converted to the other side's type
    public static int Compare(Val a, Val b)
    {
        if (a.Value is string && b.Value is not string) a = new Val(To(a.Value, b.Type), b.Type);
        if (b.Value is string && a.Value is not string) b = new Val(To(b.Value, a.Type), a.Type);
        if (a.Value is string sa && b.Value is string sb)
            return string.Compare(sa.TrimEnd(' '), sb.TrimEnd(' '), StringComparison.OrdinalIgnoreCase);
        return ((IComparable)a.Value!).CompareTo(b.Value);
    }

    public static List<Token> Lex(string s)
    {
        var tokens = new List<Token>();
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            int start = i;
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if ((c == 'N' || c == 'n') && i + 1 < s.Length && s[i + 1] == '\'')
                c = s[++i];
            if (c == '\'' || c == '[' || c == '"')
            {
                char close = c == '[' ? ']' : c;
                var text = new System.Text.StringBuilder();
                for (i++; ; i++)
                {
                    if (i >= s.Length)
                        throw new SqlError(105, $"Unclosed quotation mark after the character string '{text}'.");
                    if (s[i] == close && (i + 1 >= s.Length || s[i + 1] != close)) break;
                    if (s[i] == close) i++;
                    text.Append(s[i]);
                }
                i++;
                tokens.Add(new Token(c == '\'' ? TokenKind.Str : TokenKind.Quoted, text.ToString()));
            }
            else if (c == '@' || char.IsLetterOrDigit(c) || c == '_' || c == '#')
            {
                while (i < s.Length && (char.IsLetterOrDigit(s[i]) || s[i] == '_' || s[i] == '@' || s[i] == '#' || s[i] == '$')) i++;
                tokens.Add(new Token(c == '@' ? TokenKind.Var : char.IsDigit(c) ? TokenKind.Num : TokenKind.Word, s[start..i]));
            }
            else
            {
                i += i + 1 < s.Length && (s[start..(i + 2)] is "<>" or "!=") ? 2 : 1;
                tokens.Add(new Token(TokenKind.Sym, s[start..i]));
            }
        }
        tokens.Add(new Token(TokenKind.End, ""));
        return tokens;
    }
}
