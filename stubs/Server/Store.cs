using System.Globalization;
using System.IO.Compression;
using System.Text.Json.Nodes;
using System.Xml;
using System.Xml.Linq;

namespace Obbevan.eApp.Server
{
    /// <summary>
    /// The server's data, held as the seed XML documents and changed in place, and every reply
    /// computed from it. One lock guards it all.
    /// </summary>
    public class Store
    {
        private const char D = '·';
        private const int RelationshipPageSize = 5;
        private static readonly XNamespace Wcf = "http://schemas.microsoft.com/2003/10/Serialization/";
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        // The client's password alias table: a character travels as word1word2word3word4.
        private static readonly Dictionary<string, string> Aliases = new Dictionary<string, string>
        {
            {"!", "ex"}, {"@", "at"}, {"#", "hash"}, {"$", "dollar"}, {"%", "percent"}, {"^", "up"}, {"&", "and"},
            {"*", "asterisk"}, {"(", "lparen"}, {")", "rparen"}, {"-", "dash"}, {"_", "under"}, {"=", "equal"},
            {"+", "plus"}, {"`", "tic"}, {"~", "curv"}, {"[", "lbrace"}, {"]", "rbrace"}, {"{", "lbracket"},
            {"}", "rbracket"}, {"|", "pipe"}, {"\\", "fslash"}, {";", "semi"}, {":", "colon"}, {"'", "apos"},
            {"\"", "quote"}, {",", "comma"}, {".", "period"}, {"<", "left"}, {">", "right"}, {"/", "bslash"}, {"?", "question"}
        };

        private readonly XElement account, apps, lists, records, surveys;
        private readonly Dictionary<int, JsonNode> queue = new Dictionary<int, JsonNode>();
        private readonly Dictionary<string, (byte[] Data, string Type, int Account, int Queue, string Field, string Url)> media = new Dictionary<string, (byte[], string, int, int, string, string)>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, bool> logs = new Dictionary<string, bool>();
        private readonly Dictionary<int, JsonNode> allData = new Dictionary<int, JsonNode>();
        private readonly Dictionary<int, (JsonObject Job, byte[] Zip)> offline = new Dictionary<int, (JsonObject, byte[])>();

        public Store(string folder)
        {
            account = XElement.Load(Path.Combine(folder, "account.xml"));
            apps = XElement.Load(Path.Combine(folder, "apps.xml"));
            lists = XElement.Load(Path.Combine(folder, "lists.xml"));
            records = XElement.Load(Path.Combine(folder, "records.xml"));
            surveys = XElement.Load(Path.Combine(folder, "surveys.xml"));
        }

        #region Envelope

        /// <summary>
        /// Wraps the payload (XML or text) as escaped text in the reply's root element.
        /// </summary>
        public IResult Reply(Func<object> payload)
        {
            return Locked(() =>
            {
                var value = payload();
                var text = value is XElement x ? x.ToString(SaveOptions.DisableFormatting) : Convert.ToString(value, Inv);
                return Results.Content(new XElement(Wcf + "string", text).ToString(SaveOptions.DisableFormatting), "application/xml");
            });
        }

        public IResult Locked(Func<IResult> reply)
        {
            lock (this)
                return reply();
        }

        public static XElement Strings(string root, IEnumerable<string> items)
        {
            return new XElement(root, items.Select(i => new XElement("string", i)));
        }

        private static int Int(XElement e, string attribute)
        {
            return (int)e.Attribute(attribute);
        }

        private static string Att(XElement e, string attribute)
        {
            return (string)e.Attribute(attribute) ?? "";
        }

        #endregion

        #region Users

        private IEnumerable<XElement> UsersOf(int acc)
        {
            return Int(account, "id") == acc ? account.Elements("User") : Enumerable.Empty<XElement>();
        }

        private static string FullName(XElement user)
        {
            return Att(user, "first") + " " + Att(user, "last");
        }

        /// <summary>
        /// Undoes the client's user-name and password encodings, then checks the stored password.
        /// </summary>
        public object Authenticate(string userName, string password)
        {
            userName = userName.Replace(D + "¿", "&").Replace(D, '.');
            password = Aliases.Aggregate(password, (p, a) => p.Replace(a.Value + "1" + a.Value + "2" + a.Value + "3" + a.Value + "4", a.Key));
            var user = account.Elements("User").FirstOrDefault(u => string.Equals(Att(u, "name"), userName, StringComparison.OrdinalIgnoreCase) && Att(u, "password") == password);

