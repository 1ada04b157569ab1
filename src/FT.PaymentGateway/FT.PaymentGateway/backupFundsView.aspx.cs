/*
 * Shows a user's funds ledger and per-product balances, and lets the user move money between
 * products or withdraw it from one product. On the first load it checks the session values, then
 * binds the ledger grid, the balance grid and the three product dropdowns. On every request it
 * enables or disables the allocate and withdraw buttons from the user's allowed products. Dropdown
 * change handlers put balances into labels, and the submit handlers read those labels back as the
 * limit for the amount. Each submit runs two stored procedures in one SQL transaction and then
 * writes a binary request to a message queue. Amounts are stored in hundredths and shown divided
 * by 100.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using System.Web.UI.HtmlControls;
using System.Data;
using System.IO;
using System.Text;
using System.Data.SqlClient;

using FT.TradingBL;
using FT.GenericBL;
using Microsoft.Practices.EnterpriseLibrary.Data;
using ManagingProfile;
using System.Web.Profile;

using FT;
using MSMQHandler;
using PGRMS;

public partial class PG_FundsView : FT.PaymentGateway.BasePage
{
    /// <summary>
    /// Set to objUser.OdinUser by the fill methods and submit handlers before they branch on it.
    /// Page fields are rebuilt on every request, so until one of those methods runs in the current
    /// request it holds its default of true.
    /// </summary>
    protected bool bUserFlag = true;

    /// <summary>
    /// Runs on every request. Session checks and first binding happen only on the initial GET,
    /// while button enablement is recomputed on postbacks as well.
    /// </summary>
    protected void Page_Load(object sender, EventArgs e)
    {
        try
        {
            // Handlers attached in code are not kept across requests, so they are subscribed again
            // each time. If they were subscribed only on the first load, row formatting, export
            // and email would stop working after the first postback.
            FTReportGridUC1.gvRowEvent += new EventHandler<GridViewRowEventArgs>(FTReportGridUC1_gvRowEvent);
            FTReportGridUC1.gvExportEvent += new EventHandler<ImageClickEventArgs>(FTReportGridUC1_gvExportEvent);
            FTReportGridUC1.gvEmailEvent += new EventHandler<EventArgs>(FTReportGridUC1_gvEmailEvent);

            // Each list passes itself to the page's script function when the user changes the
            // selection.
            ddlMoveFrom.Attributes.Add("onchange", "javascript:ChangeMoveFromProduct(this);");
            ddlMoveTo.Attributes.Add("onchange", "javascript:ChangeMoveToProduct(this);");

            // The message label keeps its text in view state, so it is cleared here to stop an
            // earlier result from showing again on the next postback.
            lblMessage.Text = "";
            hidErrMsgTitle.Value = base.ErrorMessageTitle;

            // Hidden fields, dropdown items and label text set inside this block are kept across
            // postbacks by view state, so this block does not need to run again.
            if (!Page.IsPostBack)
            {
                #region PageLoad

                #region UserIDGroupID

                string sError = "";
                lblMessage.Text = "";

                // A missing UserID stops the page. The hidden field filled here is the client id
                // that BindFundsView and the session-id check use.
                if (Session["UserID"] != null)
                {
                    hdClientId.Value = Convert.ToString(Session["UserID"]);
                }
                else
                {
                    sError = "User Id not passed";
                    LogWriter.WriteLog("FundsTransfer.aspx", "Page_Load", sError, "PG");
                    // Passing false to Redirect avoids ending the response with a thread abort,
                    // and the return skips the rest of the load.
                    Response.Redirect("Error.aspx", false);
                    return;
                }
                // GroupId is optional. When it is absent, the hidden field keeps the value from
                // the markup.
                if (Session["GroupId"] != null)
                {
                    hdGroupId.Value = Convert.ToString(Session["GroupId"]);
                }
                // Convert.ToString turns a missing session value into an empty string.
                // SendFundAllocationRequest treats an empty dealer or group code as "do not
                // queue".
                hdDealerCode.Value = Convert.ToString(Session["DealerCode"]);
                hdGroupCode.Value = Convert.ToString(Session["GroupCode"]);

                #endregion UserIDGroupID

                #region Check Session Parameters

                string sProduct = "";
                string sSessionIdPassed = "";
                string sSessionIdActual = "";
                bool bReturn = true;
                // The expected session id is built from the client and group ids and is compared
                // below with the value the session carries.
                sSessionIdActual = FT.iNetNet.CommonMethods.GetSessionId(hdClientId.Value, hdGroupId.Value,0);


                // Product and SessionID are both required, and each missing value logs its own
                // error before redirecting.
                if (Session["Product"] != null)
                {
                    sProduct = Session["Product"].ToString();
                }
                else
                {
                    sError = "Product not passed";
                    LogWriter.WriteLog("FundsTransfer.aspx", "Page_Load", sError, "PG");
                    Response.Redirect("Error.aspx", false);
                    return;
                }
                if (Session["SessionID"] != null)
                {
                    sSessionIdPassed = Session["SessionID"].ToString();
                }
                else
                {
                    sError = "Key not passed";
                    LogWriter.WriteLog("FundsTransfer.aspx", "Page_Load", sError, "PG");
                    Response.Redirect("Error.aspx", false);
                    return;
                }

                #region check for diet
                // Products are compared after trimming and upper-casing. DIET, NETNET, NETNETSL,
                // NETNETSLEXE and SSO must have a matching session id, IPO and MUTUALFUND pass
                // without that check, and any other value is rejected.
                if (sProduct.Trim().ToUpper() == "DIET")
                {
                    if (sSessionIdPassed != sSessionIdActual)
                    {
                        sError = "Page Load: Session is invalid for Diet user.";
                        bReturn = false;
                    }
                }
                #endregion

                #region check for IPO
                else if (sProduct.Trim().ToUpper() == "IPO" || sProduct.Trim().ToUpper() == "MUTUALFUND")
                {
                    bReturn = true;
                }
                #endregion

                #region check for netnet/netnetsl/netnetslexe user
                else if ((sProduct.Trim().ToUpper() == "NETNET") ||
                    (sProduct.Trim().ToUpper() == "NETNETSL") ||
                    (sProduct.Trim().ToUpper() == "NETNETSLEXE"))
                {
                    if (sSessionIdPassed != sSessionIdActual)
                    {
                        sError = "Page Load: Session is invalid for netnet user.";
                        bReturn = false;
                    }
                }
                #endregion

                #region check for SSO user
                else if (sProduct.Trim().ToUpper() == "SSO")
                {
                    if (sSessionIdPassed != sSessionIdActual)
                    {
                        sError = "Page Load: Session is invalid for SSO user.";
                        bReturn = false;
                    }
                }
                #endregion

                #region default case
                else
                {
                    // The rejected product value is added to the logged message so the log shows
                    // exactly what arrived.
                    sError = "Error Page Load: Value of QueryString 'Product' is not valid. It is passed as ";
                    sError = sError + sProduct;
                    bReturn = false;


                }
                #endregion

                // All failed checks leave through this one branch, which logs the error and
                // redirects.
                if (bReturn == false)
                {
                    LogWriter.WriteLog("FundsView.aspx", "Page_Load", sError, "PG");
                    Response.Redirect("Error.aspx", false);
                    return;
                }
                #endregion Check Session Parameters
                // The ledger grid and the balance grid are bound first. FillMoveFromCombo also
                // puts the Select placeholder into the move-to list, so that list is never empty
                // before a source product is chosen.
                FTReportGridUC1.BindReportGrid(BindFundsView());
                CreateProductBalanceTable();
                FillMoveFromCombo();
                FillWithdrawFromCombo();
                #endregion
            }

            #region hide allocate fund and withdraw fund if perm not applicable
            // The block below runs on every request, so the button state follows the current
            // allowed products and product tables after each postback.
            User objUser = SessionManager.GetLoggedinUser;
            DataTable dtProduct = Reports.GetProducts(GenericConfigManager.PG_CONN_STRING, "non_odinuser");
            DataTable dtProductWithdraw = Reports.GetWithdrawProducts(GenericConfigManager.PG_CONN_STRING, "non_odinuser");
          
            // Copying the dictionary lets key "2" be removed without changing the user's own
            // ProductsAllowed collection.
            Dictionary<string, string> dictAllowedProducts = new Dictionary<string, string>(objUser.ProductsAllowed);
          
            // When the configuration flag is set, key "2" is dropped here and so is left out of
            // every filter built below.
            if (dictAllowedProducts.ContainsKey("2") && MFConfigManager.IS_ONLY_RTA_DIRECT_TRANSFER_MODE)
            {
                dictAllowedProducts.Remove("2");
            }
            // Moving money needs one product to move from and another to move to. An
            // allowed-product count of 0 or 1 therefore disables the allocate button, as does an
            // empty product table.
            if (dtProduct.Rows.Count == 0 || dictAllowedProducts.Count == 1 || dictAllowedProducts.Count == 0)
            {
                btnAllocateFunds.Enabled = false;
            }
            else if (dictAllowedProducts.Count > 0)
            {
                StringBuilder sbExchange = new StringBuilder();
                System.Collections.IEnumerator enumExchange = dictAllowedProducts.Keys.GetEnumerator();
                string sExchange = string.Empty;

                // Keys "2" and "3" become product ids "8" and "7". For example, the keys {"2","3"}
                // build the DataTable.Select filter "nFromProductId in (8,7)".
                while (enumExchange.MoveNext())
                {
                    if (Convert.ToString(enumExchange.Current) == "2")
                        sExchange = "8";
                    else if (Convert.ToString(enumExchange.Current) == "3")
                        sExchange = "7";
                    sbExchange.Append((sExchange + ","));
                }

                // The trailing comma is removed, the parenthesis is closed, and the column prefix
                // is added at the front.
                sbExchange.Remove(sbExchange.Length - 1, 1);
                sbExchange.Append(")");
                sbExchange.Insert(0, "nFromProductId in (");
          
                // The button is enabled only if at least one product row matches the filter.
                System.Collections.IEnumerator enumerator = dtProduct.Select(sbExchange.ToString()).GetEnumerator();

                if (enumerator.MoveNext())
                {
                    btnAllocateFunds.Enabled = true;
                }
                else
                {
                    btnAllocateFunds.Enabled = false;
                }
            }


            // Unlike allocation, withdrawal needs only one allowed product, so only a count of 0
            // disables the button here.
            if (dtProductWithdraw.Rows.Count == 0 || dictAllowedProducts.Count == 0)
            {
                btnWithdrawFunds.Enabled = false;
            }
            else if (dictAllowedProducts.Count > 0)
            {
                StringBuilder sbWithdraw = new StringBuilder();
                System.Collections.IEnumerator enumWithdraw = dictAllowedProducts.Keys.GetEnumerator();
                string sExchangeWithdraw = string.Empty;

                // This uses the same key-to-id mapping as the allocation filter above, but applies
                // it to the withdrawal product table.
                while (enumWithdraw.MoveNext())
                {
                    if (Convert.ToString(enumWithdraw.Current) == "2")
                        sExchangeWithdraw = "8";
                    else if (Convert.ToString(enumWithdraw.Current) == "3")
                        sExchangeWithdraw = "7";
                    sbWithdraw.Append((sExchangeWithdraw + ","));
                }
                sbWithdraw.Remove(sbWithdraw.Length - 1, 1);
                sbWithdraw.Append(")");
                sbWithdraw.Insert(0, "nFromProductId in (");
          
                System.Collections.IEnumerator enumeratorWithdraw = dtProductWithdraw.Select(sbWithdraw.ToString()).GetEnumerator();

                if (enumeratorWithdraw.MoveNext())
                {
                    btnWithdrawFunds.Enabled = true;
                }
                else
                {
                    btnWithdrawFunds.Enabled = false;
                }
            }
            #endregion
            // An inactive user has both buttons disabled, whatever the product checks above
            // decided.
            if (IsInactiveUser)
            {
                btnAllocateFunds.Enabled = false;
                btnWithdrawFunds.Enabled = false;
            }
            
        }
        catch (Exception ex)
        {
            // Exceptions are only logged. The page still renders with whatever state had been set
            // before the failure.
            ErrorLog.WriteLog("PG_FundsView.aspx", "Page_Load", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
        }
    }
    #region Helper Functions

    /// <summary>
    /// Reads the ledger for the client and group stored in the hidden fields. It returns null if
    /// the read throws, and that null is passed straight to BindReportGrid. Page_Load, export,
    /// email and both submit handlers call it, so each of them binds fresh data.
    /// </summary>
    private DataTable BindFundsView()
    {
        DataTable dtFillData = null;

        try
        {
            dtFillData = Reports.GetNonOdinUserFundsView(GenericConfigManager.PG_CONN_STRING, hdClientId.Value, hdGroupId.Value);
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("PG_FundsView.aspx", "BindFundsView", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
        }

        return dtFillData;
    }
    /// <summary>
    /// Formats each row of the ledger grid as the user control binds it.
    /// </summary>
    private void FTReportGridUC1_gvRowEvent(object sender, GridViewRowEventArgs e)
    {
        try
        {
            // The first header cell is cleared, then every header text, including that cleared
            // one, is swapped for its culture-specific name.
            if (e.Row.RowType == DataControlRowType.Header)
            {
                e.Row.Cells[0].Text = "";

                for (int i = 0; i < e.Row.Cells.Count; i++)
                {
                    e.Row.Cells[i].Text = ResourceManager.GetCultureSpecificNames(e.Row.Cells[i].Text);
                }
            }
            // The first column and the second column decide the row's style. Columns 2 to 4 are
            // parsed as numbers and formatted with two decimals.
            if (e.Row.RowType == DataControlRowType.DataRow)
            {
                // A Deposit row gets a non-breaking space in cell 0 so the cell still renders, and
                // is styled as an addition.
                if (e.Row.Cells[1].Text.Trim() == "Deposit")
                {
                    e.Row.Cells[0].Text = "&nbsp;";
                    //deposit
                    e.Row.Cells[1].CssClass = "fvAdd";

                    e.Row.Cells[2].Text = CommonMethods.FormatNumber(Convert.ToDouble(e.Row.Cells[2].Text.Trim()), 2);
                    e.Row.Cells[3].Text = CommonMethods.FormatNumber(Convert.ToDouble(e.Row.Cells[3].Text.Trim()), 2);
                    e.Row.Cells[4].Text = CommonMethods.FormatNumber(Convert.ToDouble(e.Row.Cells[4].Text.Trim()), 2);
                }
                else if (e.Row.Cells[0].Text.Trim() == "ADD")
                {
                    e.Row.Cells[0].CssClass = "fvAdd";
                    e.Row.Cells[1].CssClass = "fvAdd";

                    e.Row.Cells[2].Text = CommonMethods.FormatNumber(Convert.ToDouble(e.Row.Cells[2].Text.Trim()), 2);
                    e.Row.Cells[3].Text = CommonMethods.FormatNumber(Convert.ToDouble(e.Row.Cells[3].Text.Trim()), 2);
                    e.Row.Cells[4].Text = CommonMethods.FormatNumber(Convert.ToDouble(e.Row.Cells[4].Text.Trim()), 2);
                }
                else
                {
                    e.Row.Cells[0].CssClass = "fvLess";
                    e.Row.Cells[1].CssClass = "fvLess";

                    e.Row.Cells[2].Text = CommonMethods.FormatNumber(Convert.ToDouble(e.Row.Cells[2].Text.Trim()), 2);
                    e.Row.Cells[3].Text = CommonMethods.FormatNumber(Convert.ToDouble(e.Row.Cells[3].Text.Trim()), 2);
                    e.Row.Cells[4].Text = CommonMethods.FormatNumber(Convert.ToDouble(e.Row.Cells[4].Text.Trim()), 2);

                }
                // These checks run after the style branch above. A row blocked for IPO shows NA in
                // column 3, and a row blocked for MF shows NA in column 2.
                if (e.Row.Cells[1].Text.Trim() == "Fund blocked for IPO")
                {
                    e.Row.Cells[2].Text = CommonMethods.FormatNumber(Convert.ToDouble(e.Row.Cells[2].Text.Trim()), 2);
                    e.Row.Cells[3].Text = "NA";
                    e.Row.Cells[4].Text = CommonMethods.FormatNumber(Convert.ToDouble(e.Row.Cells[4].Text.Trim()), 2);

                }



                if (e.Row.Cells[1].Text.Trim() == "Fund blocked for MF")
                {
                    e.Row.Cells[2].Text = "NA";
                    e.Row.Cells[3].Text = CommonMethods.FormatNumber(Convert.ToDouble(e.Row.Cells[3].Text.Trim()), 2);
                    e.Row.Cells[4].Text = CommonMethods.FormatNumber(Convert.ToDouble(e.Row.Cells[4].Text.Trim()), 2);

                }
            }

        }

        catch (Exception ex)
        {
            ErrorLog.WriteLog("PG_FundsView.aspx", "FTReportGridUC1_gvRowEvent", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
        }
    }
    /// <summary>
    /// Export rebinds fresh data and renders the grid to HTML in memory.
    /// </summary>
    private void FTReportGridUC1_gvExportEvent(object sender, ImageClickEventArgs e)
    {
        try
        {
            // These properties are set before rebinding so they apply to the copy that is rendered
            // for export.
            FTReportGridUC1.ExcelClick = true;
            FTReportGridUC1.BorderWidth = 1;

            DataTable dtTemp = BindFundsView();

            FTReportGridUC1.BindReportGrid(dtTemp);

            System.IO.StringWriter stringWrite = new System.IO.StringWriter();
            HtmlTextWriter htmlWrite = new HtmlTextWriter(stringWrite);
            // RenderControl is called outside the page's form, which only works because
            // VerifyRenderingInServerForm is overridden below.
            FTReportGridUC1.ReportGrid.RenderControl(htmlWrite);

            // Both the rendered HTML and the data table are passed to the control, together with
            // the name "FundsView".
            FTReportGridUC1.ExportReportGrid(stringWrite, dtTemp, "FundsView");
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("PG_FundsView.aspx", "FTReportGridUC1_gvExportEvent", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
        }
    }
    /// <summary>
    /// The empty override turns off the base page check that throws when a control is rendered
    /// outside a server form. Export and email both depend on this when they call RenderControl.
    /// </summary>
    public override void VerifyRenderingInServerForm(Control control)
    {

    }
    /// <summary>
    /// Email follows the same steps as export, but sets a subject and sends the rendered grid by
    /// mail instead of exporting it.
    /// </summary>
    private void FTReportGridUC1_gvEmailEvent(object sender, EventArgs e)
    {
        try
        {
            DataTable dtTemp = BindFundsView();

            FTReportGridUC1.BindReportGrid(dtTemp);

            System.IO.StringWriter stringWrite = new System.IO.StringWriter();
            HtmlTextWriter htmlWrite = new HtmlTextWriter(stringWrite);
            FTReportGridUC1.ReportGrid.RenderControl(htmlWrite);

            // The subject must be set before EmailReportGrid is called.
            FTReportGridUC1.EmailSubject = "Funds View";
            FTReportGridUC1.EmailReportGrid(stringWrite, dtTemp);
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("PG_FundsView.aspx", "FTReportGridUC1_gvEmailEvent", GenericConfigManager.EXCEPTION_STACKTRACE_STATUS, ex);
        }
    }

    /// <summary>
    /// The value "0" belongs to the Select placeholder. Choosing it resets the balances and clears
    /// the target list. Choosing a real product loads its balance and the products it can move to.
    /// </summary>
    protected void ddlMoveFrom_SelectedIndexChanged(object sender, EventArgs e)
    {
        try
        {
            if (ddlMoveFrom.SelectedValue.Trim() != "0")
            {
                // The balance is shown with two decimals. btnSubmitAllocateFund_Click later parses
                // this label as the most that can be moved.
                lblFromBalance.Text = GetBalanceAmount(Convert.ToInt32(ddlMoveFrom.SelectedValue))
                    .ToString("0.00");
                ddlMoveTo.Items.Clear();
                Database database = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
                // The procedure is called with the source product id and "C" and returns the
                // possible target products. These are then filtered by nToProductId using the same
                // allowed-product mapping as Page_Load.
                DataSet ds = database.ExecuteDataSet("stp_GetMoveToProductMaster",
                                                                    Convert.ToInt32(ddlMoveFrom.SelectedValue.Trim()), "C");

                DataTable dtProductMasterToProduct = ds.Tables[0];

                User objUser = SessionManager.GetLoggedinUser;

                Dictionary<string, string> dictAllowedProducts = new Dictionary<string, string>(objUser.ProductsAllowed);

                // Key "2" is removed under the same configuration flag as in Page_Load, so the
                // target list matches the button logic.
                if (dictAllowedProducts.ContainsKey("2") && MFConfigManager.IS_ONLY_RTA_DIRECT_TRANSFER_MODE)
                {
                    dictAllowedProducts.Remove("2");
                }
                if (dictAllowedProducts.Count > 0)
                {
                    StringBuilder sb = new StringBuilder();
                    System.Collections.IEnumerator enumExchange = dictAllowedProducts.Keys.GetEnumerator();
                    string sExchange = string.Empty;

                    while (enumExchange.MoveNext())
                    {
                        if (Convert.ToString(enumExchange.Current) == "2")
                            sExchange = "8";
                        else if (Convert.ToString(enumExchange.Current) == "3")
                            sExchange = "7";
                        sb.Append((sExchange + ","));
                    }
                    sb.Remove(sb.Length - 1, 1);
                    sb.Append(")");
                    sb.Insert(0, "nToProductId in (");

                    System.Collections.IEnumerator enumerator = dtProductMasterToProduct.Select(sb.ToString()).GetEnumerator();

                    // Clone copies only the table's structure. The matching rows are then copied
                    // in through their ItemArray values.
                    DataTable dtToProduct = dtProductMasterToProduct.Clone();

                    while (enumerator.MoveNext())
                    {
                        DataRow row = (DataRow)enumerator.Current;
                        dtToProduct.Rows.Add(row.ItemArray);
                    }

                    if (dtToProduct != null)
                    {
                        // Items use nToProductId as the value and sProductName as the text, so
                        // SelectedValue is the target product id.
                        ddlMoveTo.DataValueField = "nToProductId";
                        ddlMoveTo.DataTextField = "sProductName";
                        bUserFlag = objUser.OdinUser;
                        if (!bUserFlag)
                        {
                            dtProductMasterToProduct.Rows[0].Delete();
                        }
                        ddlMoveTo.DataSource = dtToProduct;
                        ddlMoveTo.DataBind();
                        dtToProduct.Dispose();
                        dtProductMasterToProduct.Dispose();
                    }
                    else
                    {
                        ErrorLog.WriteLog("FundsView.aspx", "FillMoveFromCombo", "error in executing STP");
                    }
                    // The Select placeholder is put at index 0 so that no target is preselected
                    // after the list is rebuilt.
                    ListItem liItem = new ListItem();
                    liItem.Value = "0";
                    liItem.Text = "Select";
                    ddlMoveTo.Items.Insert(0, liItem);

                    ddlMoveTo.Focus();
                }
            }
            else
            {
                // With the placeholder chosen, both balances show zero and the target list holds
                // only Select.
                lblFromBalance.Text = "0.00";
                lblToBalance.Text = "0.00";
                ddlMoveTo.Items.Clear();

                ListItem liItem = new ListItem();
                liItem.Value = "0";
                liItem.Text = "Select";
                ddlMoveTo.Items.Insert(0, liItem);
            }
        }
        catch (Exception ex)
        {
            // Exceptions are logged with their full text, and the lists keep whatever state they
            // had reached.
            ErrorLog.WriteLog("FundsView.aspx", "ddlMoveFrom_SelectedIndexChanged", ex.ToString());
        }
    }
    /// <summary>
    /// Picking a target enables the amount box and shows the target's balance. Only the source
    /// balance is used when the transfer is checked.
    /// </summary>
    protected void ddlMoveTo_SelectedIndexChanged(object sender, EventArgs e)
    {
        try
        {
            // The amount box is enabled even when the placeholder is chosen.
            txtAllocAmount.Enabled = true;
            if (ddlMoveTo.SelectedValue.Trim() != "0")
            {
                lblToBalance.Text = GetBalanceAmount(Convert.ToInt32(ddlMoveTo.SelectedValue))
                    .ToString("0.00");
                txtAllocAmount.Focus();
            }
            else
            {
                lblToBalance.Text = "0.00";
            }
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("FundsView.aspx", "ddlMoveTo_SelectedIndexChanged", ex.ToString());
        }
    }

    /// <summary>
    /// Loads the balance of the product chosen for withdrawal. btnWDSubmit_Click compares the
    /// entered amount with that balance to choose between the direct path and the priority-wise
    /// path.
    /// </summary>
    protected void ddlWDFrom_SelectedIndexChanged(object sender, EventArgs e)
    {
        try
        {
            if (ddlWDFrom.SelectedValue.Trim() != "0")
            {
                lblWDBalance.Text = GetBalanceAmount(Convert.ToInt32(ddlWDFrom.SelectedValue))
                    .ToString("0.00");
                // The shown balance is also copied into a hidden field so the page can read it as
                // a form value.
                hdbalance.Value = lblWDBalance.Text.Trim();
                // The amount is cleared whenever the product changes, so an old amount is not
                // checked against a different balance.
                txtWDAmount.Text = "";
                txtWDAmount.Focus();
            }
            else
            {
                lblWDBalance.Text = "0.00";
                txtWDAmount.Text = "";
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("FundsView.aspx", "ddlWDFrom_SelectedIndexChanged", ex.ToString(), "PG");
        }
    }


    /// <summary>
    /// Returns the available balance of one product in display units. Zero means an empty result, a
    /// null dataset or an error.
    /// </summary>
    double GetBalanceAmount(int intProductId)
    {
        double nBalance = 0;
        try
        {
            string sError = "";

            Database objDatabase = null;
            User objUser = SessionManager.GetLoggedinUser;
            // Users with the OdinUser flag are read through their own connection string from the
            // user info, and all other users through the PG connection string.
            if (objUser.OdinUser)
            {
                objDatabase = DatabaseFactory.CreateDatabase(objUser.UserInfo.OMConString, true);
            }
            else
            {
                objDatabase = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true);
            }

            // Mode "S" with a specific product id asks for that single product's balance for this
            // user and group.
            DataSet dsBalance = objDatabase.ExecuteDataSet("stp_PGGetAvailableBalance",
                intProductId, objUser.UserId, "S", objUser.GroupId);


            if (dsBalance != null)
            {
                if (dsBalance.Tables[0].Rows.Count > 0)
                {
                    // An empty nAmount is treated as zero. The stored value is in hundredths, so
                    // 123456 becomes 1234.56.
                    if (dsBalance.Tables[0].Rows[0]["nAmount"].ToString().Trim() != "")
                    {
                        nBalance = Convert.ToDouble(dsBalance.Tables[0].Rows[0]["nAmount"].ToString());
                    }
                    nBalance = nBalance / 100;
                }
                else
                {
                    nBalance = 0;
                }
            }
            else
            {
                nBalance = 0;
                LogWriter.WriteLog("FundsView.aspx", "GetBalanceAmount", sError.Trim(), "PG");
            }
            dsBalance.Dispose();
        }
        catch (Exception ex)
        {
            // On any exception the balance is forced to 0, so callers cannot tell a failure from a
            // real zero balance.
            nBalance = 0;
            LogWriter.WriteLog("FundsView.aspx", "GetBalanceAmount", ex.ToString(), "PG");

        }
        return nBalance;
    }

    /// <summary>
    /// Fills the per-product balance grid. gvProductBalance_RowDataBound converts each amount from
    /// hundredths as rows are bound.
    /// </summary>
    protected void CreateProductBalanceTable()
    {
        try
        {
            User objUser = SessionManager.GetLoggedinUser;
            Database objDatabase = null;

            if (objUser.OdinUser)
            {
                objDatabase = DatabaseFactory.CreateDatabase(objUser.UserInfo.OMConString, true);
            }
            else
            {
                objDatabase = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true);
            }

            // Product id 0 with mode "A" asks for all products. Here the group comes from the
            // hidden field rather than from the user object.
            DataSet dsBalance = objDatabase.ExecuteDataSet("stp_PGGetAvailableBalance",
                0, objUser.UserId, "A", hdGroupId.Value);

            if (dsBalance != null)
            {
                // For users without the OdinUser flag, the first row is marked Deleted. Binding
                // goes through the table's default view, which leaves out deleted rows, so that
                // row is not shown.
                if (!objUser.OdinUser)
                {
                    dsBalance.Tables[0].Rows[0].Delete();
                }

                gvProductBalance.DataSource = dsBalance;
                gvProductBalance.DataBind();
                dsBalance.Dispose();
            }
            else
            {
                // If no dataset comes back, the grid is hidden with an inline style.
                gvProductBalance.Style.Add("display", "none");
                LogWriter.WriteLog("FundsView.aspx",
               "CreateProductBalanceTable", "PG");
            }
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("FundsView.aspx",
                "CreateProductBalanceTable", ex.ToString(), "PG");
        }
    }
    /// <summary>
    /// Builds the move-from list from the product master, keeping only the products the user is
    /// allowed and mapping keys as in Page_Load. It also adds the allocation disclaimer.
    /// </summary>
    private void FillMoveFromCombo()
    {
        try
        {
            User objUser = SessionManager.GetLoggedinUser;

            Database database = DatabaseFactory.CreateDatabase(GenericConfigManager.WEBADMIN_CONN_STRING, true);
            // The product master is read from the web-admin database with mode "C".
            DataTable dtProductMaster = database.ExecuteDataSet
               ("stp_GetFromProductMaster", "C").Tables[0];

            Dictionary<string, string> dictAllowedProducts = new Dictionary<string, string>(objUser.ProductsAllowed);

            if (dictAllowedProducts.ContainsKey("2") && MFConfigManager.IS_ONLY_RTA_DIRECT_TRANSFER_MODE)
            {
                dictAllowedProducts.Remove("2");
            }
            if (dictAllowedProducts.Count > 0)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                System.Collections.IEnumerator enumExchange = dictAllowedProducts.Keys.GetEnumerator();
                string sExchange = string.Empty;

                while (enumExchange.MoveNext())
                {
                    if (Convert.ToString(enumExchange.Current) == "2")
                        sExchange = "8";
                    else if (Convert.ToString(enumExchange.Current) == "3")
                        sExchange = "7";
                    sb.Append((sExchange + ","));
                }
                sb.Remove(sb.Length - 1, 1);
                sb.Append(")");
                sb.Insert(0, "nFromProductId in (");

                System.Collections.IEnumerator enumerator = dtProductMaster.Select(sb.ToString()).GetEnumerator();

                // Matching rows are copied into a clone that has the same columns, and the
                // dropdown is bound to that clone.
                DataTable dtToProduct = dtProductMaster.Clone();

                while (enumerator.MoveNext())
                {
                    DataRow row = (DataRow)enumerator.Current;
                    dtToProduct.Rows.Add(row.ItemArray);
                }

                if (dtToProduct != null)
                {
                    // The value field is nFromProductId, so ddlMoveFrom.SelectedValue is the
                    // product id that GetBalanceAmount and the submit handler use.
                    ddlMoveFrom.DataValueField = "nFromProductId";
                    ddlMoveFrom.DataTextField = "sProductName";
                    bUserFlag = objUser.OdinUser;
                    if (!bUserFlag)
                    {
                        dtProductMaster.Rows[0].Delete();
                    }
                    ddlMoveFrom.DataSource = dtToProduct;
                    ddlMoveFrom.DataBind();
                    dtToProduct.Dispose();
                    dtProductMaster.Dispose();
                }
                else
                {
                    ErrorLog.WriteLog("FundsView.aspx", "FillMoveFromCombo", "error in executing STP");
                }
            }
            // Placeholders with value "0" are added to both lists, whether or not any products
            // were bound. The "0" value is what the change handlers test for.
            ListItem liItem = new ListItem();
            liItem.Value = "0";
            liItem.Text = "Select";
            ddlMoveFrom.Items.Insert(0, liItem);

            ListItem liItem1 = new ListItem();
            liItem1.Value = "0";
            liItem1.Text = "Select";
            ddlMoveTo.Items.Insert(0, liItem1);

            HtmlGenericControl CustArea11 = null;

            // The disclaimer HTML is taken from the second column of the first row, and only when
            // a control with that id can be found.
            if (this.FindControl("CustArea11Alloc") != null)
            {
                DataTable dt = GenericMethods.GetDisclaimerDetails("FundAllocation");
                if (dt.Rows.Count >= 1)
                {
                    string sHTML = dt.Rows[0][1].ToString();
                    CustArea11 = (HtmlGenericControl)this.FindControl("CustArea11Alloc");
                    CustArea11.InnerHtml = sHTML;

                }
            }
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("FundsView.aspx", "FillMoveFromCombo", ex.ToString());
        }
    }

    /// <summary>
    /// Builds the withdraw-from list in the same way, but reads it from the PG database with a
    /// different procedure. Unlike the move-from list, it gets a Select placeholder only when
    /// allowed products exist.
    /// </summary>
    private void FillWithdrawFromCombo()
    {
        try
        {
            User objUser = SessionManager.GetLoggedinUser;
            Database database = DatabaseFactory.CreateDatabase(GenericConfigManager.PG_CONN_STRING, true);
            DataTable dtProductMaster = database.ExecuteDataSet
               ("stp_PGGetWithdrawProductMaster", "C").Tables[0];
           
            Dictionary<string, string> dictAllowedProducts = new Dictionary<string, string>(objUser.ProductsAllowed);

            if (dictAllowedProducts.ContainsKey("2") && MFConfigManager.IS_ONLY_RTA_DIRECT_TRANSFER_MODE)
            {
                dictAllowedProducts.Remove("2");
            }
            if (dictAllowedProducts.Count > 0)
            {
                System.Text.StringBuilder sb = new System.Text.StringBuilder();
                System.Collections.IEnumerator enumExchange = dictAllowedProducts.Keys.GetEnumerator();
                string sExchange = string.Empty;

                while (enumExchange.MoveNext())
                {
                    if (Convert.ToString(enumExchange.Current) == "2")
                        sExchange = "8";
                    else if (Convert.ToString(enumExchange.Current) == "3")
                        sExchange = "7";
                    sb.Append((sExchange + ","));
                }
                sb.Remove(sb.Length - 1, 1);
                sb.Append(")");
                sb.Insert(0, "nFromProductId in (");

                System.Collections.IEnumerator enumerator = dtProductMaster.Select(sb.ToString()).GetEnumerator();

                DataTable dtFromProduct = dtProductMaster.Clone();

                while (enumerator.MoveNext())
                {
                    DataRow row = (DataRow)enumerator.Current;
                    dtFromProduct.Rows.Add(row.ItemArray);
                }

                if (dtFromProduct != null)
                {
                    ddlWDFrom.DataValueField = "nFromProductId";
                    ddlWDFrom.DataTextField = "sProductName";
                    bUserFlag = objUser.OdinUser;
                    if (!bUserFlag)
                    {
                        dtProductMaster.Rows[0].Delete();
                    }
                    ddlWDFrom.DataSource = dtFromProduct;
                    ddlWDFrom.DataBind();
                    dtFromProduct.Dispose();
                    dtProductMaster.Dispose();

                }
                else
                {
                    ErrorLog.WriteLog("FundsView.aspx", "FillWithdrawFromCombo", "error in executing STP");
                }
                ListItem liItem = new ListItem();
                liItem.Value = "0";
                liItem.Text = "Select";
                ddlWDFrom.Items.Insert(0, liItem);
            }

            HtmlGenericControl CustArea12 = null;

            if (this.FindControl("CustArea12Withdrawal") != null)
            {
                // The withdrawal disclaimer is looked up under its own key and is added only if
                // its container control is present.
                DataTable dt = GenericMethods.GetDisclaimerDetails("FundWithdrawal");
                if (dt.Rows.Count >= 1)
                {
                    string sHTML = dt.Rows[0][1].ToString();
                    CustArea12 = (HtmlGenericControl)this.FindControl("CustArea12Withdrawal");
                    CustArea12.InnerHtml = sHTML;

                }
            }
        }
        catch (Exception ex)
        {
            ErrorLog.WriteLog("FundsView.aspx", "FillWithdrawFromCombo", ex.ToString());
        }
    }


    protected void btnAllocateFunds_Click(object sender, EventArgs e)
    {
    
    }

    /// <summary>
    /// Redirecting gives a fresh GET, so the first-load path runs again: the session checks, all
    /// the grids and all the lists.
    /// </summary>
    protected void btnRefresh_Click(object sender, EventArgs e)
    {
        Response.Redirect("FundsView.aspx", false);
    }

    /// <summary>
    /// Adds a leading space to the product name and converts each balance from hundredths to two
    /// decimals.
    /// </summary>
    protected void gvProductBalance_RowDataBound(object sender, GridViewRowEventArgs e)
    {
        if (e.Row.RowType == DataControlRowType.DataRow)
        {
            e.Row.Cells[0].Text = "&nbsp;" + e.Row.Cells[0].Text;

            double nBalance = 0;
            // An empty balance cell shows as 0.00. Otherwise, for example, 250075 becomes 2500.75.
            if (e.Row.Cells[1].Text.Trim() == "")
            {
                nBalance = 0;
            }
            else
            {
                nBalance = Convert.ToDouble(e.Row.Cells[1].Text);
            }
            nBalance = nBalance / 100;
            e.Row.Cells[1].Text = nBalance.ToString("0.00");
        }

        // Header texts are swapped for their culture-specific names, as in the ledger grid.
        if (e.Row.RowType == DataControlRowType.Header)
        {
            for (int i = 0; i < e.Row.Cells.Count; i++)
            {
                e.Row.Cells[i].Text = ResourceManager.GetCultureSpecificNames(e.Row.Cells[i].Text);
            }
        }
    }
    /// <summary>
    /// Moves an amount from the chosen source product to the chosen target product. The request is
    /// rejected unless 0 &lt; amount &lt;= the source balance shown in lblFromBalance.
    /// </summary>
    protected void btnSubmitAllocateFund_Click(object sender, EventArgs e)
    {
        try
        {
            User objUser = SessionManager.GetLoggedinUser;

            bUserFlag = objUser.OdinUser;
            double nBalance = Convert.ToDouble(lblFromBalance.Text);
            double nTranAmt = Convert.ToDouble(txtAllocAmount.Text);
            // An amount of zero or less shows PG14, and nothing is written to the database.
            if (nTranAmt <= 0)
            {
                lblMessage.CssClass = "tcR";
                lblMessage.Text = MsgManager.GetMsgCodeValue("PG14");
                txtAllocAmount.Focus();
                return;
            }
            // An amount above the shown balance shows PG11, and nothing is written to the
            // database.
            if (nTranAmt > nBalance)
            {
                lblMessage.CssClass = "tcR";
                lblMessage.Text = MsgManager.GetMsgCodeValue("PG11");
                txtAllocAmount.Focus();
                return;
            }
            else
            {
                #region Insert Fund Allocation Request in Database



                string strSQL = "";
                SqlConnection oconAdmin;
                SqlCommand ocmdProduct;

                oconAdmin = new SqlConnection();
                ocmdProduct = new SqlCommand();
                oconAdmin.ConnectionString = GenericConfigManager.PG_CONN_STRING;
                oconAdmin.Open();
                SqlTransaction sqltx;
                // The transaction is started on the connection and attached to the command, so
                // every EXEC below runs inside it.
                sqltx = oconAdmin.BeginTransaction();
                ocmdProduct.Connection = oconAdmin;
                // A timeout of 0 lets these commands run with no time limit.
                ocmdProduct.CommandTimeout = 0;
                ocmdProduct.Transaction = sqltx;
                try
                {
                    // The id returned here is used as @TranReqId by both procedures, which links
                    // the request row to the movement row.
                    strSQL = " Exec stp_GetUniqueID 12 ";
                    ocmdProduct.CommandType = CommandType.Text;
                    ocmdProduct.CommandText = strSQL;
                    object tranId = ocmdProduct.ExecuteScalar();
                    string strTranReqId = tranId.ToString();
                    string strConWebAdmin = GenericConfigManager.WEBADMIN_CONN_STRING;
                    Database database = DatabaseFactory.CreateDatabase(strConWebAdmin, true);

                    object Id = database.ExecuteScalar("stp_GetManagerDealerID",
                        objUser.UserInfo.OMIP);
                    string strManagerId = string.Empty;
                    if (Id != null)
                    {
                        strManagerId = Id.ToString();
                    }

                    int iFromProductCode = Convert.ToInt32(ddlMoveFrom.SelectedValue);
                    int iToProductCode = Convert.ToInt32(ddlMoveTo.SelectedValue);
                    // The amount is converted to hundredths for storage, so 150.25 becomes 15025.
                    nTranAmt = nTranAmt * 100;
                    bool blnSuccess = false;

                    // The parameters are added once to the command and reused by both EXEC texts
                    // below.
                    ocmdProduct.Parameters.AddWithValue("@FromProductCode", iFromProductCode);
                    ocmdProduct.Parameters.AddWithValue("@ToProductCode", iToProductCode);
                    ocmdProduct.Parameters.AddWithValue("@UserId", objUser.UserId ?? string.Empty);
                    ocmdProduct.Parameters.AddWithValue("@Amount", nTranAmt);
                    ocmdProduct.Parameters.AddWithValue("@TranReqId", strTranReqId);
                    ocmdProduct.Parameters.AddWithValue("@CreatedBy", SessionManager.GetLoggedinUser.UserId ?? string.Empty);
                    ocmdProduct.Parameters.AddWithValue("@GroupId", objUser.GroupId ?? string.Empty);

                    strSQL = "Exec stp_PGInsertFundWithdrawalRequest @FromProductCode, @ToProductCode, @UserId, @Amount, @TranReqId, @CreatedBy, @GroupId";

                    ocmdProduct.CommandText = strSQL;
                    ocmdProduct.ExecuteNonQuery();

                    // The second procedure gets the same parameters plus the literal 'FA'.
                    strSQL = "Exec stp_PGMoveFunds @FromProductCode, @ToProductCode, @UserId, @Amount, @TranReqId, 'FA', @CreatedBy, @GroupId";
                    ocmdProduct.CommandText = strSQL;
                    ocmdProduct.ExecuteNonQuery();

                    blnSuccess = true;


                    // The transaction commits only after both procedures succeed. If either one
                    // throws, the catch below rolls it back and shows PG17.
                    sqltx.Commit();

                    if (blnSuccess)
                    {
                        lblMessage.CssClass = "tcB";
                        lblMessage.Text = MsgManager.GetMsgCodeValue("PG16");
                        // The queue message is sent only after the commit, so it never describes
                        // rows that might still be rolled back.
                        SendFundAllocationRequest();
                    }
                    else
                    {
                        lblMessage.CssClass = "tcR";
                        lblMessage.Text = MsgManager.GetMsgCodeValue("PG17");
                    }

                    // The form is reset and both panels are hidden. The balance grid is reloaded
                    // so it shows the new balances.
                    ddlMoveTo.SelectedIndex = 0;
                    dvAllocateFund.Style.Add("display", "none");
                    dvWithdrawFund.Style.Add("display", "none");

                    lblFromBalance.Text = "0.00";
                    lblToBalance.Text = "0.00";
                    CreateProductBalanceTable();


                }
                catch (Exception ex)
                {
                    // If the catch is reached, nothing written in this transaction is kept.
                    sqltx.Rollback();
                    lblMessage.CssClass = "tcR";
                    lblMessage.Text = MsgManager.GetMsgCodeValue("PG17");
                    LogWriter.WriteLog("FundsView.aspx", "btnSubmit_Click", ex.ToString(), "PG");

                }
                finally
                {
                    // The command and connection are released on every path, whether it succeeded
                    // or rolled back.
                    ocmdProduct.Dispose();
                    if (oconAdmin.State != ConnectionState.Closed) oconAdmin.Close();
                    oconAdmin.Dispose();
                }

                // The ledger grid and the move-from list are refreshed after both success and
                // failure.
                FTReportGridUC1.BindReportGrid(BindFundsView());
                FillMoveFromCombo();
                #endregion
            }
        }
        catch (Exception ex)
        {
            lblMessage.CssClass = "tcR";
            lblMessage.Text = MsgManager.GetMsgCodeValue("PG17");
            LogWriter.WriteLog("FundsView.aspx", "btnSubmit_Click", ex.ToString(), "PG");
        }
    }

    /// <summary>
    /// Withdraws an amount from the chosen product. If the amount is within the shown balance, it
    /// runs a single transaction. If it is larger, FundWithdrawalReqPriorityWise draws the
    /// shortfall from other products instead.
    /// </summary>
    protected void btnWDSubmit_Click(object sender, EventArgs e)
    {
        try
        {
            User objUser = SessionManager.GetLoggedinUser;

            bUserFlag = objUser.OdinUser;
            // The balance is parsed from the label set by ddlWDFrom_SelectedIndexChanged. Text
            // that is not a number throws, and the outer catch shows PG22.
            double nBalance = Convert.ToDouble(lblWDBalance.Text);
            double nTranAmt = Convert.ToDouble(txtWDAmount.Text);
            if (nTranAmt <= 0)
            {
                lblMessage.CssClass = "tcR";
                lblMessage.Text = MsgManager.GetMsgCodeValue("PG14");
                return;
            }
            clsPGFundAllocation _clsPGFundAllocation = new clsPGFundAllocation();
            // For users with the OdinUser flag, a manager status other than "0" blocks the
            // withdrawal with PG15 and resets the form.
            if ((bUserFlag) && (_clsPGFundAllocation.GetManagerStatus(GenericConfigManager.WEBADMIN_CONN_STRING, objUser.UserInfo.OMIP) != "0"))
            {
                lblMessage.CssClass = "tcR";
                lblMessage.Text = MsgManager.GetMsgCodeValue("PG15");
                ddlWDFrom.SelectedIndex = 0;
                dvAllocateFund.Style.Add("display", "none");
                dvWithdrawFund.Style.Add("display", "none");
                return;
            }


            // If the amount is larger than the shown balance, no transaction is started here. The
            // priority-wise routine handles the request and the form is reset afterwards.
            if (nTranAmt > nBalance)
            {
                FundWithdrawalReqPriorityWise();
                ddlWDFrom.SelectedIndex = 0;
                dvAllocateFund.Style.Add("display", "none");
                dvWithdrawFund.Style.Add("display", "none");

                return;
            }

            #region AvailableBalancelessthantheamount

            string strSQL = "";
            SqlConnection oconAdmin;
            SqlCommand ocmdProduct;

            oconAdmin = new SqlConnection();
            ocmdProduct = new SqlCommand();
            oconAdmin.ConnectionString = GenericConfigManager.PG_CONN_STRING;
            oconAdmin.Open();
            SqlTransaction sqltx;
            sqltx = oconAdmin.BeginTransaction();
            ocmdProduct.Connection = oconAdmin;
            ocmdProduct.CommandTimeout = 0;
            ocmdProduct.Transaction = sqltx;

            try
            {

                strSQL = "Exec stp_GetUniqueID 12 ";
                ocmdProduct.CommandType = CommandType.Text;
                ocmdProduct.CommandText = strSQL;
                object tranId = ocmdProduct.ExecuteScalar();
                string strTranReqId = tranId.ToString();
                string strConWebAdmin = GenericConfigManager.WEBADMIN_CONN_STRING;
                Database database = DatabaseFactory.CreateDatabase(strConWebAdmin, true);
                
                object Id = database.ExecuteScalar("stp_GetManagerDealerID",
                    objUser.UserInfo.OMIP);
                string strManagerId = string.Empty;
                if (Id != null)
                {
                    strManagerId = Id.ToString();
                }

                // The source and target are the same product, and the amount is stored negated in
                // hundredths, so 200.00 becomes -20000.
                int iFromProductCode = Convert.ToInt32(ddlWDFrom.SelectedValue);
                nTranAmt = nTranAmt * 100;
                double nDebit = -1 * nTranAmt;
                bool blnSuccess = false;

                FT.iNetNet.CommonMethods.GetAllExchangeCombinedPeriodicity(objUser.UserId, objUser.ManagerVersion);

                ocmdProduct.Parameters.AddWithValue("@FromProductCode", iFromProductCode);
                ocmdProduct.Parameters.AddWithValue("@ToProductCode", iFromProductCode);
                ocmdProduct.Parameters.AddWithValue("@UserId", objUser.UserId ?? string.Empty);
                ocmdProduct.Parameters.AddWithValue("@Amount", nDebit);
                ocmdProduct.Parameters.AddWithValue("@TranReqId", strTranReqId);
                ocmdProduct.Parameters.AddWithValue("@CreatedBy", objUser.UserId ?? string.Empty);
                ocmdProduct.Parameters.AddWithValue("@GroupId", objUser.GroupId ?? string.Empty);

                strSQL = "Exec stp_PGInsertFundWithdrawalRequest @FromProductCode, @ToProductCode, @UserId, @Amount, @TranReqId, @CreatedBy, @GroupId";

                ocmdProduct.CommandText = strSQL;
                ocmdProduct.ExecuteNonQuery();
                
                strSQL = "Exec stp_PGMoveFunds @FromProductCode, @ToProductCode, @UserId, @Amount, @TranReqId, 'FA', @CreatedBy, @GroupId";
                ocmdProduct.CommandText = strSQL;
                ocmdProduct.ExecuteNonQuery();
                blnSuccess = true;

                // The commit happens only after both procedures succeed. If either throws, the
                // catch below rolls back and shows PG22.
                sqltx.Commit();

                if (blnSuccess)
                {
                    lblMessage.CssClass = "tcB";
                    lblMessage.Text = MsgManager.GetMsgCodeValue("PG21");

                    SendFundAllocationRequest();
                    // After the commit and the queue message, the withdrawal status is set to "P"
                    // for this request id on the withdrawal database.
                    _clsPGFundAllocation.UpdateFundWithdrawalStatus(objUser.UserInfo.PGWDBConString, objUser.UserId, strTranReqId.Trim(), "P", 0);
                }
                else
                {
                    lblMessage.CssClass = "tcR";
                    lblMessage.Text = MsgManager.GetMsgCodeValue("PG22");

                }

                dvAllocateFund.Style.Add("display", "none");
                dvWithdrawFund.Style.Add("display", "none");


                lblWDBalance.Text = "0.00";
                CreateProductBalanceTable();

            }
            catch (Exception ex)
            {
                // Rolling back discards both procedure calls together.
                sqltx.Rollback();

                lblMessage.CssClass = "tcR";
                lblMessage.Text = MsgManager.GetMsgCodeValue("PG22");
                LogWriter.WriteLog("FundsView.aspx", "btnWDSubmit_Click", ex.ToString(), "PG");

            }
            finally
            {
                ocmdProduct.Dispose();
                if (oconAdmin.State != ConnectionState.Closed) oconAdmin.Close();
                oconAdmin.Dispose();
            }

            // The ledger and the withdrawal list are refreshed, and the selection goes back to the
            // placeholder.
            FTReportGridUC1.BindReportGrid(BindFundsView());
            FillWithdrawFromCombo();
            ddlWDFrom.SelectedIndex = 0;
            #endregion

        }
        catch (Exception ex)
        {
            lblMessage.CssClass = "tcR";
            lblMessage.Text = MsgManager.GetMsgCodeValue("PG22");
            LogWriter.WriteLog("FundsView.aspx", "btnWDSubmit_Click", ex.ToString(), "PG");
        }
    }

    /// <summary>
    /// Builds a fixed-layout binary message and writes it to the user's queue. It returns "Y" after
    /// the write and "N" if any step throws.
    /// </summary>
    private string FormFundAllocationRequest(short iMsgCode, string sDealerCode, string sDealerID, string sGroupCode, string sGroupID,
         int iRequestType, string sTranReqID)
    {
        string strResult = "N";
        User objUser = SessionManager.GetLoggedinUser;

        try
        {
            // BitConverter writes the short as 2 bytes and the int as 4 bytes, in the machine's
            // byte order.
            byte[] arrMsgCode = BitConverter.GetBytes(iMsgCode);
            // Strings are ASCII-encoded, so any character outside ASCII becomes '?'.
            byte[] dealerCodeBuffer = System.Text.Encoding.ASCII.GetBytes(sDealerCode);
            byte[] dealerIDBuffer = System.Text.Encoding.ASCII.GetBytes(sDealerID);
            byte[] groupCodeBuffer = System.Text.Encoding.ASCII.GetBytes(sGroupCode);
            byte[] groupIDBuffer = System.Text.Encoding.ASCII.GetBytes(sGroupID);
            byte[] arrRequestType = BitConverter.GetBytes(iRequestType);
            byte[] arrRequestGuid = System.Text.Encoding.ASCII.GetBytes(sTranReqID);

            // The 97-byte buffer starts as all zeros, and each field is copied in at a fixed
            // offset. Strings are neither padded nor cut, so each must fit in the space before the
            // next offset: 6 bytes from 24, 16 from 30, 6 from 46, 16 from 52 and 25 from 72. A
            // longer value overwrites the next field, and one that runs past the end throws.
            byte[] szMSG = new byte[97];
            System.Buffer.BlockCopy(arrMsgCode, 0, szMSG, 7, arrMsgCode.Length);
            System.Buffer.BlockCopy(dealerCodeBuffer, 0, szMSG, 24, dealerCodeBuffer.Length);
            System.Buffer.BlockCopy(dealerIDBuffer, 0, szMSG, 30, dealerIDBuffer.Length);
            System.Buffer.BlockCopy(groupCodeBuffer, 0, szMSG, 46, groupCodeBuffer.Length);
            System.Buffer.BlockCopy(groupIDBuffer, 0, szMSG, 52, groupIDBuffer.Length);
            System.Buffer.BlockCopy(arrRequestType, 0, szMSG, 68, arrRequestType.Length);
            System.Buffer.BlockCopy(arrRequestGuid, 0, szMSG, 72, arrRequestGuid.Length);

            // The queue path comes from the logged-in user's info and is trimmed before use.
            string strPath = objUser.UserInfo.RMSMsmqpath.Trim();

            // The writer sends the buffer as a raw byte array under the label given here.
            QueueWriter writer = new QueueWriter(strPath, MSMQHandler.QueueWriter.MessageFormat.ByteArray,
                "RMSQSRequestMsg", 80);     //Send 80 bytes Request message to RMS         
            writer.WriteQueue(szMSG);

            LogWriter.WriteLog("FundsView.aspx", "FormFundAllocationRequest",
              "Request written to queue for Fund Allocation", "PG");


            strResult = "Y";
        }
        catch (Exception ex)
        {
            LogWriter.WriteLog("FundsView.aspx", "FormFundAllocationRequest", ex.ToString(), "PG");
            strResult = "N";
        }
        return strResult;
    }

    /// <summary>
    /// Queues a request for the current user after a committed allocation or withdrawal. Nothing is
    /// sent if the dealer code or group code hidden field is empty.
    /// </summary>
    private void SendFundAllocationRequest()
    {
        User objUser = SessionManager.GetLoggedinUser;
        string sCLIdRequest = objUser.UserId;
        string sCLGroupId = objUser.GroupId;

        if (hdDealerCode.Value.Trim() != "" && hdGroupCode.Value.Trim() != "")
        {
            short iMsgCode = 30180;
            string strTranReqID = "";
            int iRequestType = 7;
            string strTimeStamp = DateTime.Now.ToString("ddMMyyHHmmss");
            // The request id is the user id, the request type 7 and a twelve-digit stamp (day,
            // month, year, hour, minute, second), joined with hyphens.
            strTranReqID = sCLIdRequest.Trim() + "-" + iRequestType.ToString() + "-" + strTimeStamp.Trim();

            if (strTranReqID.Trim() != "")
            {
                FormFundAllocationRequest(iMsgCode, hdDealerCode.Value, sCLIdRequest, hdGroupCode.Value, sCLGroupId, iRequestType, strTranReqID);
            }
        }
    }

    /// <summary>
    /// Covers a withdrawal larger than the chosen product's balance by drawing the shortfall from
    /// other products, taken in the order returned by the priority settings. Every branch for the
    /// first non-selected row either returns or breaks, so at most that row and the next
    /// non-selected row are used.
    /// </summary>
    protected void FundWithdrawalReqPriorityWise()
    {
        try
        {
            User objUser = SessionManager.GetLoggedinUser;
            bUserFlag = objUser.OdinUser;
            clsPGFundAllocation _clsPGFundAllocation = new clsPGFundAllocation();
            string strConnPG = GenericConfigManager.PG_CONN_STRING;
            string strConnOdin = objUser.UserInfo.OMConString;
            string strConnWebAdmin = GenericConfigManager.WEBADMIN_CONN_STRING;
            string sCLIdRequest = objUser.UserId;
            string sCLGroupId = objUser.GroupId.Trim();
            int iManagerId;
            int iProductCode = Convert.ToInt32(ddlWDFrom.SelectedValue);
            double nPo = 0.00, nBo = 0.00;
            string sCheckResult = string.Empty;
            // The balance is read again from the database rather than from the label, so the
            // shortfall uses the current figure.
            double nTransAmount = GetBalanceAmount(iProductCode);

            // This is negative when the request is larger than the balance. For example, a balance
            // of 100 with a request of 150 gives -50.
            double nNetAmount = nTransAmount - Convert.ToDouble(txtWDAmount.Text.Trim());

            if ((nNetAmount < 0))
            {
                // The priority settings are requested with "Y" for users with the OdinUser flag
                // and "N" for all others.
                string _MakerWebAdmin = "Y";



                if (!objUser.OdinUser)
                {
                    _MakerWebAdmin = "N";
                }


                DataTable dtProductDetail = _clsPGFundAllocation.PGPrioritySettings(
                strConnPG, sCLIdRequest, _MakerWebAdmin, sCLGroupId);

                if (dtProductDetail.Rows.Count > 0)
                {
                    for (int ProdRow = 0; ProdRow < dtProductDetail.Rows.Count; ProdRow++)
                    {
                        // Rows for the product being withdrawn from are skipped, so the shortfall
                        // is always taken from a different product.
                        if (ddlWDFrom.SelectedValue != dtProductDetail.Rows[ProdRow]["nProductCode"].ToString().Trim())
                        {
                            iManagerId = Convert.ToInt32(dtProductDetail.Rows[ProdRow]["nProductCode"]);
                            double nBalance = _clsPGFundAllocation.ProductBalance(
                                strConnOdin, sCLIdRequest, iManagerId, sCLGroupId);
                            // Product balances are stored in hundredths, so the value is divided
                            // by 100 before it is compared with display amounts.
                            nBalance = nBalance / 100;
                            // This is what remains after the other product covers the shortfall. A
                            // balance of 80 with a shortfall of -50 gives 30, so one product is
                            // enough.
                            nPo = (nBalance) + (nNetAmount); //Cascading amount
                            double nDebit; double nCredit; string sProductCode;
                            if (nPo >= 0)
                            {
                                #region AvailableBalanceCondition

                                // When one of the two products is "1", the posting to "1" happens
                                // first and its response is checked before the other product is
                                // posted. For example, withdrawing 150 from product 1 with a
                                // balance of 100 posts -100 to "1" and -50 to the other product.
                                if ((iManagerId == 1) || (iProductCode == 1))
                                {
                                    if (iProductCode == 1)
                                    {
                                        nDebit = (-1 * nTransAmount);
                                        nCredit = nNetAmount;
                                        sProductCode = Convert.ToString(iManagerId);
                                    }
                                    else
                                    {
                                        nDebit = nNetAmount;
                                        nCredit = (-1 * nTransAmount);
                                        sProductCode = ddlWDFrom.SelectedValue;
                                    }

                                    string strTranId;
                                    strTranId = _clsPGFundAllocation.UniqueRefrenceNo(strConnPG);

                                    string res = _clsPGFundAllocation.FundWithdrawal(strTranId,
                                         objUser.UserInfo.OMIP, strConnOdin, strConnPG,
                                         strConnWebAdmin, sCLIdRequest, sCLGroupId,
                                        "1", "1", nDebit, objUser.OdinUser, objUser.ManagerVersion);

                                    // A first posting that does not return "Y" breaks out of the
                                    // loop, and the method ends without setting a message.
                                    if (res == "Y")
                                    {
                                        // The second posting is made only if CheckResponse
                                        // confirms the first one.
                                        sCheckResult = _clsPGFundAllocation.CheckResponse(strTranId, strConnOdin, strConnPG);

                                        if (sCheckResult == "Y")
                                        {

                                            string strTranId1 = _clsPGFundAllocation.UniqueRefrenceNo(strConnPG);
                                            nTransAmount = (-1 * nTransAmount);

                                            string res1 = _clsPGFundAllocation.FundWithdrawal(strTranId1,
                                                objUser.UserInfo.OMIP, strConnOdin, strConnPG,
                                                strConnWebAdmin, sCLIdRequest, sCLGroupId,
                                                sProductCode, sProductCode, nCredit, objUser.OdinUser, objUser.ManagerVersion);
                                            // PG23 is shown if the second posting returns "N". Any
                                            // other result shows PG20.
                                            if (res1 == "N")
                                            {
                                                lblMessage.CssClass = "tcR";
                                                lblMessage.Text = MsgManager.GetMsgCodeValue("PG23");
                                                return;
                                            }
                                            else
                                            {

                                                lblMessage.CssClass = "tcR";
                                                lblMessage.Text = MsgManager.GetMsgCodeValue("PG20");
                                                return;
                                            }
                                        }
                                        else
                                        {
                                            lblMessage.CssClass = "tcR";
                                            lblMessage.Text = MsgManager.GetMsgCodeValue("PG23");
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                else
                                {

                                    #region cmd with NSE and BSE

                                    // When neither product is "1", the other product gives up the
                                    // shortfall and then the chosen product is posted its full
                                    // balance negated. For example, selected balance 100, request
                                    // 150 and other balance 80 post -50 and then -100.
                                    string strTranId1 = _clsPGFundAllocation.UniqueRefrenceNo(strConnPG);

                                    string res1 = _clsPGFundAllocation.FundWithdrawal(strTranId1,
                                         objUser.UserInfo.OMIP, strConnOdin, strConnPG,
                                         strConnWebAdmin, sCLIdRequest, sCLGroupId,
                                        iManagerId.ToString(), iManagerId.ToString(), nNetAmount, objUser.OdinUser,objUser.ManagerVersion);

                                    if (res1 == "Y")
                                    {
                                        string strTranId2 = _clsPGFundAllocation.UniqueRefrenceNo(strConnPG);
                                        nTransAmount = (-1 * nTransAmount);

                                        string res2 = _clsPGFundAllocation.FundWithdrawal(strTranId2,
                                            objUser.UserInfo.OMIP, strConnOdin, strConnPG,
                                            strConnWebAdmin, sCLIdRequest, sCLGroupId,
                                            ddlWDFrom.SelectedValue, ddlWDFrom.SelectedValue, nTransAmount, objUser.OdinUser,objUser.ManagerVersion);

                                        // PG23 is shown if the second posting fails. Otherwise
                                        // PG25 reports success.
                                        if (res2 == "N")
                                        {
                                            lblMessage.CssClass = "tcR";
                                            lblMessage.Text = MsgManager.GetMsgCodeValue("PG23");
                                            return;
                                        }
                                        lblMessage.CssClass = "tcB";
                                        lblMessage.Text = MsgManager.GetMsgCodeValue("PG25");
                                        return;
                                    }
                                    else
                                    {
                                        lblMessage.CssClass = "tcR";
                                        lblMessage.Text = MsgManager.GetMsgCodeValue("PG23");
                                        return;
                                    }

                                    #endregion cmd with NSE and BSE
                                }
                                #endregion AvailableBalanceCondition
                            }
                            else
                            {
                                #region BalanceCondition
                                // If one other product cannot cover the shortfall, the next
                                // priority row is added as well. A row for the chosen product is
                                // skipped by moving the index forward one extra step.
                                if (ddlWDFrom.SelectedValue == dtProductDetail.Rows[ProdRow + 1]["nProductCode"].ToString())
                                {
                                    ProdRow = ProdRow + 1;
                                }
                                int iManagerId1 = Convert.ToInt32(dtProductDetail.Rows[ProdRow + 1]["nProductCode"].ToString());
                                double nBal = _clsPGFundAllocation.ProductBalance(
                                strConnOdin, sCLIdRequest, iManagerId1, sCLGroupId);
                                nBal = nBal / 100;
                                // This is what remains after two other products together cover the
                                // shortfall. If it is still negative, the request fails with PG26.
                                nBo = nBal + nPo;

                                if (nBo >= 0)
                                {
                                    // The three amounts are assigned by which products are
                                    // involved, and then posted to "1", "2" and "3". For example,
                                    // withdrawing 150 from product 1 with balance 100, when
                                    // product 2 holds 20 and product 3 holds 40, posts -100 to
                                    // "1", -20 to "2" and -30 to "3".
                                    if ((iProductCode == 1))
                                    {
                                        nDebit = -1 * nTransAmount;
                                        if ((iManagerId == 2))
                                        {
                                            nCredit = (-1 * nBalance);
                                            nBo = nPo;
                                        }
                                        else
                                        {
                                            nCredit = nPo;
                                            nBo = (-1 * nBalance);
                                        }
                                    }
                                    else if (iManagerId == 1)
                                    {
                                        nDebit = (-1 * nBalance);
                                        if ((iProductCode == 2))
                                        {
                                            nCredit = (-1 * nTransAmount);
                                            nBo = nPo;
                                        }
                                        else
                                        {
                                            nCredit = nPo;
                                            nBo = (-1 * nTransAmount);
                                        }
                                    }
                                    else
                                    {
                                        nDebit = nPo;
                                        if ((iProductCode == 2))
                                        {
                                            nCredit = (-1 * nTransAmount);
                                            nBo = (-1 * nBalance);
                                        }
                                        else
                                        {
                                            nCredit = (-1 * nBalance);
                                            nBo = (-1 * nTransAmount);
                                        }
                                    }


                                    string strTranId = _clsPGFundAllocation.UniqueRefrenceNo(strConnPG);

                                    string res = _clsPGFundAllocation.FundWithdrawal(strTranId,
                                         objUser.UserInfo.OMIP, strConnOdin, strConnPG,
                                         strConnWebAdmin, sCLIdRequest, sCLGroupId, "1", "1", nDebit, objUser.OdinUser,objUser.ManagerVersion);


                                    // The postings are chained: "1" first, confirmed by
                                    // CheckResponse, then "2", then "3". The first failure stops
                                    // the chain, and postings already made are not reversed here.
                                    if (res == "Y")
                                    {
                                        sCheckResult = _clsPGFundAllocation.CheckResponse(strTranId, strConnOdin, strConnPG);

                                        if (sCheckResult == "Y")
                                        {
                                            string strTranId1 = _clsPGFundAllocation.UniqueRefrenceNo(strConnPG);
                                            string res1 = _clsPGFundAllocation.FundWithdrawal(strTranId1,
                                                objUser.UserInfo.OMIP, strConnOdin, strConnPG,
                                                strConnWebAdmin, sCLIdRequest, sCLGroupId, "2", "2", nCredit, objUser.OdinUser,objUser.ManagerVersion);
                                            if (res1 == "N")
                                            {
                                                lblMessage.CssClass = "tcR";
                                                lblMessage.Text = MsgManager.GetMsgCodeValue("PG23");
                                                return;
                                            }
                                            string strTranId2 = _clsPGFundAllocation.UniqueRefrenceNo(strConnPG);
                                            string res2 = _clsPGFundAllocation.FundWithdrawal(strTranId2,
                                                objUser.UserInfo.OMIP, strConnOdin, strConnPG,
                                                strConnWebAdmin, sCLIdRequest, sCLGroupId, "3", "3", nBo, objUser.OdinUser,objUser.ManagerVersion);

                                            if (res2 == "N")
                                            {
                                                lblMessage.CssClass = "tcR";
                                                lblMessage.Text = MsgManager.GetMsgCodeValue("PG23");
                                                return;
                                            }
                                            lblMessage.CssClass = "tcB";
                                            lblMessage.Text = MsgManager.GetMsgCodeValue("PG25");
                                            return;
                                        }
                                        else
                                        {

                                            lblMessage.CssClass = "tcR";
                                            lblMessage.Text = MsgManager.GetMsgCodeValue("PG23");
                                            return;
                                        }
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }

                                else
                                {

                                    // Even the two other products together cannot cover the
                                    // shortfall, so nothing is posted and PG26 is shown.
                                    lblMessage.CssClass = "tcR";
                                    lblMessage.Text = MsgManager.GetMsgCodeValue("PG26");
                                    return;
                                }

                                #endregion BalanceCondition
                            }
                        }
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Exceptions are only logged, so the caller resets the form without showing a message
            // for the failure.
            LogWriter.WriteLog("FundsView.aspx", "FundWithdrawalReqPriorityWise", ex.ToString(), "PG");
        }
    }
    #endregion
}
