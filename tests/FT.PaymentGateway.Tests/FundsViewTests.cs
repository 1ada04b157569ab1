/*
 * Each test drives the Funds View through Site. It opens a new user's page from the start link,
 * then posts back fields and checks the rendered grids, labels, messages, database rows, log text,
 * mail files and the RMS queue. Every test creates its own user with Site.NewUser, and several
 * also create a second user whose amounts must not appear, which proves the page shows only the
 * opened user's rows. Ledger amounts are kept in hundredths of a rupee, so NewUser(1000, 500)
 * stores 100000 and 50000, shown as 1,000.00 and 500.00. Each postback builds on the previous
 * response, so the steps inside a test must run in order on the same Site.
 */
using System.Text;
using Xunit;

public class FundsViewTests
{
    [Fact]
    public void OpensTheFundsViewFromTheStartLinkAndRefreshes()
    {
        string user = Site.NewUser(1000, 500);
        // Blocks are negative ledger rows in hundredths: -10000 on product 7 (IPO) shows as 100.00
        // in a less row and takes the IPO balance from 1,000 to 900.00.
        Site.Sql("INSERT INTO ledger (\"sUserId\", \"nProductCode\", \"nAmount\", \"sDescription\") VALUES (@u, 7, -10000, 'Fund blocked for IPO'), (@u, 8, -2000, 'Fund blocked for MF')", ("u", user));
        var site = new Site().Open(user);

        // The grid sits inside the user control, so its rendered id carries the FTReportGridUC1_
        // prefix.
        string grid = site.Table("FTReportGridUC1_gvReport");
        Assert.Contains("<th scope=\"col\"></th><th scope=\"col\">Particulars</th><th scope=\"col\">IPO</th><th scope=\"col\">Mutual Fund</th>", grid);
        // The deposit row has a blank first cell, one column per product, and then the total:
        // 1,000.00 + 500.00 = 1,500.00.
        Assert.Contains("<td>&nbsp;</td><td class=\"fvAdd\">Deposit</td><td>1,000.00</td><td>500.00</td><td>1,500.00</td>", grid);
        Assert.Contains("<td class=\"fvAdd\">ADD</td><td class=\"fvAdd\">Funds allocated in</td>", grid);
        // NA fills a product column that has no entry of that description; the last column is
        // still the row total.
        Assert.Contains("<td class=\"fvLess\">Fund blocked for IPO</td><td>100.00</td><td>NA</td><td>100.00</td>", grid);
        Assert.Contains("<td class=\"fvLess\">Fund blocked for MF</td><td>NA</td><td>20.00</td><td>20.00</td>", grid);
        string balances = site.Table("gvProductBalance");
        Assert.Contains("<td>&nbsp;IPO</td><td>900.00</td>", balances);
        Assert.Contains("<td>&nbsp;Mutual Fund</td><td>480.00</td>", balances);
        // A user created with only IPO and Mutual Fund gets no Trading row.
        Assert.DoesNotContain("Trading", balances);
        Assert.Equal("Select,IPO,Mutual Fund", site.Options("ddlMoveFrom"));
        Assert.Equal("Select,IPO,Mutual Fund", site.Options("ddlWDFrom"));
        Assert.Contains("Funds moved between products", site.Page);
        Assert.Contains("Withdrawn funds reach your bank account", site.Page);
        // An active user's allocate and withdraw buttons carry no disabled attribute.
        Assert.DoesNotMatch("<input[^>]*disabled[^>]*id=\"btn(Allocate|Withdraw)Funds\"", site.Page);

        // Refresh posts back and must stay on FundsView.aspx with the balances unchanged.
        site.Post(("btnRefresh", "Refresh"));
        Assert.EndsWith("/FundsView.aspx", site.Response.RequestMessage.RequestUri.AbsolutePath);
        Assert.Contains("<td>&nbsp;Mutual Fund</td><td>480.00</td>", site.Table("gvProductBalance"));
    }

    [Fact]
    public void SessionCheckByProduct()
    {
        string user = Site.NewUser(100, 100);
        // Each case pairs a Product value and a session id with the line the PGLog must gain. A
        // null Session makes Open send the user's real "S-<user>" session, and a null Product
        // leaves the parameter out.
        var cases = new (string Product, string Session, string Logged)[]
        {
            ("NETNET", "wrong", "Session is invalid for netnet user"),
            ("DIET", "wrong", "Session is invalid for Diet user"),
            (null, null, "Product not passed"),
            ("XYZ", null, "It is passed as XYZ"),
        };
        foreach (var (product, session, logged) in cases)
        {
            // The log is read before the request so that the Substring past its old length
            // searches only what this request wrote.
            string log = Site.Log("PGLog");
            var site = new Site().Open(user, product, session);
            Assert.EndsWith("/Error.aspx", site.Response.RequestMessage.RequestUri.AbsolutePath);
            Assert.Contains(logged, Site.Log("PGLog").Substring(log.Length));
        }
        // With Product IPO, a wrong session id still reaches the page.
        Assert.Contains("gvProductBalance", new Site().Open(user, "IPO", "wrong").Page);
    }

