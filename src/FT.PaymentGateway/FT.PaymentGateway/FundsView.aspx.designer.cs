using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;

public partial class PG_FundsView
{
    protected HiddenField hidErrMsgTitle;
    protected HiddenField hdClientId;
    protected HiddenField hdGroupId;
    protected HiddenField hdDealerCode;
    protected HiddenField hdGroupCode;
    protected HiddenField hdbalance;
    protected Label lblMessage;
    protected FTReportGridUC FTReportGridUC1;
    protected GridView gvProductBalance;
    protected Button btnAllocateFunds;
    protected Button btnWithdrawFunds;
    protected HtmlGenericControl dvAllocateFund;
    protected DropDownList ddlMoveFrom;
    protected Label lblFromBalance;
    protected DropDownList ddlMoveTo;
    protected Label lblToBalance;
    protected TextBox txtAllocAmount;
    protected HtmlGenericControl dvWithdrawFund;
    protected DropDownList ddlWDFrom;
    protected Label lblWDBalance;
    protected TextBox txtWDAmount;
}
