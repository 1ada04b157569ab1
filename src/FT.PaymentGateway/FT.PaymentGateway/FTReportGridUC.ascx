<%@ Control Language="C#" AutoEventWireup="true" Inherits="FTReportGridUC" %>
<div>
    <asp:ImageButton ID="ibtnExport" runat="server" ImageUrl="~/images/blank.gif" AlternateText="Export to Excel" OnClick="ibtnExport_Click" />
    <asp:Button ID="btnEmail" runat="server" Text="Email" OnClick="btnEmail_Click" />
</div>
<asp:GridView ID="gvReport" runat="server" OnRowDataBound="gvReport_RowDataBound" />
