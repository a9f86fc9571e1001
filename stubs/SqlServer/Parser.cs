// Stand-in for Microsoft SQL Server (not the real product): parses the T-SQL subset that the stand-in runs
// into closures; a statement outside it fails the whole batch before anything runs.
namespace SqlServerStandIn;

using Expr = Func<Ctx, Row?, Val>;
using Cond = Func<Ctx, Row?, bool>;

public record Query(bool Distinct, int Top, bool Star, List<(string? Var, Expr Expr)> Items, string? From, Cond Where);

public class Parser(Engine engine, List<Token> tokens)
{
    int m_nPos;
    static readonly SqlType s_typeInt = new(ColType.Int, 4), s_typeBigInt = new(ColType.BigInt, 8), s_typeText = new(ColType.NVarChar, 4000);
    static readonly Expr s_count = (c, r) => throw new InvalidOperationException();

    Token Peek(int k = 0) => tokens[Math.Min(m_nPos + k, tokens.Count - 1)];
    Token Next() => tokens[m_nPos < tokens.Count - 1 ? m_nPos++ : m_nPos];
    bool Is(string s, int k = 0) => Peek(k).Kind is TokenKind.Word or TokenKind.Sym && Peek(k).Text.Equals(s, StringComparison.OrdinalIgnoreCase);
    bool Accept(string s) { if (!Is(s)) return false; m_nPos++; return true; }
    void Expect(string s) { if (!Accept(s)) throw Unsupported(); }

    SqlError Unsupported() =>
        new(102, $"The SQL Server stand-in does not run this statement (near '{(Peek().Kind == TokenKind.End ? "end of batch" : Peek().Text)}').");

    string Name() => Peek().Kind is TokenKind.Word or TokenKind.Quoted ? Next().Text : throw Unsupported();

    // [db].[schema].name, ..name or sys.name: the name, with sys. kept
    public string ObjectName()
    {
        var parts = new List<string>();
        // Database and schema parts are dropped, so [OtherDb].dbo.t is looked up in the session's
        // current database; SQL Server would use the named database.
        do parts.Add(Is(".") ? "" : Name()); while (Accept("."));
        return parts.Count > 1 && parts[^2].Equals("sys", StringComparison.OrdinalIgnoreCase) ? "sys." + parts[^1] : parts[^1];
    }

    SqlType Type()
    {
        string strType = Name().ToLowerInvariant();
        ColType kind = strType switch
        {
            "int" or "integer" => ColType.Int,
            "bigint" => ColType.BigInt,
            "smallint" => ColType.SmallInt,
            "datetime" => ColType.DateTime,
            "nchar" => ColType.NChar,
            "nvarchar" => ColType.NVarChar,
            _ => throw new SqlError(2715, $"The SQL Server stand-in does not run type '{strType}'.")
        };
        int nLength = kind is ColType.NChar or ColType.NVarChar ? 1 : 0;
        if (Accept("("))
        {
            nLength = Accept("max") ? -1 : int.Parse(Next().Text);
            Expect(")");
        }
        return new SqlType(kind, nLength);
    }

    public List<Action<Ctx>> Batch()
    {
        var statements = new List<Action<Ctx>>();
        while (Peek().Kind != TokenKind.End)
            if (!Accept(";"))
                statements.Add(Statement());
        return statements;
    }