            if (user == null)
                return "fail";
            return new XElement("User",
                new XElement("AccountID", Int(account, "id")), new XElement("Role", Att(user, "role")), new XElement("UserID", Att(user, "id")),
                new XElement("UserName", Att(user, "name")), new XElement("Company", Att(user, "company")), new XElement("Email", Att(user, "email")),
                new XElement("FirstName", Att(user, "first")), new XElement("LastName", Att(user, "last")), new XElement("WorkTitle", Att(user, "title")));
        }

        public int Ping(int acc, int userId)
        {
            return UsersOf(acc).Any(u => Int(u, "id") == userId) ? 1 : 0;
        }

        /// <summary>
        /// Users changed on or after since (all when since is empty or not a date).
        /// </summary>
        public IEnumerable<object> Users(int acc, string since)
        {
            var from = DateTime.TryParse(since, Inv, DateTimeStyles.None, out var date) ? date : DateTime.MinValue;
            return UsersOf(acc).Where(u => DateTime.Parse(Att(u, "updated"), Inv) >= from).Select(u => new
            {
                UserId = Int(u, "id"), UserName = Att(u, "name"), FirstName = Att(u, "first"), LastName = Att(u, "last"),
                ReportsTo = Int(u, "reportsTo"), RoleId = Int(u, "roleId"), LocationId = Int(u, "location")
            }).ToList();
        }

        #endregion

        #region Skins and lists

        private IEnumerable<XElement> AppsOf(int acc)
        {
            return Int(apps, "account") == acc ? apps.Elements("App") : Enumerable.Empty<XElement>();
        }

        private XElement Skin(int id)
        {
            return apps.Elements("App").Elements("Skin").First(s => (int)s.Element("ID") == id);
        }

        private static bool IsSurvey(XElement skin)
        {
            return (bool)skin.Element("isSurvey");
        }

        public int ModuleOf(int skinId)
        {
            return (int)Skin(skinId).Element("ModuleID");
        }

        /// <summary>
        /// The skin's own fields and, for a survey, its module fields.
        /// </summary>
        private static IEnumerable<XElement> Fields(XElement skin)
        {
            return (skin.Element("SkinFields")?.Elements("SkinField") ?? skin.Element("SurveyFields").Elements("F"))
                .Concat(skin.Element("PrimaryModuleEditLayout")?.Elements("Field") ?? Enumerable.Empty<XElement>());
        }

        private static string FieldType(XElement skin, string fieldId)
        {
            return (string)Fields(skin).FirstOrDefault(f => (string)f.Element("FieldId") == fieldId)?.Element("FieldType") ?? "";
        }

        /// <summary>
        /// The skin as the client parses it; a survey gets its questions as QuestionData.
        /// </summary>
        private XElement SkinXml(XElement skin)
        {
            var copy = new XElement(skin);
            if (IsSurvey(skin))
                copy.Add(new XElement("QuestionData", ParentsOf((int)skin.Element("ID")).SelectMany(p => QuestionsOf(Int(p, "id"))).Select(q =>
                    new XElement("Q", new XElement("category", Att(q, "category")), new XElement("systemid", Att(q, "id")),
                        new XElement("question", q.Value), new XElement("addq", ""), new XElement("type", Att(q, "type"))))));
            return copy;
        }

        public IEnumerable<string> OwnerItems(int acc)
        {
            return UsersOf(acc).Select(u => Att(u, "id") + D + FullName(u));
        }

        public IEnumerable<string> ReferenceItems(int skin, string field)
        {
            return lists.Elements("Reference").Where(r => Int(r, "skin") == skin && Att(r, "field") == field).Elements("Item").Select(i => Att(i, "id") + D + i.Value);
        }

        private XElement RelationshipList(int skin, string field)
        {
            return lists.Elements("Relationship").First(r => Int(r, "skin") == skin && Att(r, "field") == field);
        }

        private static string RelationshipText(XElement item)
        {
            return Att(item, "id") + D + Att(item, "name");
        }

        public object RelationshipItem(int skin, string field, int id)
        {
            return new XElement("string", RelationshipText(RelationshipList(skin, field).Elements("Item").First(i => Int(i, "id") == id)));
        }

        public object RelationshipDetails(int skin, string field, int record)
        {
            return new XElement("Details", RelationshipList(skin, field).Elements("Item").First(i => Int(i, "id") == record).Elements("Detail")
                .Select(d => new XElement("Field", new XElement("Label", Att(d, "label")), new XElement("Value", d.Value))));
        }

        /// <summary>
        /// One page of the items whose name holds the query (all for a blank query).
        /// </summary>
        public object RelationshipItems(int skin, string field, string query, int start)
        {
            var list = RelationshipList(skin, field);
            var found = list.Elements("Item").Where(i => string.IsNullOrWhiteSpace(query) || Att(i, "name").Contains(query.Trim(), StringComparison.OrdinalIgnoreCase)).ToList();
            return new XElement("Items", new XElement("IsDependerField", Att(list, "depender")), new XElement("TotalRows", found.Count),
                found.Skip(start).Take(RelationshipPageSize).Select(i => new XElement("string", RelationshipText(i))));
        }

