/*
 * Translates an ABQL text into one SQL Server SELECT that returns the IDs of the matching items as
 * EntityID. Parse calls BuildSelect, which first reads the leading '#' directives and then passes
 * the criteria to TranslateExpression. That tokenizer copies literals, numbers and operators as
 * they are, and sends each word to TranslateWord. TranslateWord maps fields through MapField,
 * expands date words through DateCondition, and turns nested saved searches into subqueries
 * through SubSearch, which calls BuildSelect again one level deeper. Fields that need other tables
 * register joins on their level's Scope, and a ParseContext shared by all levels records whether
 * the ancestors CTE must head the statement.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using SelraNia.Common.Search;

namespace SelraNia.Common.ABQL
{
    /// <summary>
    /// Turns an ABQL query (directives, then a criteria expression over "Doc." fields, as SearchLogic writes it)
    /// into one SQL statement that returns the IDs (column EntityID) of the items found.
    /// Only the fields, words and functions ABQL knows pass into the SQL; anything else is refused.
    /// </summary>
    public class QueryParser
    {
        /// <summary>
        /// The top query is depth 0 and nested searches may reach depth 10; one level more throws,
        /// so saved searches that refer to each other in a loop end in a FormatException rather
        /// than endless recursion.
        /// </summary>
        private const int MaxSubSearchDepth = 10;

        /// <summary>
        /// Takes "#Name(value)" or "#Name=value". The parenthesised value can't contain ')', and
        /// the '=' form runs up to the next '#' or the end of the line.
        /// </summary>
        private static readonly Regex s_directive = new Regex(
            @"#(?<name>[A-Za-z]+)\s*(?:\((?<value>[^)]*)\)|=(?<value>[^#\r\n]*))",
            RegexOptions.Compiled);

        /// <summary>
        /// \G pins the match to the position right after a field word, so only a "= Today" or "=
        /// IntervalNegative 5" directly behind a field is taken. The day count is optional here and
        /// is checked in DateCondition.
        /// </summary>
        private static readonly Regex s_dateWord = new Regex(
            @"\G\s*=\s*(?<word>Today|IntervalNegative|IntervalPositive)\b(?:\s+(?<days>\d+))?",
            RegexOptions.Compiled | RegexOptions.IgnoreCase);

        /// <summary>
        /// "Recipient2" gives index 2; each index gets a join of its own.
        /// </summary>
        private static readonly Regex s_recipient = new Regex(@"^Recipient(?<index>\d+)$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        /// <summary>
        /// Only an uppercase F followed by digits is a custom field, e.g. "F12" is field 12.
        /// </summary>
        private static readonly Regex s_customField = new Regex(@"^F(?<id>\d+)$", RegexOptions.Compiled);
        /// <summary>
        /// A plain column name: a letter, then letters, digits or underscores, so spaces, brackets
        /// and dots can't pass.
        /// </summary>
        private static readonly Regex s_column = new Regex(@"^[A-Za-z][A-Za-z0-9_]*$", RegexOptions.Compiled);

        /// <summary>
        /// The first part gives each direct parent, and the second climbs one level per step. For a
        /// chain 3 → 2 → 1 it yields (3,2), (2,1) and (3,1), so every ancestor of a child is a row.
        /// </summary>
        private const string AncestorsCte =
            "WITH ABQLAncestors (ChildID, ParentID) AS (" +
            "SELECT DC.ChildID, DC.ParentID FROM dbo.ABDocChildren DC " +
            "UNION ALL SELECT DC.ChildID, A.ParentID FROM dbo.ABDocChildren DC INNER JOIN ABQLAncestors A ON A.ChildID = DC.ParentID) ";

        private readonly string m_abql;
        /// <summary>
        /// Only the Frontier value changes the result: a #UserID then no longer limits the search
        /// to the user's rows.
        /// </summary>
        private readonly CrossDataSearch m_crossData;
        private readonly QueryParserOptions m_options;
        /// <summary>
        /// Pairs of saved search ID and its ABQL, searched in order; the first pair with the ID is
        /// used.
        /// </summary>
        private readonly List<KeyValuePair<long, string>> m_subAbqlList;

        /// <summary>
        /// One instance is shared by the top SELECT and every nested one, so an Ancestor field
        /// inside a sub-search still puts the CTE at the head of the whole statement.
        /// </summary>
        private class ParseContext
        {
            public bool UsesAncestors;
        }

        /// <summary>
        /// The state of one SELECT level: its depth (the suffix of every alias it creates), whether
        /// the user's permission join is in its FROM, and the joins its fields asked for.
        /// </summary>
        private class Scope
        {
            public int Depth;
            public bool HasUser;
            public long? UserID;
            public readonly List<string> Joins = new List<string>();
            public readonly HashSet<string> Aliases = new HashSet<string>();

            public string Alias(string name)
            {
                // "D" gives "D0" at depth 0 and "D1" at depth 1, so a nested search's tables never
                // clash with the outer ones.
                return name + Depth.ToString(CultureInfo.InvariantCulture);
            }

            public void AddJoin(string alias, string join)
            {
                // A field that is used twice adds no second join, so "Doc.F5 = 1 OR Doc.F5 = 2"
                // reads one CF5_0 row.
                if (Aliases.Add(alias))
                {
                    Joins.Add(join);
                }
            }
        }

        public QueryParser(string abql, CrossDataSearch crossData, QueryParserOptions options)
            : this(abql, crossData, options, null)
        {
        }

        public QueryParser(string abql, CrossDataSearch crossData, QueryParserOptions options, List<KeyValuePair<long, string>> subAbqlList)
        {
            // Null arguments become empty or default values, so the rest of the class needn't
            // check for null.
            m_abql = abql ?? string.Empty;
            m_crossData = crossData;
            m_options = options ?? new QueryParserOptions();
            m_subAbqlList = subAbqlList ?? new List<KeyValuePair<long, string>>();
        }

        /// <summary>The SQL statement of the query.</summary>
        public string Parse()
        {
            var context = new ParseContext();
            string select = BuildSelect(m_abql, context, 0);

            // T-SQL wants the WITH clause at the head of the statement, so the CTE goes before the
            // outermost SELECT even when only a nested search used it.
            if (context.UsesAncestors)
            {
                // MAXRECURSION 100 makes SQL Server stop with an error on an ancestor chain more
                // than 100 levels deep.
                return AncestorsCte + select + " OPTION (MAXRECURSION 100)";
            }

            return select;
        }

        private string BuildSelect(string abql, ParseContext context, int depth)
        {
            if (depth > MaxSubSearchDepth)
            {
                throw new FormatException("ABQL: searches refer to each other too deeply.");
            }

            // The scope must exist before the criteria are translated, because MapField adds its
            // joins to it.
            var scope = new Scope { Depth = depth };
            string doc = scope.Alias("D");
            string user = scope.Alias("DPU");

            long? userID = null;
            List<long> folders = new List<long>();
            List<long> employees = new List<long>();
            // Null means no IncludeDeletedDocs directive was given.
            string deletedState = null;

            // the directives stand before the criteria; a '#' inside the criteria (in a text value) is not one
            int pos = 0;
            while (true)
            {
                while (pos < abql.Length && char.IsWhiteSpace(abql[pos]))
                {
                    pos++;
                }

                // The first character that isn't '#' ends the directives; everything from there on
                // is criteria.
                if (pos >= abql.Length || abql[pos] != '#')
                {
                    break;
                }

                Match m = s_directive.Match(abql, pos);
                // Match(abql, pos) also finds matches further on, so a match that doesn't start at
                // pos means the text at pos isn't a well-formed directive.
                if (!m.Success || m.Index != pos)
                {
                    throw new FormatException(string.Format("ABQL: a directive at {0} is not well formed.", pos));
                }

                pos = m.Index + m.Length;
                string name = m.Groups["name"].Value;
                string value = m.Groups["value"].Value.Trim();
                ReservedWords.Directives directive;
                // The name group holds letters only, and the comparison ignores case, so
                // "#userid(5)" is accepted as UserID.
                if (!Enum.TryParse(name, true, out directive) || !Enum.IsDefined(typeof(ReservedWords.Directives), directive))
                {
                    throw new FormatException(string.Format("ABQL: unknown directive '{0}'.", name));
                }

                switch (directive)
                {
                    case ReservedWords.Directives.UserID:
                        // "#UserID(5,6)" uses 5 only; "#UserID()" leaves the search without a
                        // user.
                        List<long> ids = ParseIDs(value, name);
                        if (ids.Count > 0)
                        {
                            userID = ids[0];
                        }
                        break;
                    case ReservedWords.Directives.Folders:
                    case ReservedWords.Directives.SearchWorkSpace:
                        // Repeated directives add up: "#Folders(1) #SearchWorkSpace(2)" limits the
                        // search to folders 1 and 2.
                        folders.AddRange(ParseIDs(value, name));
                        break;
                    case ReservedWords.Directives.Employees:
                    case ReservedWords.Directives.SearchHierarchy:
                        employees.AddRange(ParseIDs(value, name));
                        break;
                    case ReservedWords.Directives.IncludeDeletedDocs:
                        string[] parts = value.Split(',');
                        // "7,2" gives state "2", and "7" alone gives "1"; the part before the
                        // comma isn't read here.
                        deletedState = parts.Length > 1 ? parts[1].Trim() : "1";
                        break;
                }
            }

            string expression = abql.Substring(pos).Trim();

            // Frontier searches cross the data: no user's permissions, folders or deletions apply.
            bool applyUser = userID.HasValue && m_crossData != CrossDataSearch.Frontier;
            scope.HasUser = applyUser;
            scope.UserID = userID;

            // This must run before the FROM clause is written, because translating the fields
            // fills scope.Joins.
            string where = expression.Length > 0 ? TranslateExpression(expression, scope, context) : null;

            var sql = new StringBuilder();
            // DISTINCT is needed because joins such as recipients, parent or ancestors can give
            // one item several rows.
            sql.Append("SELECT DISTINCT ").Append(doc).Append(".DocID AS EntityID FROM dbo.ABDocs ").Append(doc);

            if (applyUser)
            {
                // The INNER JOIN keeps only items that have a row for this user. Its alias is the
                // DPU alias that MapField reads UserStatus and the user's dates from.
                sql.Append(" INNER JOIN dbo.ABDocPrincipals ").Append(user).Append(" ON ").Append(user).Append(".DocID = ")
                    .Append(doc).Append(".DocID AND ").Append(user).Append(".PrincipalID = ").Append(userID.Value.ToString(CultureInfo.InvariantCulture));
            }

            foreach (string join in scope.Joins)
            {
                sql.Append(' ').Append(join);
            }

            var conditions = new List<string>();
            if (!string.IsNullOrEmpty(where))
            {
                // The parentheses keep an OR inside the criteria: "A OR B" becomes "(A OR B) AND
                // DPU0.DeletionDate IS NULL", not "A OR B AND ...".
                conditions.Add("(" + where + ")");
            }

            if (applyUser)
            {
                if (folders.Count > 0)
                {
                    conditions.Add(user + ".FolderID IN (" + JoinIDs(folders) + ")");
                }

                // With no directive only items not deleted are found, and with state "2" only
                // deleted ones. Any other state, such as the default "1", adds no condition, so
                // both kinds are found.
                if (deletedState == null)
                {
                    conditions.Add(user + ".DeletionDate IS NULL");
                }
                else if (deletedState == "2")
                {
                    conditions.Add(user + ".DeletionDate IS NOT NULL");
                }

                if (m_options.IsDelegate)
                {
                    // A delegate sees items whose DelegatePrivacy is 0 or null, and items he
                    // created as this delegate.
                    conditions.Add("(ISNULL(" + doc + ".DelegatePrivacy, 0) = 0 OR " + doc + ".CreatedByDelegate = "
                        + m_options.DelegateId.ToString(CultureInfo.InvariantCulture) + ")");
                }
            }

            // Employees apply to Frontier searches and to searches without a #UserID as well.
            // EXISTS keeps an item that has several of these principals to a single row.
            if (employees.Count > 0)
            {
                string emp = scope.Alias("EMP");
                conditions.Add("EXISTS (SELECT 1 FROM dbo.ABDocPrincipals " + emp + " WHERE " + emp + ".DocID = " + doc
                    + ".DocID AND " + emp + ".PrincipalID IN (" + JoinIDs(employees) + "))");
            }

            if (conditions.Count > 0)
            {
                sql.Append(" WHERE ").Append(string.Join(" AND ", conditions.ToArray()));
            }

            return sql.ToString();
        }

        private string TranslateExpression(string expression, Scope scope, ParseContext context)
        {
            var sql = new StringBuilder();
            int pos = 0;
            int depth = 0;

            while (pos < expression.Length)
            {
                char c = expression[pos];
                // the criteria stand in parentheses beside the user's restrictions: they may not close more than they open
                depth += c == '(' ? 1 : c == ')' ? -1 : 0;
                if (depth < 0)
                {
                    throw new FormatException(string.Format("ABQL: a ')' at {0} closes nothing.", pos));
                }

                if (char.IsWhiteSpace(c))
                {
                    // A run of white space becomes one space, and there is none at the start.
                    if (sql.Length > 0 && sql[sql.Length - 1] != ' ')
                    {
                        sql.Append(' ');
                    }
                    pos++;
                }
                else if (c == '\'' || ((c == 'N' || c == 'n') && pos + 1 < expression.Length && expression[pos + 1] == '\''))
                {
                    int start = pos;
                    pos = c == '\'' ? pos + 1 : pos + 2;
                    while (true)
                    {
                        if (pos >= expression.Length)
                        {
                            throw new FormatException("ABQL: a text value is not closed.");
                        }

                        if (expression[pos] == '\'')
                        {
                            // A doubled quote is a quote inside the text, so 'it''s' is one value
                            // and the scan goes on past it.
                            if (pos + 1 < expression.Length && expression[pos + 1] == '\'')
                            {
                                pos += 2;
                                continue;
                            }

                            pos++;
                            break;
                        }

                        pos++;
                    }

                    // The literal is copied with its quotes, exactly as written.
                    sql.Append(expression, start, pos - start);
                }
                else if (char.IsDigit(c) || (c == '-' && pos + 1 < expression.Length && char.IsDigit(expression[pos + 1])))
                {
                    int start = pos;
                    pos++;
                    while (pos < expression.Length && (char.IsDigit(expression[pos]) || expression[pos] == '.'))
                    {
                        pos++;
                    }

                    sql.Append(expression, start, pos - start);
                }
                else if (char.IsLetter(c) || c == '_')
                {
                    int start = pos;
                    // Dots belong to the word, so "Doc.Ancestor.ID" and "dbo.ABLIKE" each arrive
                    // as one word.
                    while (pos < expression.Length && (char.IsLetterOrDigit(expression[pos]) || expression[pos] == '_' || expression[pos] == '.'))
                    {
                        pos++;
                    }

                    string word = expression.Substring(start, pos - start);
                    // TranslateWord may move pos past a date word such as "= IntervalNegative 5",
                    // so scanning goes on after it.
                    sql.Append(TranslateWord(word, expression, ref pos, scope, context));
                }
                else if ("=<>!(),%".IndexOf(c) >= 0)
                {
                    // Two-character operators <=, >=, != and <> are copied together.
                    if ((c == '<' || c == '>' || c == '!') && pos + 1 < expression.Length && (expression[pos + 1] == '=' || (c == '<' && expression[pos + 1] == '>')))
                    {
                        sql.Append(expression, pos, 2);
                        pos += 2;
                    }
                    else
                    {
                        sql.Append(c);
                        pos++;
                    }
                }
                else
                {
                    throw new FormatException(string.Format("ABQL: unexpected character '{0}' at {1}.", c, pos));
                }
            }

            if (depth != 0)
            {
                throw new FormatException("ABQL: a '(' is not closed.");
            }

            return sql.ToString().Trim();
        }

        private string TranslateWord(string word, string expression, ref int pos, Scope scope, ParseContext context)
        {
            // Words are tried in order: Doc fields, keywords, functions, Today, SEARCHID; a word
            // that matches none of them throws.
            if (word.StartsWith("Doc.", StringComparison.OrdinalIgnoreCase))
            {
                string field = MapField(word, scope, context);

                // "field = Today", "field = IntervalNegative 5" (the last 5 days), "field = IntervalPositive 5" (the next 5)
                Match dateWord = s_dateWord.Match(expression, pos);
                if (dateWord.Success)
                {
                    // The date word and its day count are consumed here, and the whole condition
                    // replaces the field.
                    pos = dateWord.Index + dateWord.Length;
                    return DateCondition(field, dateWord.Groups["word"].Value, dateWord.Groups["days"].Value);
                }

                return field;
            }

            foreach (string keyword in ReservedWords.Keywords)
            {
                if (string.Equals(word, keyword, StringComparison.OrdinalIgnoreCase))
                {
                    // The word is returned in the spelling of the list, whatever its case in the
                    // query.
                    return keyword;
                }
            }

            foreach (string function in ReservedWords.Functions)
            {
                if (string.Equals(word, function, StringComparison.OrdinalIgnoreCase))
                {
                    return function;
                }
            }

            if (string.Equals(word, ReservedWords.Today, StringComparison.OrdinalIgnoreCase))
            {
                // Today on its own, not behind "field =", becomes today's date, e.g. in
                // "Doc.DueDate < Today".
                return "CAST(GETDATE() AS date)";
            }

            if (word.StartsWith(ReservedWords.SearchIDPrefix, StringComparison.OrdinalIgnoreCase))
            {
                long searchID;
                // "SEARCHID12" refers to search 12; a tail that isn't a number, such as
                // "SEARCHIDx", falls to the unknown-word error.
                if (long.TryParse(word.Substring(ReservedWords.SearchIDPrefix.Length), NumberStyles.Integer, CultureInfo.InvariantCulture, out searchID))
                {
                    return SubSearch(searchID, scope, context);
                }
            }

            throw new FormatException(string.Format("ABQL: unknown word '{0}'.", word));
        }

        private string MapField(string path, Scope scope, ParseContext context)
        {
            string doc = scope.Alias("D");
            // parts[0] is "Doc" in any case; the number of parts chooses between plain and entity
            // fields.
            string[] parts = path.Split('.');

            if (parts.Length == 2)
            {
                string name = parts[1];
                Match custom = s_customField.Match(name);
                if (custom.Success)
                {
                    // "CF12_" plus the depth gives "CF12_0". The underscore keeps field 1 at depth
                    // 12 ("CF1_12") apart from field 11 at depth 2 ("CF11_2").
                    string cf = scope.Alias("CF" + custom.Groups["id"].Value + "_");
                    scope.AddJoin(cf, "LEFT JOIN dbo.ABCustomFields " + cf + " ON " + cf + ".DocID = " + doc + ".DocID AND " + cf
                        + ".FieldID = " + custom.Groups["id"].Value);
                    // Returns the first non-null typed value as text, the date in style 120, so
                    // comparisons against this field are text comparisons.
                    return "COALESCE(CONVERT(nvarchar(4000), " + cf + ".IntValue), CONVERT(nvarchar(4000), " + cf + ".FloatValue), CONVERT(nvarchar(4000), "
                        + cf + ".DateValue, 120), " + cf + ".StringValue)";
                }

                if (string.Equals(name, "ID", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "DocID", StringComparison.OrdinalIgnoreCase))
                {
                    return doc + ".DocID";
                }

                if (string.Equals(name, "UserStatus", StringComparison.OrdinalIgnoreCase))
                {
                    // When permissions apply, this is the user's own status from the DPU join;
                    // otherwise it is the item's Status.
                    return scope.HasUser ? scope.Alias("DPU") + ".UserStatus" : doc + ".Status";
                }

                // the dates and people ABDocs doesn't hold, read where the existing SQL reads them (GridLogic, DashboardLogic.Grid)
                string task = scope.Alias("T");
                if (string.Equals(name, "DueDate", StringComparison.OrdinalIgnoreCase) || string.Equals(name, "OriginalDueDate", StringComparison.OrdinalIgnoreCase))
                {
                    string meeting = scope.Alias("M");
                    scope.AddJoin(task, "LEFT JOIN dbo.ABTasks " + task + " ON " + task + ".DocID = " + doc + ".DocID");
                    if (string.Equals(name, "OriginalDueDate", StringComparison.OrdinalIgnoreCase))
                    {
                        return task + ".OriginalDueDate";
                    }

                    scope.AddJoin(meeting, "LEFT JOIN dbo.ABMeetings " + meeting + " ON " + meeting + ".DocID = " + doc + ".DocID");
                    // DocType 1 reads the task row's due date, and any other type reads the
                    // meeting row's.
                    return "CASE WHEN " + doc + ".DocType = 1 THEN " + task + ".DueDate ELSE " + meeting + ".DueDate END";
                }

                string user = scope.Alias("DPU");
                bool status = string.Equals(name, "StatusDate", StringComparison.OrdinalIgnoreCase), end = string.Equals(name, "EndDate", StringComparison.OrdinalIgnoreCase);
                if (status || end || string.Equals(name, "ScheduledTo", StringComparison.OrdinalIgnoreCase))
                {
                    // These dates live in the user's own principal row, so without a #UserID there
                    // is no row to read them from.
                    if (!scope.UserID.HasValue)
                    {
                        throw new FormatException(string.Format("ABQL: field '{0}' is the user's own and needs #UserID.", path));
                    }

                    if (!scope.HasUser)
                    {
                        // a Frontier search reads the dates from the user's own row, whatever his permissions
                        scope.AddJoin(user, "LEFT JOIN dbo.ABDocPrincipals " + user + " ON " + user + ".DocID = " + doc + ".DocID AND " + user + ".PrincipalID = "
                            + scope.UserID.Value.ToString(CultureInfo.InvariantCulture));
                    }

                    if (status || end)
                    {
                        // EndDate is the StatusDate only when UserStatus is 8 or 19, otherwise
                        // NULL.
                        return end ? "CASE WHEN " + user + ".UserStatus IN (8, 19) THEN " + user + ".StatusDate END" : user + ".StatusDate";
                    }

                    string settings = scope.Alias("DS");
                    // Takes the settings row whose UserID and AccountID both equal the user's
                    // principal.
                    scope.AddJoin(settings, "LEFT JOIN dbo.ABDocSettings " + settings + " ON " + settings + ".DocID = " + doc + ".DocID AND " + settings + ".UserID = "
                        + settings + ".AccountID AND " + settings + ".AccountID = " + user + ".PrincipalID");
                    return settings + ".ScheduledTo";
                }

                // These names are refused here, before the column rule below would pass them on as
                // ABDocs columns.
                if (Regex.IsMatch(name, "^(MinutedBy|DecidedBy|DecidedOn)$", RegexOptions.IgnoreCase))
                {
                    throw new FormatException(string.Format("ABQL: field '{0}' can't be searched: no table the search reads holds it.", path));
                }

                if (s_column.IsMatch(name))
                {
                    // Any other plain name is an ABDocs column, e.g. "Doc.Title" becomes
                    // "D0.Title".
                    return doc + "." + name;
                }
            }
            else if (parts.Length == 3)
            {
                string entity = parts[1];
                string member = parts[2];

                if (string.Equals(entity, "Template", StringComparison.OrdinalIgnoreCase) && string.Equals(member, "ID", StringComparison.OrdinalIgnoreCase))
                {
                    return doc + ".CustomTemplateID";
                }

                if (string.Equals(entity, "Ancestor", StringComparison.OrdinalIgnoreCase) && string.Equals(member, "ID", StringComparison.OrdinalIgnoreCase))
                {
                    context.UsesAncestors = true;
                    string anc = scope.Alias("ANC");
                    // One row is joined per ancestor, so "Doc.Ancestor.ID = 5" matches an item
                    // with 5 anywhere above it; DISTINCT folds the extra rows.
                    scope.AddJoin(anc, "LEFT JOIN ABQLAncestors " + anc + " ON " + anc + ".ChildID = " + doc + ".DocID");
                    return anc + ".ParentID";
                }

                if (string.Equals(entity, "Parent", StringComparison.OrdinalIgnoreCase) && string.Equals(member, "ID", StringComparison.OrdinalIgnoreCase))
                {
                    string par = scope.Alias("PAR");
                    // Only the direct parent is read, through one ABDocChildren row per parent.
                    scope.AddJoin(par, "LEFT JOIN dbo.ABDocChildren " + par + " ON " + par + ".ChildID = " + doc + ".DocID");
                    return par + ".ParentID";
                }

                if (string.Equals(entity, "Activity", StringComparison.OrdinalIgnoreCase)
                    && (string.Equals(member, "Description", StringComparison.OrdinalIgnoreCase) || string.Equals(member, "DescriptionSpecialHandling", StringComparison.OrdinalIgnoreCase)))
                {
                    string act = scope.Alias("ACT");
                    scope.AddJoin(act, "LEFT JOIN dbo.ABActivities " + act + " ON " + act + ".DocID = " + doc + ".DocID");
                    // Both member names read the same Description column.
                    return act + ".Description";
                }

                Match recipient = s_recipient.Match(entity);
                if (recipient.Success)
                {
                    string r = scope.Alias("R" + recipient.Groups["index"].Value + "_");
                    // An INNER JOIN, so items without rights rows drop out once any Recipient
                    // field is used. Each index has its own alias, so "Doc.Recipient1.ID = 4 AND
                    // Doc.Recipient2.ID = 9" can match two different rows of one item.
                    scope.AddJoin(r, "INNER JOIN dbo.V_ABDocRights " + r + " ON " + r + ".DocID = " + doc + ".DocID");
                    if (string.Equals(member, "ID", StringComparison.OrdinalIgnoreCase))
                    {
                        return r + ".PrincipalID";
                    }

                    if (string.Equals(member, "AccessRight", StringComparison.OrdinalIgnoreCase))
                    {
                        return r + ".AccessRight";
                    }
                }
            }

            // Reached by any other path, including four or more parts or an unknown member of a
            // recipient.
            throw new FormatException(string.Format("ABQL: unknown field '{0}'.", path));
        }

        private static string DateCondition(string field, string word, string days)
        {
            const string today = "CAST(GETDATE() AS date)";
            if (string.Equals(word, ReservedWords.Today, StringComparison.OrdinalIgnoreCase))
            {
                // A day count given after Today is ignored.
                return "CAST(" + field + " AS date) = " + today;
            }

            int n;
            // IntervalNegative or IntervalPositive without a number throws.
            if (!int.TryParse(days, NumberStyles.Integer, CultureInfo.InvariantCulture, out n))
            {
                throw new FormatException(string.Format("ABQL: '{0}' needs a number of days.", word));
            }

            string count = n.ToString(CultureInfo.InvariantCulture);
            if (string.Equals(word, ReservedWords.IntervalNegative, StringComparison.OrdinalIgnoreCase))
            {
                // For IntervalNegative 5: from midnight five days ago up to before tomorrow, i.e.
                // six calendar days including all of today.
                return "(" + field + " >= DATEADD(day, -" + count + ", " + today + ") AND " + field + " < DATEADD(day, 1, " + today + "))";
            }

            // For IntervalPositive 5: from today's midnight up to before DATEADD(day, 5 + 1,
            // today), i.e. today and the next five days.
            return "(" + field + " >= " + today + " AND " + field + " < DATEADD(day, " + count + " + 1, " + today + "))";
        }

        private string SubSearch(long searchID, Scope scope, ParseContext context)
        {
            foreach (KeyValuePair<long, string> sub in m_subAbqlList)
            {
                if (sub.Key == searchID)
                {
                    // The search ID and the level make the alias, e.g. "S12_0", so two
                    // sub-searches in one SELECT get different names.
                    string alias = "S" + searchID.ToString(CultureInfo.InvariantCulture) + "_" + scope.Depth.ToString(CultureInfo.InvariantCulture);
                    // The nested SELECT shares the context and runs one level deeper. The text is
                    // a bare SELECT, so the criteria must put it in parentheses, as in "Doc.ID IN
                    // (SEARCHID12)". A null query counts as an empty one and adds no criteria.
                    return "SELECT " + alias + ".EntityID FROM (" + BuildSelect(sub.Value ?? string.Empty, context, scope.Depth + 1) + ") " + alias;
                }
            }

            throw new FormatException(string.Format("ABQL: the query of search {0} is missing.", searchID));
        }

        private static List<long> ParseIDs(string value, string directive)
        {
            var ids = new List<long>();
            // Empty entries are dropped: "1,,2" gives [1, 2], and an empty value gives no IDs. An
            // entry of spaces only doesn't parse and throws.
            foreach (string part in value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                long id;
                if (!long.TryParse(part.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out id))
                {
                    throw new FormatException(string.Format("ABQL: directive '{0}' takes IDs, not '{1}'.", directive, part));
                }

                ids.Add(id);
            }

            return ids;
        }

        private static string JoinIDs(List<long> ids)
        {
            // Joins the IDs with commas and no spaces, e.g. [3, 7] gives "3,7", ready for an IN
            // list.
            return string.Join(",", ids.ConvertAll(i => i.ToString(CultureInfo.InvariantCulture)).ToArray());
        }
    }
}