    Action<Ctx> Statement()
    {
        if (Accept("BEGIN"))
        {
            var block = new List<Action<Ctx>>();
            while (!Accept("END"))
                if (!Accept(";"))
                    block.Add(Peek().Kind == TokenKind.End ? throw Unsupported() : Statement());
            return c => block.ForEach(s => s(c));
        }
        if (Accept("IF"))
        {
            var cond = Condition();
            var then = Statement();
            var otherwise = Accept("ELSE") ? Statement() : null;
            return c => { if (cond(c, null)) then(c); else otherwise?.Invoke(c); };
        }
        if (Accept("SET"))
        {
            if (Peek().Kind == TokenKind.Var)
            {
                string strVar = Next().Text;
                Expect("=");
                var value = Expression();
                return c => Assign(c, strVar, value(c, null));
            }
            string strOption = Name().ToUpperInvariant();
            bool bOn = Accept("ON") || (Accept("OFF") ? false : throw Unsupported());
            // Only SELECT results honour FMTONLY; other statements still change data while it is
            // ON, whereas SQL Server processes no rows then.
            if (strOption == "FMTONLY") return c => c.Session.FmtOnly = bOn;
            // NOCOUNT is ignored: no per-statement row counts are sent either way, unlike SQL
            // Server with NOCOUNT OFF.
            return strOption == "NOCOUNT" ? c => { } : throw Unsupported();
        }
        if (Accept("DECLARE"))
        {
            string strVar = Peek().Kind == TokenKind.Var ? Next().Text : throw Unsupported();
            var type = Type();
            return c => c.Vars[strVar] = new Val(null, type);
        }
        if (Accept("SELECT"))
        {
            var query = Query();
            if (query.Items.Any(i => i.Var != null))
                return c =>
                {
                    var (table, rows) = Source(c, query);
                    foreach (var row in rows.Take(query.Top))
                        foreach (var (strVar, expr) in query.Items)
                            Assign(c, strVar!, expr(c, table == null ? null : new Row(table, row)));
                };
            return c =>
            {
                var (columns, rows) = Run(c, query);
                c.Session.Result(columns, c.Session.FmtOnly ? [] : rows);
            };
        }
        if (Accept("INSERT"))
            return Insert();
        if (Accept("UPDATE"))
        {
            string strTable = ObjectName();
            Expect("SET");
            var sets = new List<(string, Expr)>();
            do { string strColumn = Name(); Expect("="); sets.Add((strColumn, Expression())); } while (Accept(","));
            var where = Where();
            return c =>
            {
                var table = engine.Table(c, strTable);
                foreach (var row in table.Rows.Where(r => where(c, new Row(table, r))).ToList())
                {
                    foreach (var (strColumn, expr) in sets)
                    {
                        int i = table.Index(strColumn);
                        // Each SET expression sees the values already written to this row, and
                        // identity columns may be set; SQL Server reads the row as it was before
                        // the update and refuses identity updates.
                        row[i] = Engine.To(expr(c, new Row(table, row)).Value, table.Columns[i].Type);
                    }
                    // A failed NOT NULL check leaves the changes already made in place, whereas
                    // SQL Server rolls back the whole statement.
                    table.Check(row, "UPDATE");
                }
            };
        }
        if (Accept("DELETE"))
        {
            Accept("FROM");
            string strTable = ObjectName();
            var where = Where();
            return c =>
            {
                var table = engine.Table(c, strTable);
                var deleted = table.Rows.Where(r => where(c, new Row(table, r))).ToHashSet();
                table.Rows.RemoveAll(deleted.Contains);
            };
        }
        if (Accept("EXEC") || Accept("EXECUTE"))
            return Exec();
        if (Accept("CREATE"))
            return Create();
        if (Accept("USE"))
        {
            string strDb = Name();
            return c => c.Session.Use(engine.Database(strDb));
        }
        if (Accept("ALTER"))
        {
            Expect("DATABASE");
            string strDb = Name();
            Expect("SET");
            Name();
            Name();
            // This only checks that the database exists; the option is discarded rather than
            // applied as SQL Server would.
            return c => engine.Database(strDb);
        }
        throw Unsupported();
    }

    static void Assign(Ctx c, string strVar, Val value)
    {
        if (!c.Vars.TryGetValue(strVar, out var old))
            throw new SqlError(137, $"Must declare the scalar variable \"{strVar}\".");
        c.Vars[strVar] = new Val(Engine.To(value.Value, old.Type), old.Type);
    }