        /// <summary>
        /// The skin with the owner, reference and relationship lists of its fields.
        /// </summary>
        public object SkinForCaching(int userId, int skinId)
        {
            var skin = Skin(skinId);
            var acc = Int(account.Elements("User").First(u => Int(u, "id") == userId).Parent, "id");
            var copy = SkinXml(skin);
            copy.Add(new XElement("RelationshipLists", Fields(skin).Select(f => new { Id = (string)f.Element("FieldId"), Type = (string)f.Element("FieldType") })
                .Where(f => f.Type == "Owner" || f.Type == "Reference" || f.Type == "Relationship")
                .Select(f => new XElement("DataCache", new XElement("Type", f.Type), new XElement("FieldId", f.Id), new XElement("Items",
                    (f.Type == "Owner" ? OwnerItems(acc) : f.Type == "Reference" ? ReferenceItems(skinId, f.Id) : RelationshipList(skinId, f.Id).Elements("Item").Select(RelationshipText))
                    .Select(i => new XElement("string", i)))))));
            return copy;
        }

        /// <summary>
        /// The name shown for a stored value: owner, reference and relationship fields keep ids.
        /// </summary>
        private string Display(XElement skin, string fieldId, string value)
        {
            switch (FieldType(skin, fieldId))
            {
                case "Owner":
                    return FullName(account.Elements("User").FirstOrDefault(u => Att(u, "id") == value) ?? new XElement("User"));
                case "Reference":
                    return lists.Elements("Reference").Where(r => Int(r, "skin") == (int)skin.Element("ID") && Att(r, "field") == fieldId).Elements("Item").FirstOrDefault(i => Att(i, "id") == value)?.Value ?? value;
                case "Relationship":
                    return (string)RelationshipList((int)skin.Element("ID"), fieldId).Elements("Item").FirstOrDefault(i => Att(i, "id") == value)?.Attribute("name") ?? value;
                default:
                    return value;
            }
        }

        #endregion

        #region Apps and reports

        public object AppBuilders(int acc)
        {
            var list = AppsOf(acc).ToList();
            return new XElement("AppBuilders",
                new XElement("Apps", list.Select(a => new XElement("App", new XElement("ID", Att(a, "id")), new XElement("Name", Att(a, "name")),
                    new XElement("Description", Att(a, "description")), new XElement("IconURI", Att(a, "icon")), new XElement("Color", Att(a, "color")),
                    new XElement("DefaultSkinID", Att(a, "defaultSkin")), new XElement("ShowAllReportFilters", Att(a, "showAllFilters"))))),
                new XElement("Skins", list.Elements("Skin").Select(SkinXml)),
                new XElement("QuickActions", list.Any() ? apps.Elements("QuickAction") : Enumerable.Empty<XElement>()));
        }

        private XElement Report(int id)
        {
            return apps.Elements("App").Elements("Report").First(r => Int(r, "id") == id);
        }

        private static XElement Column(XElement report, string name)
        {
            return report.Elements("Column").First(c => Att(c, "name") == name);
        }

        /// <summary>
        /// The report's rows: each record of its skin as field → shown value, with the record id
        /// as pvsid, kept when the report's where/equals condition holds.
        /// </summary>
        private List<Dictionary<string, string>> Rows(XElement report)
        {
            var skin = Skin(Int(report, "skin"));
            var rows = IsSurvey(skin)
                ? SurveyRecordsOf(Int(report, "skin")).Select(r => new Dictionary<string, string>
                {
                    {"pvsid", Att(r, "id")}, {"Record", Att(r, "name")}, {"Parent", Parent(Int(r, "parent")).Value}, {"Added", Att(r, "added")}
                })
                : records.Elements("Record").Where(r => Int(r, "module") == (int)skin.Element("ModuleID")).Select(r =>
                    r.Elements().ToDictionary(f => f.Name.LocalName, f => Display(skin, f.Name.LocalName, f.Value)).Append(new KeyValuePair<string, string>("pvsid", Att(r, "id"))).ToDictionary(kv => kv.Key, kv => kv.Value));
            return rows.Where(r => report.Attribute("where") == null || r.GetValueOrDefault(Att(report, "where")) == Att(report, "equals")).ToList();
        }