    [Fact]
    public void InactiveUserCannotAllocateOrWithdraw()
    {
        // inactive: true must render both buttons with disabled="disabled".
        var site = new Site().Open(Site.NewUser(100, 100, inactive: true));
        Assert.Matches("<input[^>]*disabled=\"disabled\"[^>]*id=\"btnAllocateFunds\"", site.Page);
        Assert.Matches("<input[^>]*disabled=\"disabled\"[^>]*id=\"btnWithdrawFunds\"", site.Page);
    }

    [Fact]
    public void ExportsTheFundsViewToExcel()
    {
        // This second user's 2,222.00 deposit must not appear in the first user's export.
        string other = Site.NewUser(2222, 0);
        var site = new Site().Open(Site.NewUser(1234, 56));
        // An image button posts its click as name.x and name.y coordinates, and the click event is
        // raised from these.
        site.Post(("FTReportGridUC1$ibtnExport.x", "1"), ("FTReportGridUC1$ibtnExport.y", "1"));

        Assert.Equal("application/vnd.ms-excel", site.Response.Content.Headers.ContentType.MediaType);
        // The page passes the name FundsView, and the control appends .xls to it.
        Assert.Contains("filename=FundsView.xls", site.Response.Content.Headers.GetValues("Content-Disposition").Single());
        Assert.Contains("<td class=\"fvAdd\">Deposit</td><td>1,234.00</td><td>56.00</td><td>1,290.00</td>", site.Page);
        Assert.Contains("<td>NA</td>", site.Page);
        Assert.DoesNotContain("2,222.00", site.Page);
        // The export answers with the rendered grid only, so no page markup such as the form
        // appears.
        Assert.DoesNotContain("<form", site.Page);
    }

    [Fact]
    public void EmailsTheFundsView()
    {
        string user = Site.NewUser(4321, 65);
        // A mail for another user is sent first, so the To filter and Assert.Single prove each
        // mail reaches only its own user.
        new Site().Open(Site.NewUser(3333, 0)).Post(("FTReportGridUC1$btnEmail", "Email"));
        new Site().Open(user).Post(("FTReportGridUC1$btnEmail", "Email"));

        // Mails are written as files under App_Data/Mail, so each file's text holds the headers
        // and the HTML body.
        var mails = Directory.GetFiles(Path.Combine(Site.AppData, "Mail")).Select(File.ReadAllText).Where(m => m.Contains("To: " + user + "@example.com")).ToList();
        Assert.Single(mails);
        Assert.Contains("Subject: Funds View", mails[0]);
        Assert.Contains("<td class=\"fvAdd\">Deposit</td><td>4,321.00</td><td>65.00</td><td>4,386.00</td>", mails[0]);
        Assert.DoesNotContain("3,333.00", mails[0]);
    }

    [Fact]
    public void AllocatesFundsBetweenProducts()
    {
        string user = Site.NewUser(1000, 500);
        var site = new Site().Open(user);
        // __EVENTTARGET names the dropdown so the postback raises its change handler; value 8 is
        // Mutual Fund.
        site.Post(("__EVENTTARGET", "ddlMoveFrom"), ("ddlMoveFrom", "8"));
        Assert.Equal("500.00", site.Text("lblFromBalance"));
        // Once Mutual Fund is the source, the target list offers only the other product.
        Assert.Equal("Select,IPO", site.Options("ddlMoveTo"));
        site.Post(("__EVENTTARGET", "ddlMoveTo"), ("ddlMoveTo", "7"));
        Assert.Equal("1000.00", site.Text("lblToBalance"));
        // Moving 100 from Mutual Fund to IPO: IPO 1,000 becomes 1100.00 and Mutual Fund 500
        // becomes 400.00.
        site.Post(("txtAllocAmount", "100"), ("btnSubmitAllocateFund", "Submit"));

        Assert.Equal(Site.Message("PG16"), site.Text("lblMessage"));
        Assert.Contains("<td>&nbsp;IPO</td><td>1100.00</td>", site.Table("gvProductBalance"));
        Assert.Contains("<td>&nbsp;Mutual Fund</td><td>400.00</td>", site.Table("gvProductBalance"));
        Assert.Contains("Funds allocated in</td><td>100.00</td><td>0.00</td>", site.Table("FTReportGridUC1_gvReport"));
        // The request stores 100 rupees as 10000 hundredths, from product 8 to product 7.
        Assert.Equal(1L, Site.Sql("SELECT count(*) FROM fund_request WHERE \"sUserId\" = @u AND \"nFromProductCode\" = 8 AND \"nToProductCode\" = 7 AND \"nAmount\" = 10000", ("u", user)));
        // Two ledger rows carry the request's sTranReqId.
        Assert.Equal(2L, Site.Sql("SELECT count(*) FROM ledger l JOIN fund_request r USING (\"sTranReqId\") WHERE r.\"sUserId\" = @u", ("u", user)));
        AssertRmsRequest(user);
    }

