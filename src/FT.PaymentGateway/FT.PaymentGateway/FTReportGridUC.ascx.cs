using System;
using System.Configuration;
using System.Data;
using System.IO;
using System.Net.Configuration;
using System.Net.Mail;
using System.Web.UI;
using System.Web.UI.WebControls;
using ManagingProfile;

// The report grid: binds a table, hands its row, export and email events to the page, exports to Excel and emails.
public partial class FTReportGridUC : UserControl
{
    protected GridView gvReport;

    public event EventHandler<GridViewRowEventArgs> gvRowEvent;
    public event EventHandler<ImageClickEventArgs> gvExportEvent;
    public event EventHandler<EventArgs> gvEmailEvent;

    public bool ExcelClick { get; set; }
    public string EmailSubject { get; set; }

    public GridView ReportGrid
    {
        get { return gvReport; }
    }

    public int BorderWidth
    {
        get { return (int)gvReport.BorderWidth.Value; }
        set { gvReport.BorderWidth = value; }
    }

    public void BindReportGrid(DataTable dtReport)
    {
        gvReport.DataSource = dtReport;
        gvReport.DataBind();
    }

    protected void gvReport_RowDataBound(object sender, GridViewRowEventArgs e)
    {
        if (gvRowEvent != null) gvRowEvent(this, e);
    }

    protected void ibtnExport_Click(object sender, ImageClickEventArgs e)
    {
        if (gvExportEvent != null) gvExportEvent(this, e);
    }

    protected void btnEmail_Click(object sender, EventArgs e)
    {
        if (gvEmailEvent != null) gvEmailEvent(this, e);
    }

    // Answers the request with the rendered grid as an Excel download, and nothing else.
    public void ExportReportGrid(StringWriter swReport, DataTable dtReport, string fileName)
    {
        Response.Clear();
        Response.ContentType = "application/vnd.ms-excel";
        Response.AddHeader("Content-Disposition", "attachment; filename=" + fileName + ".xls");
        Response.Write(swReport.ToString());
        Response.Flush();
        Response.SuppressContent = true;
        Context.ApplicationInstance.CompleteRequest();
    }

    // Mails the rendered grid to the logged-in user; Web.config's mailSettings decide the delivery.
    public void EmailReportGrid(StringWriter swReport, DataTable dtReport)
    {
        // Mono's SmtpClient takes only the network settings from mailSettings: the delivery and sender come from the section.
        SmtpSection smtp = (SmtpSection)ConfigurationManager.GetSection("system.net/mailSettings/smtp");
        SmtpClient client = new SmtpClient();
        client.DeliveryMethod = smtp.DeliveryMethod;
        if (smtp.DeliveryMethod == SmtpDeliveryMethod.SpecifiedPickupDirectory)
        {
            client.PickupDirectoryLocation = Server.MapPath(smtp.SpecifiedPickupDirectory.PickupDirectoryLocation);
            Directory.CreateDirectory(client.PickupDirectoryLocation);
        }
        using (MailMessage mail = new MailMessage(smtp.From, SessionManager.GetLoggedinUser.EmailId, EmailSubject, swReport.ToString()))
        {
            mail.IsBodyHtml = true;
            client.Send(mail);
        }
    }
}