        /// <summary>
        /// A date column matches "start-end" (each side MM·dd·yyyy, MM_dd_yyyy or empty), any other
        /// column the value itself.
        /// </summary>
        private static bool Matches(XElement column, Dictionary<string, string> row, string value)
        {
            var cell = row.GetValueOrDefault(Att(column, "field")) ?? "";
            if (Att(column, "type") != "DateTime")
                return cell == value;

            var range = value.Replace(D, '/').Replace('_', '/').Split('-');
            if (!DateTime.TryParse(cell, Inv, DateTimeStyles.None, out var date))
                return false;
            return (range[0] == "" || DateTime.ParseExact(range[0], "MM/dd/yyyy", Inv) <= date.Date)
                && (range.Length < 2 || range[1] == "" || date.Date <= DateTime.ParseExact(range[1], "MM/dd/yyyy", Inv));
        }

        public List<(string Column, string Value)> PositionalFilters(int reportId, string filter1, string filter2)
        {
            var filters = Report(reportId).Elements("Filter").Select(f => Att(f, "column")).ToList();
            return new[] { filter1, filter2 }.Select((v, i) => (Column: i < filters.Count ? filters[i] : null, Value: v))
                .Where(f => f.Column != null && !string.IsNullOrEmpty(f.Value)).ToList();
        }

        public static List<(string Column, string Value)> PackedFilters(string filters)
        {
            return (filters ?? "").Split('|', StringSplitOptions.RemoveEmptyEntries).Select(f => (f.Split('~')[0], f.Split('~')[1])).ToList();
        }

        /// <summary>
        /// The report set from start: one page (the report's pageSize) or, with all, every row;
        /// filtered, sorted on the report's sort column; TotalRows counts the filtered rows.
        /// </summary>
        public object ReportSet(int reportId, int start, List<(string Column, string Value)> filters, bool all = false)
        {
            var report = Report(reportId);
            var columns = report.Elements("Column").ToList();
            var sort = Column(report, Att(report, "sort"));
            var rows = Rows(report).Where(r => filters == null || filters.All(f => Matches(Column(report, f.Column), r, f.Value))).ToList();
            var ordered = rows.OrderBy(r => SortKey(sort, r.GetValueOrDefault(Att(sort, "field")) ?? "")).ToList();
            if (Att(report, "asc") != "true")
                ordered.Reverse();

            return new XElement("R",
                new XElement("sorting", new XElement("asc", Att(report, "asc")), new XElement("column", Att(sort, "name"))),
                new XElement("TotalRows", rows.Count),
                new XElement("Columns", columns.Select(c => new XElement(XmlConvert.EncodeName(Att(c, "name")),
                    new XElement("Field", Att(c, "field")), new XElement("Hidden", Att(c, "hidden")), new XElement("DataType", Att(c, "type"))))),
                new XElement("NewDataSet", ordered.Skip(start).Take(all ? int.MaxValue : Int(report, "pageSize")).Select(r =>
                    new XElement("Table", columns.Select(c => new XElement(XmlConvert.EncodeName(Att(c, "name")), r.GetValueOrDefault(Att(c, "field")) ?? ""))))));
        }

        private static IComparable SortKey(XElement column, string value)
        {
            switch (Att(column, "type"))
            {
                case "Number":
                    return double.TryParse(value, NumberStyles.Float, Inv, out var n) ? n : 0;
                case "DateTime":
                    return DateTime.TryParse(value, Inv, DateTimeStyles.None, out var d) ? d : DateTime.MinValue;
                default:
                    return value.ToLowerInvariant();
            }
        }

        public IEnumerable<string> FilterValues(int reportId, string field)
        {
            var report = Report(reportId);
            var column = report.Elements("Column").First(c => Att(c, "name") == field || Att(c, "field") == field);
            return Rows(report).Select(r => r.GetValueOrDefault(Att(column, "field")) ?? "").Distinct().OrderBy(v => v).ToList();
        }

        public object Dashboard(int acc, int appId)
        {
            var app = AppsOf(acc).First(a => Int(a, "id") == appId);
            return new XElement("Dashboard", new XElement("ID", appId), new XElement("Name", Att(app, "name")),
                new XElement("Gauges", app.Elements("Gauge").Select(g => new XElement("Gauge", new XElement("Label", Att(g, "label")),
                    new XElement("Value", Rows(Report(Int(g, "report"))).Count), new XElement("Threshold", Att(g, "threshold")),
                    new XElement("Color", Att(g, "color")), new XElement("ReportID", Att(g, "report"))))),
                new XElement("Summaries", app.Elements("Summary").Select(s => new XElement("Summary", new XElement("Title", Att(s, "title")),
                    new XElement("Value", SummaryValue(s).ToString(Inv)), new XElement("IsFromDevice", Att(s, "fromDevice")),
                    new XElement("Color", Att(s, "color")), new XElement("ReportID", Att(s, "report"))))),
                new XElement("Reports", app.Elements("Report").Select(r => new XElement("Report", new XElement("ID", Att(r, "id")),
                    new XElement("SkinID", Att(r, "skin")), new XElement("Title", Att(r, "title")), new XElement("SkinAction", Att(r, "action")),
                    new XElement("SkinFieldID", Att(r, "skinField")), new XElement("MassCloseSkinID", Att(r, "massCloseSkin")),
                    new XElement("Filters", r.Elements("Filter").Select(f => new XElement("Filter", new XElement("Name", Att(f, "column")),
                        new XElement("DataType", Att(Column(r, Att(f, "column")), "type")))))))),
                new XElement("Skins", app.Elements("Skin").Select(SkinXml)));
        }

