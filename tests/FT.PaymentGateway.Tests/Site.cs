/*
 * Site drives the running site over HTTP with a cookie container and keeps the last response and
 * its body. Each Post rebuilds the form from that Page's hidden inputs. Its static helpers reach
 * the backing services directly: Postgres for setup and checks, RabbitMQ for the RMS queue, and
 * files under App_Data for logs and mail. Parallel runs are turned off because every test shares
 * these services.
 */
using System.Net;
using System.Text.RegularExpressions;
using Npgsql;
using RabbitMQ.Client;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

// A browser on the running site: the start link, then postbacks carrying the page's hidden fields.
class Site
{
    /// <summary>
    /// Five levels up from the test output directory lead to the repository root.
    /// </summary>
    public static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));
    public static readonly string AppData = Path.Combine(Root, "src/FT.PaymentGateway/FT.PaymentGateway/App_Data");
    /// <summary>
    /// The cookie container keeps the session cookie, so postbacks belong to the session that Open
    /// began.
    /// </summary>
    readonly HttpClient http = new HttpClient(new HttpClientHandler { CookieContainer = new CookieContainer() }) { BaseAddress = new Uri("http://127.0.0.1:8080/") };
    public HttpResponseMessage Response;
    public string Page;

    public Site Open(string user, string product = "NETNET", string session = null)
    {
        // The default session "S-<user>" matches what NewUser stores, so passing any other value
        // makes the page's session check fail.
        string query = "UserID=" + user + "&GroupId=G1&SessionID=" + (session ?? "S-" + user) + "&DealerCode=D01&GroupCode=GC1";
        return Send(http.GetAsync("Default.aspx?" + query + (product == null ? "" : "&Product=" + product)).Result);
    }

    public Site Post(params (string Name, string Value)[] fields)
    {
        // Only hidden inputs are carried over, so any visible field must be passed in fields.
        // Values are HTML-decoded because FormUrlEncodedContent encodes them again.
        var form = Regex.Matches(Page, "<input type=\"hidden\"[^>]*>").Select(m => m.Value)
            .ToDictionary(i => Attribute(i, "name"), i => WebUtility.HtmlDecode(Attribute(i, "value")));
        foreach (var (name, value) in fields) form[name] = value;
        // Every postback targets FundsView.aspx, whatever page the last response came from.
        return Send(http.PostAsync("FundsView.aspx", new FormUrlEncodedContent(form)).Result);
    }

    Site Send(HttpResponseMessage response)
    {
        Response = response;
        Page = response.Content.ReadAsStringAsync().Result;
        return this;
    }

    /// <summary>
    /// A missing attribute yields an empty string.
    /// </summary>
    static string Attribute(string tag, string name) => Regex.Match(tag, name + "=\"([^\"]*)\"").Groups[1].Value;

    /// <summary>
    /// Text returns the decoded text from the element with that id up to the next tag.
    /// </summary>
    public string Text(string id) => WebUtility.HtmlDecode(Regex.Match(Page, "id=\"" + id + "\"[^>]*>([^<]*)<").Groups[1].Value);
    /// <summary>
    /// Table runs lazily from the id to the first closing table tag.
    /// </summary>
    public string Table(string id) => Regex.Match(Page, "id=\"" + id + "\".*?</table>", RegexOptions.Singleline).Value;
    /// <summary>
    /// Options joins the select's option labels with commas.
    /// </summary>
    public string Options(string id) => string.Join(",", Regex.Matches(Regex.Match(Page, "<select name=\"" + id + "\".*?</select>", RegexOptions.Singleline).Value, ">([^<]+)</option>").Select(m => m.Groups[1].Value));

    // A user of its own (9 characters: the page's RMS request leaves 25 bytes for "<user>-7-<timestamp>"):
    // deposits in rupees for IPO and Mutual Fund; ODIN users get a manager with that status.
    public static string NewUser(double ipo, double mf, string managerStatus = null, bool inactive = false)
    {
        // "T" plus 8 hex characters makes the 9-character id that the RMS request expects.
        string user = "T" + Guid.NewGuid().ToString("N")[..8];
        // Rupees are multiplied by 100 into hundredths, so 1000 becomes 100000. A user without
        // managerStatus gets a manager with status "0" and the odin flag set false.
        Sql("INSERT INTO pguser VALUES (@u, 'G1', '2:Mutual Fund,3:IPO', @odin, 'OM-' || @u, '1', 'S-' || @u, @inactive, @u || '@example.com');" +
            "INSERT INTO manager VALUES ('OM-' || @u, 7, @status);" +
            "INSERT INTO ledger (\"sUserId\", \"nProductCode\", \"nAmount\", \"sDescription\") VALUES (@u, 7, @ipo, 'Deposit'), (@u, 8, @mf, 'Deposit')",
            ("u", user), ("odin", managerStatus != null), ("inactive", inactive), ("status", managerStatus ?? "0"), ("ipo", ipo * 100), ("mf", mf * 100));
        return user;
    }

    public static object Sql(string sql, params (string, object)[] parameters)
    {
        using var connection = new NpgsqlConnection("Host=127.0.0.1;Username=ftpg;Password=ftpg;Database=ftpg");
        connection.Open();
        using var command = new NpgsqlCommand(sql, connection);
        foreach (var (name, value) in parameters) command.Parameters.AddWithValue(name, value);
        // ExecuteScalar returns the first column of the first row, so counts come back as long
        // values such as 2L.
        return command.ExecuteScalar();
    }

    public static string Message(string code) => (string)Sql("SELECT \"sMsgText\" FROM message WHERE \"sMsgCode\" = @c", ("c", code));

    // The RMS requests on the queue that the page writes to, taken off it.
    public static List<(string Label, byte[] Body)> TakeQueue()
    {
        using var connection = new ConnectionFactory { HostName = "127.0.0.1" }.CreateConnection();
        using var channel = connection.CreateModel();
        var messages = new List<(string, byte[])>();
        // BasicGet with auto-acknowledge removes each message, and the loop stops at the first
        // null, leaving the queue empty.
        for (var got = channel.BasicGet(@"private$\rmsq", true); got != null; got = channel.BasicGet(@"private$\rmsq", true))
            messages.Add((System.Text.Encoding.UTF8.GetString((byte[])got.BasicProperties.Headers["Label"]), got.Body.ToArray()));
        return messages;
    }

    /// <summary>
    /// Creating the Logs directory first lets a run with no logs yet return an empty string rather
    /// than throw.
    /// </summary>
    public static string Log(string name) => string.Concat(Directory.CreateDirectory(Path.Combine(AppData, "Logs")).GetFiles(name + "_*.log").Select(f => File.ReadAllText(f.FullName)));
}