    Action<Ctx> Insert()
    {
        if (Accept("BULK"))
        {
            string strBulk = ObjectName();
            SkipParentheses();
            // The options are skipped, so KEEP_IDENTITY has no effect and new identity values are
            // always assigned, unlike SQL Server.
            if (Accept("WITH"))
                SkipParentheses();
            return c => c.Session.BulkTable = engine.Table(c, strBulk);
        }
        Accept("INTO");
        string strTable = ObjectName();
        var columns = new List<string>();
        Expect("(");
        do columns.Add(Name()); while (Accept(","));
        Expect(")");
        Expect("VALUES");
        Expect("(");
        var values = new List<Expr>();
        do values.Add(Expression()); while (Accept(","));
        Expect(")");
        if (values.Count != columns.Count)
            throw new SqlError(109, "There are more columns in the INSERT statement than values specified in the VALUES clause.");
        return c =>
        {
            var table = engine.Table(c, strTable);
            var row = new object?[table.Columns.Count];
            for (int k = 0; k < columns.Count; k++)
            {
                int i = table.Index(columns[k]);
                if (table.Columns[i].Identity)
                    throw new SqlError(544, $"Cannot insert explicit value for identity column in table '{table.Name}' when IDENTITY_INSERT is set to OFF.");
                row[i] = Engine.To(values[k](c, null).Value, table.Columns[i].Type);
            }
            table.Add(c.Session, row);
        };
    }

    void SkipParentheses()
    {
        if (!Accept("(")) return;
        for (int nDepth = 1; nDepth > 0;)
        {
            var token = Next();
            if (token.Kind == TokenKind.End) throw Unsupported();
            if (token.Kind == TokenKind.Sym) nDepth += token.Text == "(" ? 1 : token.Text == ")" ? -1 : 0;
        }
    }

    Action<Ctx> Exec()
    {
        string strProc = ObjectName();
        var args = new List<Expr>();
        if (Peek().Kind is TokenKind.Str or TokenKind.Num or TokenKind.Var || Is("NULL"))
            do args.Add(Expression()); while (Accept(","));
        return c =>
        {
            var values = args.Select(a => a(c, null).Value).ToList();
            if (strProc.Equals("sp_tablecollations_100", StringComparison.OrdinalIgnoreCase))
            {
                // a row a column; the collation name (4th) is left NULL
                var table = engine.Table(c, new Parser(engine, Engine.Lex((string)values[0]!)).ObjectName());
                c.Session.Result(
                    [new Column("colid", s_typeInt), new Column("name", s_typeText), new Column("tds_collation", s_typeText), new Column("collation_name", s_typeText)],
                    table.Columns.Select((col, i) => new object?[] { (long)i + 1, col.Name, null, null }).ToList());
                return;
            }
            if (!c.Session.Database.Procedures.TryGetValue(strProc, out var proc))
                throw new SqlError(2812, $"Could not find stored procedure '{strProc}'.");
            if (values.Count > proc.Params.Count)
                throw new SqlError(8144, $"Procedure or function {proc.Name} has too many arguments specified.");
            var ctx = new Ctx(c.Session);
            for (int i = 0; i < proc.Params.Count; i++)
            {
                var param = proc.Params[i];
                object? value = i < values.Count ? values[i]
                    : param.Default != null ? param.Default(ctx, null).Value
                    : throw new SqlError(201, $"Procedure or function '{proc.Name}' expects parameter '{param.Name}', which was not supplied.");
                ctx.Vars[param.Name] = new Val(Engine.To(value, param.Type), param.Type);
            }
            // Because a body is parsed only here, CREATE PROCEDURE succeeds with statements that
            // then fail at the first EXEC; SQL Server checks the syntax at CREATE.
            proc.Compiled ??= new Parser(engine, proc.Body).Batch();
            proc.Compiled.ForEach(s => s(ctx));
        };
    }