        /// <summary>
        /// The sum of the summary's column over its report's rows, or the row count with no column.
        /// </summary>
        private double SummaryValue(XElement summary)
        {
            var report = Report(Int(summary, "report"));
            var rows = Rows(report);
            if (Att(summary, "column") == "")
                return rows.Count;
            var field = Att(Column(report, Att(summary, "column")), "field");
            return rows.Sum(r => double.TryParse(r.GetValueOrDefault(field), NumberStyles.Float, Inv, out var v) ? v : 0);
        }

        #endregion

        #region Mobile-app records

        public XElement Record(int module, int id)
        {
            return records.Elements("Record").FirstOrDefault(r => Int(r, "module") == module && Int(r, "id") == id);
        }

        public XElement RecordByValue(int module, string field, string value)
        {
            return records.Elements("Record").FirstOrDefault(r => Int(r, "module") == module && (string)r.Element(field) == value);
        }

        /// <summary>
        /// The record as the client reads it: owner and reference values as "id·name",
        /// relationship values as the bare id. No record gives systemid 0 and no values.
        /// </summary>
        public object RecordXml(XElement record)
        {
            if (record == null)
                return new XElement("Record", new XElement("systemid", 0), new XElement("eguid", ""), new XElement("Values"));

            var skin = apps.Elements("App").Elements("Skin").First(s => (int)s.Element("ModuleID") == Int(record, "module"));
            return new XElement("Record", new XElement("systemid", Att(record, "id")), new XElement("eguid", Att(record, "eguid")),
                new XElement("Values", record.Elements().Select(f => new XElement(f.Name,
                    f.Value != "" && (FieldType(skin, f.Name.LocalName) == "Owner" || FieldType(skin, f.Name.LocalName) == "Reference")
                        ? f.Value + D + Display(skin, f.Name.LocalName, f.Value) : f.Value))));
        }

        public object ReportRecords(int reportId)
        {
            var report = Report(reportId);
            var module = ModuleOf(Int(report, "skin"));
            return new XElement("Records", Rows(report).Select(r => RecordXml(Record(module, int.Parse(r["pvsid"])))));
        }

        public object QuickScanIds(int module)
        {
            return new XElement("QuickScanItems", records.Elements("Record").Where(r => Int(r, "module") == module)
                .Select(r => new XElement("QuickScanItem", new XElement("Id", Att(r, "id")), new XElement("ModuleId", module))));
        }

        public string NotesLog(int module, int id)
        {
            var skin = apps.Elements("App").Elements("Skin").First(s => (int)s.Element("ModuleID") == module);
            return string.Join("\n", Record(module, id).Elements().Where(f => FieldType(skin, f.Name.LocalName) == "NotesLog").Select(f => f.Value));
        }

        /// <summary>
        /// Field ids of "field·value¶…" whose value another record of the module (mobile-app
        /// values or survey module values) already holds.
        /// </summary>
        public IEnumerable<string> Duplicates(int module, string curid, string vals)
        {
            var holders = records.Elements("Record").Where(r => Int(r, "module") == module)
                .Concat(surveys.Elements("SurveyRecord").Where(r => ModuleOf(Int(Parent(Int(r, "parent")), "skin")) == module))
                .Where(r => Att(r, "id") != curid).ToList();
            return vals.Split('¶', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split(D, 2))
                .Where(p => p.Length == 2 && p[1] != "" && holders.Any(r => (string)(r.Element(p[0]) ?? r.Element("Module")?.Element(p[0])) == p[1]))
                .Select(p => p[0]).ToList();
        }

        #endregion

        #region Surveys

        private XElement Parent(int id)
        {
            return surveys.Elements("Parent").First(p => Int(p, "id") == id);
        }

        private IEnumerable<XElement> ParentsOf(int skin)
        {
            return surveys.Elements("Parent").Where(p => Int(p, "skin") == skin);
        }

