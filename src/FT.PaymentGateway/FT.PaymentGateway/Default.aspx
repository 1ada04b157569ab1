<%@ Page Language="C#" %>
<script runat="server">
    // The start: a fresh session holding what the start link passes, then the Funds View.
    protected void Page_Load(object sender, EventArgs e)
    {
        Session.Clear();
        foreach (string key in new string[] { "UserID", "GroupId", "Product", "SessionID", "DealerCode", "GroupCode" })
        {
            Session[key] = Request.QueryString[key];
        }
        Response.Redirect("FundsView.aspx", false);
    }
</script>