    Action<Ctx> Create()
    {
        if (Accept("DATABASE"))
        {
            string strDb = Name();
            if (Accept("COLLATE"))
                Name();
            return c =>
            {
                if (engine.Databases.ContainsKey(strDb))
                    throw new SqlError(1801, $"Database '{strDb}' already exists. Choose a different database name.");
                engine.Databases[strDb] = new Database(strDb);
            };
        }
        if (Accept("TABLE"))
        {
            string strTable = ObjectName();
            var columns = new List<Column>();
            Expect("(");
            do
            {
                var column = new Column(Name(), Type());
                while (!Is(",") && !Is(")"))
                {
                    // The seed and increment are skipped, so identities always start at 1 and step
                    // by 1; PRIMARY KEY only forbids NULL and enforces no uniqueness, unlike SQL
                    // Server.
                    if (Accept("IDENTITY")) { SkipParentheses(); column = column with { Identity = true, Nullable = false }; }
                    else if (Accept("PRIMARY")) { Expect("KEY"); column = column with { Nullable = false }; }
                    else if (Accept("NOT")) { Expect("NULL"); column = column with { Nullable = false }; }
                    else Expect("NULL");
                }
                columns.Add(column);
            } while (Accept(","));
            Expect(")");
            return c =>
            {
                Engine.CheckNew(c.Session.Database, strTable);
                c.Session.Database.Tables[strTable] = new Table(strTable, columns);
            };
        }
        // CREATE PROCEDURE may follow other statements here, whereas SQL Server requires it to be
        // the first statement of its batch.
        if (!Accept("PROCEDURE") && !Accept("PROC"))
            throw Unsupported();
        string strProc = ObjectName();
        var parameters = new List<Param>();
        bool bParenthesis = Accept("(");
        while (Peek().Kind == TokenKind.Var)
        {
            string strParam = Next().Text;
            var type = Type();
            parameters.Add(new Param(strParam, type, Accept("=") ? Expression() : null));
            if (!Accept(",")) break;
        }
        if (bParenthesis)
            Expect(")");
        Expect("AS");
        // the body is kept as it is and parsed when it is first run
        var body = tokens.GetRange(m_nPos, tokens.Count - m_nPos);
        m_nPos = tokens.Count - 1;
        return c =>
        {
            Engine.CheckNew(c.Session.Database, strProc);
            c.Session.Database.Procedures[strProc] = new Procedure(strProc, parameters, body);
        };
    }

    Query Query()
    {
        bool bDistinct = Accept("DISTINCT");
        int nTop = Accept("TOP") ? int.Parse(Next().Text) : int.MaxValue;
        var items = new List<(string?, Expr)>();
        bool bStar = false;
        do
        {
            if (Accept("*"))
                bStar = true;
            else if (Peek().Kind == TokenKind.Var && Is("=", 1))
            {
                string strVar = Next().Text;
                Next();
                items.Add((strVar, Expression()));
            }
            else
                items.Add((null, Expression()));
        } while (Accept(","));
        string? strFrom = Accept("FROM") ? ObjectName() : null;
        return new Query(bDistinct, nTop, bStar, items, strFrom, Where());
    }

    Query SubQuery()
    {
        Expect("(");
        Expect("SELECT");
        var query = Query();
        Expect(")");
        return query;
    }

    Cond Where() => Accept("WHERE") ? Condition() : (c, r) => true;

    (Table?, List<object?[]?>) Source(Ctx c, Query query)
    {
        if (query.From == null)
            return (null, [null]);
        var table = engine.Table(c, query.From);
        return (table, table.Rows.Where(r => query.Where(c, new Row(table, r))).ToList<object?[]?>());
    }

    // runs a query to its columns and rows
    (List<Column>, List<object?[]>) Run(Ctx c, Query query)
    {
        var (table, source) = Source(c, query);
        if (query.Star)
            return (table?.Columns ?? throw Unsupported(), source.Take(query.Top).Select(r => (object?[])r!.Clone()).ToList());
        // Any COUNT(*) item makes the result a single count column and ignores the other items;
        // SQL Server rejects that mix without GROUP BY.
        if (query.Items.Any(i => i.Expr == s_count))
            return ([new Column("", s_typeInt)], [[(long)source.Count]]);
        // Result columns are unnamed and nullable, whereas SQL Server names a column reference
        // after its column.
        var columns = query.Items.Select(i => new Column("", i.Expr(c, table == null ? null : new Row(table, null)).Type)).ToList();
        var rows = source.Select(r => query.Items.Select(i => i.Expr(c, table == null ? null : new Row(table, r)).Value).ToArray());
        if (query.Distinct)
            rows = rows.DistinctBy(r => string.Join("\u0001", r.Select(v => Convert.ToString(v)?.TrimEnd(' ').ToUpperInvariant())));
        return (columns, rows.Take(query.Top).ToList());
    }