        private IEnumerable<XElement> QuestionsOf(int parent)
        {
            return surveys.Elements("Question").Where(q => Int(q, "parent") == parent).OrderBy(q => Int(q, "order"));
        }

        private IEnumerable<XElement> SurveyRecordsOf(int skin)
        {
            return surveys.Elements("SurveyRecord").Where(r => Int(Parent(Int(r, "parent")), "skin") == skin);
        }

        public object Parents(int skin)
        {
            return new XElement("Parents", ParentsOf(skin).Select(p => new XElement("KV", new XElement("systemid", Att(p, "id")), new XElement("keyname", p.Value))));
        }

        private static XElement QuestionData(XElement q)
        {
            return new XElement("QuestionData", new XElement("category", Att(q, "category")), new XElement("systemid", Att(q, "id")),
                new XElement("order", Att(q, "order")), new XElement("question", q.Value), new XElement("addq", ""), new XElement("type", Att(q, "type")));
        }

        public object Questions(int parent)
        {
            return new XElement("Questions", QuestionsOf(parent).Select(QuestionData));
        }

        private XElement RecordKVs(string root, int skin, int parent)
        {
            return new XElement(root, new XElement("FieldType", (string)Skin(skin).Element("ConSurveyFieldType")),
                surveys.Elements("SurveyRecord").Where(r => Int(r, "parent") == parent).Select(r =>
                    new XElement("KV", new XElement("systemid", Att(r, "id")), new XElement("keyname", Att(r, "name")), new XElement("eguid", Att(r, "eguid")))));
        }

        public object SurveyRecords(int skin, int parent)
        {
            return RecordKVs("Records", skin, parent);
        }

        /// <summary>
        /// A survey record's answers, module values and related documents (the media uploaded for
        /// it and its seed Document elements), with the question, category and order under the
        /// element names the skin maps them to.
        /// </summary>
        private XElement AnswersXml(string root, XElement skin, XElement record)
        {
            var parent = Parent(Int(record, "parent"));
            return new XElement(root,
                new XElement("ModuleData", new XElement("ParentKV", parent.Value + D + Att(parent, "id"))),
                record.Elements("Answer").Select(a =>
                {
                    var q = surveys.Elements("Question").First(x => Int(x, "id") == Int(a, "question"));
                    return new XElement("Record", new XElement("systemid", Att(a, "id")), new XElement("parentid", Att(q, "id")),
                        new XElement("addeddate", Att(a, "added")), new XElement("addeduser", Att(a, "addedBy")),
                        new XElement("updateddate", Att(a, "updated")), new XElement("updateduser", Att(a, "updatedBy")),
                        new XElement((string)skin.Element("Question"), q.Value), new XElement((string)skin.Element("Category"), Att(q, "category")),
                        new XElement((string)skin.Element("Order"), Att(q, "order")), new XElement((string)skin.Element("Type") ?? "type", Att(q, "type")),
                        new XElement("DetailData", a.Elements()),
                        new XElement("Related", new XElement("root", ""), new XElement("fields")));
                }),
                new XElement("PrimaryModuleEditData", new XElement("Record", record.Element("Module").Elements())),
                new XElement("DocumentRelated", media.Values.Where(m => queue.TryGetValue(m.Queue, out var q) && ((int?)q["FinalRecId"] ?? 0) == Int(record, "id"))
                    .Select(m => (m.Field, m.Url)).Concat(record.Elements("Document").Select(d => (Field: Att(d, "field"), Url: Att(d, "url"))))
                    .GroupBy(m => m.Field).Select(g => new XElement("Module", new XElement("name", g.Key), new XElement("docs", g.Select(m =>
                        new XElement("Doc", new XElement("system_filename", m.Url), new XElement("user_filename", Uri.EscapeDataString(m.Url)))))))));
        }

        public object SurveyAnswers(int skin, int record)
        {
            return AnswersXml("SurveyData", Skin(skin), surveys.Elements("SurveyRecord").First(r => Int(r, "id") == record));
        }

        /// <summary>
        /// Each record of the report's rows with its answers, its parent's questions and the
        /// records of that parent.
        /// </summary>
        public object ReportSurveyData(int reportId)
        {
            var report = Report(reportId);
            var skin = Skin(Int(report, "skin"));
            return new XElement("Records", Rows(report).Select(row => surveys.Elements("SurveyRecord").First(r => Att(r, "id") == row["pvsid"])).Select(r =>
                new XElement("ThisSurveyRecord", new XElement("systemid", Att(r, "id")), AnswersXml("SurveyAnswers", skin, r),
                    new XElement("SurveyQuestions", new XElement("Questions", QuestionsOf(Int(r, "parent")).Select(QuestionData))),
                    new XElement("SurveyRecords", RecordKVs("KVs", Int(report, "skin"), Int(r, "parent"))))));
        }