    [Fact]
    public void AllocationResetsOnSelectAndRefusesZeroOrLessMoreThanTheBalanceAndAFailedMove()
    {
        string user = Site.NewUser(1000, 500);
        var site = new Site().Open(user);
        site.Post(("__EVENTTARGET", "ddlMoveFrom"), ("ddlMoveFrom", "8"));
        site.Post(("__EVENTTARGET", "ddlMoveTo"), ("ddlMoveTo", "7"));
        // Choosing value 0 (Select) as the source resets both balance labels to 0.00.
        site.Post(("__EVENTTARGET", "ddlMoveFrom"), ("ddlMoveFrom", "0"));
        Assert.Equal("0.00", site.Text("lblFromBalance"));
        Assert.Equal("0.00", site.Text("lblToBalance"));

        site.Post(("__EVENTTARGET", "ddlMoveFrom"), ("ddlMoveFrom", "8"));
        site.Post(("__EVENTTARGET", "ddlMoveTo"), ("ddlMoveTo", "7"));
        // Zero and negative amounts both get PG14, while 500.01 exceeds the 500.00 Mutual Fund
        // balance and gets PG11.
        site.Post(("txtAllocAmount", "0"), ("btnSubmitAllocateFund", "Submit"));
        Assert.Equal(Site.Message("PG14"), site.Text("lblMessage"));
        site.Post(("txtAllocAmount", "-100"), ("btnSubmitAllocateFund", "Submit"));
        Assert.Equal(Site.Message("PG14"), site.Text("lblMessage"));
        site.Post(("txtAllocAmount", "500.01"), ("btnSubmitAllocateFund", "Submit"));
        Assert.Equal(Site.Message("PG11"), site.Text("lblMessage"));
        // With the target set back to Select, a valid amount is still refused, with PG17.
        site.Post(("__EVENTTARGET", "ddlMoveTo"), ("ddlMoveTo", "0"));
        site.Post(("txtAllocAmount", "100"), ("btnSubmitAllocateFund", "Submit"));
        Assert.Equal(Site.Message("PG17"), site.Text("lblMessage"));
        // None of the refused attempts writes a request, and the ledger keeps only the two
        // deposits.
        Assert.Equal(0L, Site.Sql("SELECT count(*) FROM fund_request WHERE \"sUserId\" = @u", ("u", user)));
        Assert.Equal(2L, Site.Sql("SELECT count(*) FROM ledger WHERE \"sUserId\" = @u", ("u", user)));
    }

    [Fact]
    public void WithdrawsWithinTheBalance()
    {
        string user = Site.NewUser(1000, 500);
        var site = new Site().Open(user);
        site.Post(("__EVENTTARGET", "ddlWDFrom"), ("ddlWDFrom", "8"));
        Assert.Equal("500.00", site.Text("lblWDBalance"));
        // A withdrawal of 50 from Mutual Fund takes its balance from 500 to 450.00.
        site.Post(("txtWDAmount", "50"), ("btnWDSubmit", "Submit"));

        Assert.Equal(Site.Message("PG21"), site.Text("lblMessage"));
        Assert.Contains("<td>&nbsp;Mutual Fund</td><td>450.00</td>", site.Table("gvProductBalance"));
        Assert.Contains("Funds withdrawn</td><td>0.00</td><td>50.00</td>", site.Table("FTReportGridUC1_gvReport"));
        // The withdrawal request is stored as -5000 (50 rupees) with status P.
        Assert.Equal("P", Site.Sql("SELECT \"sStatus\" FROM fund_request WHERE \"sUserId\" = @u AND \"nAmount\" = -5000", ("u", user)));
        AssertRmsRequest(user);
    }