    Cond Condition()
    {
        var cond = Predicate();
        while (Accept("AND"))
        {
            var left = cond;
            var right = Predicate();
            cond = (c, r) => left(c, r) && right(c, r);
        }
        return cond;
    }

    Cond Predicate()
    {
        bool bNot = Accept("NOT");
        if (Accept("EXISTS"))
        {
            var query = SubQuery();
            return (c, r) => Run(c, query).Item2.Count > 0 != bNot;
        }
        if (bNot)
            throw Unsupported();
        var left = Expression();
        if (Accept("IS"))
        {
            bool bIsNot = Accept("NOT");
            Expect("NULL");
            return (c, r) => left(c, r).Value == null != bIsNot;
        }
        bNot = Accept("NOT");
        if (Accept("IN"))
        {
            var query = SubQuery();
            return (c, r) =>
            {
                var value = left(c, r);
                var (columns, rows) = Run(c, query);
                // NULLs from the subquery are skipped, so NOT IN can be true where SQL Server,
                // seeing a NULL, never returns true.
                return value.Value != null && rows.Any(x => x[0] != null && Engine.Compare(value, new Val(x[0], columns[0].Type)) == 0) != bNot;
            };
        }
        if (bNot || Peek().Text is not ("=" or "<>" or "!="))
            throw Unsupported();
        string strOp = Next().Text;
        var right = Expression();
        return (c, r) =>
        {
            Val a = left(c, r), b = right(c, r);
            return a.Value != null && b.Value != null && (Engine.Compare(a, b) == 0) == (strOp == "=");
        };
    }

    Expr Expression()
    {
        var token = Next();
        switch (token.Kind)
        {
            case TokenKind.Str:
                return (c, r) => new Val(token.Text, s_typeText);
            case TokenKind.Num:
                long nValue = long.Parse(token.Text);
                return (c, r) => new Val(nValue, s_typeInt);
            case TokenKind.Var:
                if (token.Text.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase))
                    return (c, r) => new Val(c.Session.Identity, s_typeBigInt);
                if (token.Text.Equals("@@TRANCOUNT", StringComparison.OrdinalIgnoreCase))
                    return (c, r) => new Val(0L, s_typeInt);
                return (c, r) => c.Vars.TryGetValue(token.Text, out var v) ? v
                    : throw new SqlError(137, $"Must declare the scalar variable \"{token.Text}\".");
            case TokenKind.Sym when token.Text == "(":
                if (Is("SELECT"))
                {
                    m_nPos--;
                    var query = SubQuery();
                    return (c, r) =>
                    {
                        var (columns, rows) = Run(c, query);
                        if (rows.Count > 1)
                            throw new SqlError(512, "Subquery returned more than 1 value. This is not permitted when the subquery follows =, !=, <, <= , >, >= or when the subquery is used as an expression.");
                        return new Val(rows.Count == 0 ? null : rows[0][0], columns[0].Type);
                    };
                }
                var inner = Expression();
                Expect(")");
                return inner;
            case TokenKind.Word when token.Text.Equals("NULL", StringComparison.OrdinalIgnoreCase):
                return (c, r) => new Val(null, s_typeInt);
            case TokenKind.Word when token.Text.Equals("COUNT", StringComparison.OrdinalIgnoreCase) && Is("("):
                Expect("(");
                Expect("*");
                Expect(")");
                return s_count;
            case TokenKind.Word:
            case TokenKind.Quoted:
                m_nPos--;
                string strColumn = Name();
                return (c, r) =>
                {
                    if (r == null)
                        throw new SqlError(207, $"Invalid column name '{strColumn}'.");
                    int i = r.Table.Index(strColumn);
                    return new Val(r.Values?[i], r.Table.Columns[i].Type);
                };
        }
        m_nPos--;
        throw Unsupported();
    }
}