        #endregion

        #region Queue and processing

        public JsonNode Enqueue(JsonNode logger)
        {
            lock (this)
            {
                var id = queue.Count + 1;
                logger["SystemId"] = id;
                queue[id] = logger;
                return logger;
            }
        }

        /// <summary>
        /// Stores the queued record (a mobile-app record or a survey record with its answers) and
        /// answers "success·recordId|corpId,indId:answerIds", the answer ids comma-separated in the
        /// order of the record's questions; the log entry corpId,indId waits for ResolveLog. A
        /// record it refuses gives "fail".
        /// </summary>
        public object Process(int queueId)
        {
            if (!queue.TryGetValue(queueId, out var logger) || ((int?)logger["FinalRecId"] ?? 0) > 0)
                return "fail";

            var data = XElement.Parse((string)logger["XData"]);
            var skin = Skin((int)data.Element("SurveyID"));
            var answerIds = "";
            var recordId = (string)data.Element("SkinType") == "MobileApp" ? SaveMobapp(data, skin) : SaveSurvey(data, skin, ref answerIds);

            if (recordId == 0)
                return "fail";
            logger["FinalRecId"] = recordId;
            logger["DateComplete"] = DateTime.Now;
            logs[queueId + "," + recordId] = false;
            return "success" + D + recordId + "|" + queueId + "," + recordId + ":" + answerIds;
        }

