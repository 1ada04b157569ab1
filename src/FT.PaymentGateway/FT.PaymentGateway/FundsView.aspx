<%@ Page Language="C#" AutoEventWireup="true" Inherits="PG_FundsView" EnableEventValidation="false" %>
<%@ Register Src="~/FTReportGridUC.ascx" TagName="FTReportGridUC" TagPrefix="uc1" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Funds View</title>
    <style type="text/css">
        .fvAdd { color: #060; } .fvLess { color: #900; } .tcR { color: #c00; } .tcB { color: #006; }
    </style>
    <script type="text/javascript">
        // The move lists call these before their postback: a new product clears the amount typed for the old one.
        function ChangeMoveFromProduct(ddl) { document.getElementById('txtAllocAmount').value = ''; }
        function ChangeMoveToProduct(ddl) { document.getElementById('txtAllocAmount').value = ''; }
        function ShowPanel(id) {
            document.getElementById('dvAllocateFund').style.display = id == 'dvAllocateFund' ? 'block' : 'none';
            document.getElementById('dvWithdrawFund').style.display = id == 'dvWithdrawFund' ? 'block' : 'none';
            return false;
        }
    </script>
</head>
<body>
    <form id="form1" runat="server">
        <asp:HiddenField ID="hidErrMsgTitle" runat="server" />
        <asp:HiddenField ID="hdClientId" runat="server" />
        <asp:HiddenField ID="hdGroupId" runat="server" />
        <asp:HiddenField ID="hdDealerCode" runat="server" />
        <asp:HiddenField ID="hdGroupCode" runat="server" />
        <asp:HiddenField ID="hdbalance" runat="server" />
        <h3>Funds View</h3>
        <asp:Label ID="lblMessage" runat="server" />
        <uc1:FTReportGridUC ID="FTReportGridUC1" runat="server" />
        <asp:GridView ID="gvProductBalance" runat="server" OnRowDataBound="gvProductBalance_RowDataBound" />
        <asp:Button ID="btnAllocateFunds" runat="server" Text="Allocate Funds" OnClick="btnAllocateFunds_Click" OnClientClick="return ShowPanel('dvAllocateFund');" />
        <asp:Button ID="btnWithdrawFunds" runat="server" Text="Withdraw Funds" OnClientClick="return ShowPanel('dvWithdrawFund');" />
        <asp:Button ID="btnRefresh" runat="server" Text="Refresh" OnClick="btnRefresh_Click" />
        <div id="dvAllocateFund" runat="server" style="display: none">
            Move from <asp:DropDownList ID="ddlMoveFrom" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlMoveFrom_SelectedIndexChanged" />
            Balance <asp:Label ID="lblFromBalance" runat="server" Text="0.00" />
            Move to <asp:DropDownList ID="ddlMoveTo" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlMoveTo_SelectedIndexChanged" />
            Balance <asp:Label ID="lblToBalance" runat="server" Text="0.00" />
            Amount <asp:TextBox ID="txtAllocAmount" runat="server" Enabled="false" />
            <asp:Button ID="btnSubmitAllocateFund" runat="server" Text="Submit" OnClick="btnSubmitAllocateFund_Click" />
            <div id="CustArea11Alloc" runat="server"></div>
        </div>
        <div id="dvWithdrawFund" runat="server" style="display: none">
            Withdraw from <asp:DropDownList ID="ddlWDFrom" runat="server" AutoPostBack="true" OnSelectedIndexChanged="ddlWDFrom_SelectedIndexChanged" />
            Balance <asp:Label ID="lblWDBalance" runat="server" Text="0.00" />
            Amount <asp:TextBox ID="txtWDAmount" runat="server" />
            <asp:Button ID="btnWDSubmit" runat="server" Text="Submit" OnClick="btnWDSubmit_Click" />
            <div id="CustArea12Withdrawal" runat="server"></div>
        </div>
        <script type="text/javascript">
            // A panel whose product is picked stays open across its postbacks.
            if (document.getElementById('ddlMoveFrom').value != '0') ShowPanel('dvAllocateFund');
            else if (document.getElementById('ddlWDFrom').value != '0') ShowPanel('dvWithdrawFund');
        </script>
    </form>
</body>
</html>
