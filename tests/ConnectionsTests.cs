/*
 * Drives each private reader of Connections with an HttpClient whose handler answers from a
 * per-test function and logs every request it sees. Read finds the reader by name through
 * reflection, passes the client and the string values, and blocks on the returned task, so
 * assertions see either the result text or the reader's exception. The shared Asked list lets
 * tests check which addresses and Authorization headers were sent, and how many, including that
 * refused inputs send nothing. Page builds bank replies whose next links and page counts steer
 * ReadBank through its paging checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Xunit;

/// <summary>
/// The readers behind each tab's "Проверить чтение", each handed a client whose handler answers
/// from the test's own data, as the button hands them theirs.
/// </summary>
public class ConnectionsTests : IDisposable
{
    /// <summary>
    /// Stands in for the network: each request is logged and answered by Answer, and none leaves
    /// the process.
    /// </summary>
    sealed class Answers : HttpMessageHandler
    {
        public Func<HttpRequestMessage, string> Answer;
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancel)
        {
            // Logs the absolute address plus the Authorization header as text, such as "Basic …"
            // or "Bearer token", which is the form the assertions compare.
            Asked.Add(request.RequestUri.AbsoluteUri + " " + request.Headers.Authorization);
            string body = Answer(request);
            // A null answer becomes 401 Unauthorized with an empty body, and any string becomes
            // 200 OK with that body, so a test fakes a refused login by returning null.
            return Task.FromResult(new HttpResponseMessage(body == null ? HttpStatusCode.Unauthorized : HttpStatusCode.OK) { Content = new StringContent(body ?? "") });
        }
    }

    /// <summary>
    /// Static so the handler can reach it without a reference to the test. The constructor clears
    /// it because xUnit builds a new instance for each test.
    /// </summary>
    static readonly List<string> Asked = new List<string>();
    readonly Connections form;

    /// <summary>
    /// Touching Sandbox.Root runs its static constructor, which redirects the user folders before
    /// Connections is created.
    /// </summary>
    public ConnectionsTests() { Asked.Clear(); _ = Sandbox.Root; form = new Connections(); }

    public void Dispose() => form.Dispose();

    string Read(string reader, Func<HttpRequestMessage, string> answer, params string[] values)
    {
        using var client = new HttpClient(new Answers { Answer = answer });
        var read = typeof(Connections).GetMethod(reader, BindingFlags.NonPublic | BindingFlags.Instance);
        // The reader takes (HttpClient, string[]). GetAwaiter().GetResult() rethrows a faulted
        // task's exception as it is, not wrapped in AggregateException, so Assert.Throws can name
        // the exact type.
        return ((Task<string>)read.Invoke(form, new object[] { client, values })).GetAwaiter().GetResult();
    }

    static string Json(object value) => new JavaScriptSerializer().Serialize(value);

    [Fact]
    public void OneCCountsEntitySetsAndRefusesAnAddressOrReplyOutOfFormat()
    {
        const string edmx = "<edmx:Edmx xmlns:edmx=\"http://schemas.microsoft.com/ado/2007/06/edmx\"><edmx:DataServices><Schema><EntityContainer><EntitySet Name=\"A\"/><EntitySet Name=\"B\"/></EntityContainer></Schema></edmx:DataServices></edmx:Edmx>";
        Assert.Equal("Прочитана схема 1С. Доступно наборов данных: 2.", Read("ReadOneC", _ => edmx, "https://1c.example/base/odata/standard.odata/", "Иван", "пароль"));
        // The reader asks for $metadata under the given address, using Basic credentials built
        // from UTF-8 "user:password". The two EntitySet elements give the count 2.
        Assert.Equal("https://1c.example/base/odata/standard.odata/$metadata Basic " + Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes("Иван:пароль")), Asked.Single());
        // Plain http, user info in the address, a query string and a missing scheme are each
        // refused.
        foreach (string address in new[] { "http://1c.example/odata", "https://user@1c.example/odata", "https://1c.example/odata?x=1", "1c.example/odata" })
            Assert.Throws<ArgumentException>(() => Read("ReadOneC", _ => edmx, address, "Иван", "пароль"));
        // Asked still holds only the one request from the first read, so none of the refused
        // addresses reached the handler.
        Assert.Single(Asked);
        // A reply that is not EDMX metadata fails with FormatException instead of producing a
        // count.
        Assert.Throws<FormatException>(() => Read("ReadOneC", _ => "<html/>", "https://1c.example/odata", "Иван", "пароль"));
    }

    [Fact]
    public void IikoTakesATokenThenCountsOrganizations()
    {
        // The token request gets t-1. The organizations request is answered only when it carries
        // t-1 as its Authorization parameter; otherwise null gives 401.
        string result = Read("ReadIiko", r => r.RequestUri.AbsolutePath == "/api/v2/access_token" ? Json(new { token = "t-1" })
            : r.Headers.Authorization?.Parameter == "t-1" ? Json(new { organizations = new[] { new { id = "1" }, new { id = "2" } } }) : null, "app", "secret", "key");
        Assert.Equal("Организаций, доступных в iiko: 2.", result);
        Assert.Throws<HttpRequestException>(() => Read("ReadIiko", _ => null, "app", "wrong", "key"));
        // The good run left two requests. Exactly one more means the failed token request stopped
        // the reader before it asked for organizations.
        Assert.Single(Asked.Skip(2));
    }

    [Fact]
    public void GoogleRangeCountsRowsAndNeedsARange()
    {
        // Three entries in values, one of them empty, still count as 3 here.
        Assert.Equal("Диапазон прочитан. Строк с данными: 3.", Read("ReadSheet", _ => Json(new { range = "'Лист1'!A1:B5", values = new[] { new[] { "a" }, new string[0], new[] { "b" } } }), "book", "Лист1!A1:B5", "token"));
        // Once unescaped, the address shows the range placed in the path after values/ and the
        // token sent as Bearer.
        Assert.Equal("https://sheets.googleapis.com/v4/spreadsheets/book/values/Лист1!A1:B5 Bearer token", Uri.UnescapeDataString(Asked.Single()));
        Assert.Equal("Диапазон прочитан. Строк с данными: 0.", Read("ReadSheet", _ => Json(new { range = "'Лист1'!A1:B5" }), "book", "Лист1!A1:B5", "token"));
        // A reply without range is refused even though it has values.
        Assert.Throws<FormatException>(() => Read("ReadSheet", _ => Json(new { values = new[] { new[] { "a" } } }), "book", "A1", "token"));
    }

    [Fact]
    public void GoogleWholeWorkbookReadsGridSheetsInBlocksOf500()
    {
        // One GRID sheet of 1200 rows and one OBJECT sheet; only the grid sheet is read.
        var meta = new { sheets = new object[] {
            new { properties = new { title = "Варки 'зима'", sheetType = "GRID", gridProperties = new { rowCount = 1200, columnCount = 3 } } },
            new { properties = new { title = "Диаграмма", sheetType = "OBJECT" } } } };
        string result = Read("ReadSheet", r => r.RequestUri.AbsolutePath.Contains("/values/")
            ? Json(new { range = "x", values = new[] { new[] { "1" }, new string[0], new[] { "2" } } }) : Json(meta), "book", "*", "token");
        // Each of the three blocks answers with three rows, one of them empty, so 3 × 2 = 6 rows
        // with values.
        Assert.Equal("Прочитано листов: 1. Строк со значениями: 6.", result);
        // Skip(1) drops the metadata request. The title is quoted with its apostrophes doubled,
        // and its 1200 rows are split into 1:500, 501:1000 and 1001:1200.
        Assert.Equal(new[] { "'Варки ''зима'''!1:500", "'Варки ''зима'''!501:1000", "'Варки ''зима'''!1001:1200" },
            Asked.Skip(1).Select(a => Uri.UnescapeDataString(a.Split(' ')[0].Split(new[] { "/values/" }, StringSplitOptions.None)[1])));
    }

    /// <summary>
    /// Each account is given as "customerCode/accountId". A null next leaves Links empty, and total
    /// fills Meta.totalPages.
    /// </summary>
    static string Page(string next, int total, params string[] accounts) => Json(new
    {
        Data = new { Account = accounts.Select(a => new { customerCode = a.Split('/')[0], accountId = a.Split('/')[1] }) },
        Links = next == null ? (object)new { } : new { next },
        Meta = new { totalPages = total },
    });

    [Fact]
    public void TochkaFollowsPagesAndCountsTheCompanysAccountsOnce()
    {
        // The first request has no query and gets the next link "accounts?page=2". The follow-up
        // has a query and gets the last page.
        Func<HttpRequestMessage, string> bank = r => r.RequestUri.Query == ""
            ? Page("accounts?page=2", 2, "300000001/A", "300000002/B")
            : Page(null, 2, "300000001/A", "300000001/C");
        // Company 300000001 owns A on both pages and C on the second, so A is counted once, giving
        // 2.
        Assert.Equal("Счетов выбранного юрлица: 2.", Read("ReadBank", bank, "300000001", "token"));
        // The relative next link is resolved against the accounts address and sent with the same
        // Bearer token.
        Assert.Equal("https://enter.tochka.com/uapi/open-banking/v1.0/accounts?page=2 Bearer token", Asked[1]);
        Assert.Equal("Доступных счетов выбранного юрлица в ответе нет.", Read("ReadBank", bank, "300000003", "token"));
    }

    [Fact]
    public void TochkaRefusesBadCodesLinksAndAccounts()
    {
        // Letters, ten digits and a minus sign are each refused before any request is made.
        foreach (string code in new[] { "12a", "1234567890", "-1" })
            Assert.Throws<ArgumentException>(() => Read("ReadBank", _ => Page(null, 1), code, "token"));
        Assert.Empty(Asked);
        // A next link is refused when it names another host or another path.
        Assert.Throws<FormatException>(() => Read("ReadBank", _ => Page("https://evil.example/uapi/open-banking/v1.0/accounts", 2), "1", "token"));
        Assert.Throws<FormatException>(() => Read("ReadBank", _ => Page("/uapi/open-banking/v1.0/other", 2), "1", "token"));
        // Page one links to ?page=2, which links back to the first page's address, and this loop
        // is refused.
        Assert.Throws<FormatException>(() => Read("ReadBank", r => Page(r.RequestUri.Query == "" ? "?page=2" : "accounts", 2), "1", "token"));
        // Meta claims three pages but no next link follows the first, so the reader reports a
        // partial list instead of a count.
        Assert.Equal("Банк вернул только часть списка. Количество счетов не подтверждено.", Read("ReadBank", _ => Page(null, 3, "1/A"), "1", "token"));
        var data = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(Page(null, 1, "1/ "));
        // An account id that is only a space makes CollectBankAccounts throw for the matching
        // company code.
        Assert.Throws<FormatException>(() => Connections.CollectBankAccounts((IDictionary<string, object>)data["Data"], "1", new HashSet<string>()));
    }
}