        private static void Stamp(XElement target, XElement data, string prefix)
        {
            target.SetAttributeValue(prefix + "By", (string)data.Element("UserID"));
            target.SetAttributeValue(prefix, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", Inv));
        }

        /// <summary>
        /// Owner, reference and relationship values arriving as "id·name" are stored as the id.
        /// </summary>
        private int SaveMobapp(XElement data, XElement skin)
        {
            var module = (int)skin.Element("ModuleID");
            var record = (int)data.Element("IsExisting") == 1 ? Record(module, (int)data.Element("ModKV")) : null;
            if (record == null)
            {
                record = new XElement("Record", new XAttribute("id", records.Elements("Record").Max(r => Int(r, "id")) + 1),
                    new XAttribute("module", module), new XAttribute("eguid", (string)data.Element("eguid") ?? ""));
                Stamp(record, data, "added");
                records.Add(record);
            }

            foreach (var field in data.Element("ModuleFieldValues").Elements())
            {
                var type = FieldType(skin, field.Name.LocalName);
                var keepId = (type == "Owner" || type == "Reference" || type == "Relationship") && field.Value.Contains(D);
                record.SetElementValue(field.Name, keepId ? field.Value.Split(D)[0] : field.Value);
            }
            return Int(record, "id");
        }

        /// <summary>
        /// A question's systemid is the id of an answer of the record to update, or else the id
        /// of the question to answer. An answer's fields may be empty, as the app pads unanswered
        /// questions with empty answers; an unknown parent stops the save and gives 0. answerIds
        /// gets the ids of the answers, in the order of the questions.
        /// </summary>
        private int SaveSurvey(XElement data, XElement skin, ref string answerIds)
        {
            var parent = ParentsOf((int)skin.Element("ID")).FirstOrDefault(p => p.Value == (string)data.Element("ParentModKV"));
            if (parent == null)
                return 0;

            var record = (int)data.Element("IsExisting") == 1 ? surveys.Elements("SurveyRecord").FirstOrDefault(r => Att(r, "id") == (string)data.Element("ModKV")) : null;
            if (record == null)
            {
                record = new XElement("SurveyRecord", new XAttribute("id", surveys.Elements("SurveyRecord").Max(r => Int(r, "id")) + 1), new XAttribute("parent", Att(parent, "id")),
                    new XAttribute("name", (string)data.Element("ModKV")), new XAttribute("eguid", (string)data.Element("eguid") ?? ""), new XElement("Module"));
                Stamp(record, data, "added");
                surveys.Add(record);
            }

            foreach (var question in data.Elements("Question"))
            {
                var id = (int)question.Element("systemid");
                var answer = record.Elements("Answer").FirstOrDefault(a => Int(a, "id") == id);
                if (answer == null)
                {
                    answer = new XElement("Answer", new XAttribute("id", surveys.Elements("SurveyRecord").Elements("Answer").Max(a => Int(a, "id")) + 1), new XAttribute("question", id));
                    Stamp(answer, data, "added");
                    record.Add(answer);
                }
                else
                    Stamp(answer, data, "updated");
                answer.Elements().Remove();
                answer.Add(question.Elements().Where(e => e.Name != "systemid" && e.Name != "subitems"));
                answerIds += (answerIds == "" ? "" : ",") + Att(answer, "id");
            }
            record.Element("Module").ReplaceNodes(data.Element("ModuleFieldValues").Elements());
            return Int(record, "id");
        }

        public int ResolveLog(string sids)
        {
            if (!logs.ContainsKey(sids))
                return 0;
            logs[sids] = true;
            return 1;
        }

        #endregion

        #region Media, bulk data and offline packages

        /// <summary>
        /// Keeps the uploaded file under its name plus the extension of its type and answers with
        /// that name on the first line. The file counts as a related document of the record its
        /// queue entry stored.
        /// </summary>
        public IResult KeepMedia(HttpRequest request, IFormCollection form)
        {
            var file = form.Files["file"];
            if (file == null)
                return Results.Text("No file was sent.\r\n");

            var extension = file.ContentType == "image/jpeg" ? ".jpg" : file.ContentType == "image/png" ? ".png" : file.ContentType == "image/gif" ? ".gif" : "";
            var name = file.FileName.Trim('"') + extension;
            using (var stream = new MemoryStream())
            {
                file.CopyTo(stream);
                lock (this)
                    media[name] = (stream.ToArray(), file.ContentType ?? "application/octet-stream", int.Parse(form["aid"]), int.Parse(form["estrecid"]),
                        form["fieldname"], request.Scheme + "://" + request.Host + "/docshare/content/" + name);
            }
            return Results.Text(name + "\r\n");
        }

        public IResult Media(string name)
        {
            lock (this)
                return media.TryGetValue(name, out var m) ? Results.File(m.Data, m.Type) : Results.NotFound();
        }

        public string ValidateImage(int acc, string guid)
        {
            return media.Any(m => m.Value.Account == acc && string.Equals(Path.GetFileNameWithoutExtension(m.Key), guid, StringComparison.OrdinalIgnoreCase)) ? "true" : "false";
        }

        public IResult KeepAllData(JsonNode surveyDb)
        {
            lock (this)
                allData[(int)surveyDb["UserId"]] = surveyDb;
            return Results.Ok();
        }

        /// <summary>
        /// Builds the app's offline package at once: its dashboard and the whole set of each of
        /// its reports.
        /// </summary>
        public IResult QueueOffline(JsonNode request)
        {
            lock (this)
            {
                int acc = (int)request["AccountId"], appId = (int)request["AppId"], id = offline.Count + 1;
                var app = AppsOf(acc).FirstOrDefault(a => Int(a, "id") == appId);
                if (app == null)
                    return Results.NotFound();

                var start = DateTime.Now;
                using (var zip = new MemoryStream())
                {
                    using (var archive = new ZipArchive(zip, ZipArchiveMode.Create))
                    {
                        Add(archive, "dashboard.xml", (XElement)Dashboard(acc, appId));
                        foreach (var report in app.Elements("Report"))
                            Add(archive, "report-" + Att(report, "id") + ".xml", (XElement)ReportSet(Int(report, "id"), 0, null, true));
                    }
                    var job = new JsonObject
                    {
                        ["SystemId"] = id, ["AddedDate"] = start, ["AccountId"] = acc, ["UserId"] = (int)request["UserId"], ["AppId"] = appId,
                        ["Progress"] = 100, ["Cancel"] = 0, ["Completed"] = 1, ["DataFile"] = "offline-" + id + ".zip",
                        ["LastCheck"] = start, ["StartTime"] = start, ["EndTime"] = DateTime.Now
                    };
                    offline[id] = (job, zip.ToArray());
                    return Results.Json(job);
                }
            }
        }

        private static void Add(ZipArchive archive, string name, XElement content)
        {
            using (var writer = new StreamWriter(archive.CreateEntry(name).Open()))
                writer.Write(content.ToString());
        }

        public IResult OfflineJob(int id)
        {
            lock (this)
            {
                if (!offline.TryGetValue(id, out var o))
                    return Results.NotFound();
                o.Job["LastCheck"] = DateTime.Now;
                return Results.Json(o.Job);
            }
        }

        public IResult OfflineZip(int id)
        {
            lock (this)
                return offline.TryGetValue(id, out var o) && o.Zip != null ? Results.File(o.Zip, "application/zip", (string)o.Job["DataFile"]) : Results.NotFound();
        }

        public IResult KillOffline(int id)
        {
            lock (this)
            {
                if (!offline.TryGetValue(id, out var o))
                    return Results.NotFound();
                o.Job["Cancel"] = 1;
                offline[id] = (o.Job, null);
                return Results.Ok();
            }
        }

        #endregion
    }
}