    [Fact]
    public void WithdrawsBeyondTheBalanceFromThePriorityProducts()
    {
        string user = Site.NewUser(1000, 500);
        var site = new Site().Open(user);
        site.Post(("__EVENTTARGET", "ddlWDFrom"), ("ddlWDFrom", "8"));
        // 700 exceeds the 500 Mutual Fund balance, so PG25 reports a withdrawal that also draws on
        // IPO.
        site.Post(("txtWDAmount", "700"), ("btnWDSubmit", "Submit"));

        Assert.Equal(Site.Message("PG25"), site.Text("lblMessage"));
        // All 500 comes from Mutual Fund (-50000) and the remaining 200 from IPO (-20000);
        // string_agg orders the rows by product code.
        Assert.Equal("7:-20000,8:-50000", Site.Sql("SELECT string_agg(r.\"nFromProductCode\" || ':' || l.\"nAmount\", ',' ORDER BY r.\"nFromProductCode\") FROM fund_request r JOIN ledger l USING (\"sTranReqId\") WHERE r.\"sUserId\" = @u", ("u", user)));
    }

    [Fact]
    public void WithdrawalRefusesWhatNothingCoversAZeroOrLessAmountAndAManagerDown()
    {
        // Here IPO 100 + Mutual Fund 500 = 600, so nothing covers 700 and PG26 results.
        string user = Site.NewUser(100, 500);
        var site = new Site().Open(user);
        site.Post(("__EVENTTARGET", "ddlWDFrom"), ("ddlWDFrom", "8"));
        site.Post(("txtWDAmount", "700"), ("btnWDSubmit", "Submit"));
        Assert.Equal(Site.Message("PG26"), site.Text("lblMessage"));
        site.Post(("__EVENTTARGET", "ddlWDFrom"), ("ddlWDFrom", "8"));
        site.Post(("txtWDAmount", "0"), ("btnWDSubmit", "Submit"));
        Assert.Equal(Site.Message("PG14"), site.Text("lblMessage"));
        site.Post(("txtWDAmount", "-50"), ("btnWDSubmit", "Submit"));
        Assert.Equal(Site.Message("PG14"), site.Text("lblMessage"));
        // Only the two deposit rows remain after the refusals.
        Assert.Equal(2L, Site.Sql("SELECT count(*) FROM ledger WHERE \"sUserId\" = @u", ("u", user)));

        // managerStatus "1" creates an ODIN user whose manager has that status, and even a 50
        // withdrawal within the balance is refused with PG15 and writes no ledger row.
        string odin = Site.NewUser(100, 500, managerStatus: "1");
        site = new Site().Open(odin);
        site.Post(("__EVENTTARGET", "ddlWDFrom"), ("ddlWDFrom", "8"));
        site.Post(("txtWDAmount", "50"), ("btnWDSubmit", "Submit"));
        Assert.Equal(Site.Message("PG15"), site.Text("lblMessage"));
        Assert.Equal(2L, Site.Sql("SELECT count(*) FROM ledger WHERE \"sUserId\" = @u", ("u", odin)));
    }

    // The 97-byte request the page writes for RMS: message code, dealer code, user id, group code and id, type 7, request id.
    static void AssertRmsRequest(string user)
    {
        // TakeQueue drains every message, and Single requires exactly one whose user id field at
        // offset 30 matches this user.
        var request = Site.TakeQueue().Single(m => Encoding.ASCII.GetString(m.Body, 30, user.Length) == user);
        Assert.Equal("RMSQSRequestMsg", request.Label);
        // BitConverter reads the message code in the machine's byte order.
        Assert.Equal(30180, BitConverter.ToInt16(request.Body, 7));
        Assert.Equal("D01", Encoding.ASCII.GetString(request.Body, 24, 3));
        Assert.Equal("GC1", Encoding.ASCII.GetString(request.Body, 46, 3));
        Assert.Equal("G1", Encoding.ASCII.GetString(request.Body, 52, 2));
        // The type is an Int32 at offset 68, and the request id fills the 25 bytes from 72 to the
        // end at 97.
        Assert.Equal(7, BitConverter.ToInt32(request.Body, 68));
        // The request id starts with "<user>-7-", which is 12 characters for a 9-character user
        // and leaves 13 for the rest.
        Assert.StartsWith(user + "-7-", Encoding.ASCII.GetString(request.Body, 72, 25));
    }
}
