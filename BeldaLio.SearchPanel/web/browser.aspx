<%@ Page Language="C#" %>
<%@ Import Namespace="System.Data" %>
<%@ Import Namespace="BeldaLio.SearchPanel.Functions" %>
<script runat="server">
	void Page_Load(object sender, EventArgs e)
	{
		const string prefix = "./browser.aspx?";
		BrowserQueryParams parameters = new BrowserQueryParams();
		parameters.Computer = Request.QueryString["comp"];
		parameters.PathID = Request.QueryString["pid"];
		parameters.Letter = Request.QueryString["letter"];
		string type = (Request.QueryString["st"] ?? "").ToLower();
		parameters.Type = type == "ftp" ? SearchType.FTP : type == "smb" ? SearchType.SMB : SearchType.Null;
		parameters.Check();
		if (!Configure.CheckConnection())
		{
			Results.Controls.Add(Lib.NoConnection());
			Results.Controls.Add(Lib.Error(Configure.Message));
			return;
		}
		foreach (DataRow row in Browser.GetLetters().Rows)
		{
			string letter = row["Letters"].ToString();
			Letters.Controls.Add(new HyperLink { Text = Server.HtmlEncode(letter), NavigateUrl = prefix + "letter=" + Server.UrlEncode(letter) });
			Letters.Controls.Add(new LiteralControl(" "));
		}
		if (parameters.Computer.Length == 0)
		{
			if (parameters.Letter.Length > 0)
			{
				Results.Controls.Add(WebBrowser.GenerateListHost(parameters.Letter, prefix));
			}
			return;
		}
		string currentHost = "";
		Hosts.Controls.Add(WebBrowser.GenerateListHostByID(parameters.Computer, parameters.Type, prefix, ref currentHost));
		if (parameters.PathID.Length == 0)
		{
			Results.Controls.Add(WebBrowser.GenerateSharesByHost(parameters.Computer, parameters.Type, prefix));
		}
		else
		{
			Results.Controls.Add(WebBrowser.GeneratePath(parameters.Computer, parameters.PathID, parameters.Type, prefix));
			Results.Controls.Add(WebBrowser.GenerateShares(parameters.Computer, parameters.PathID, parameters.Type, prefix));
		}
	}
</script>
<html>
<head><title>Network browser</title></head>
<body>
	<p><a href="default.aspx">Search</a> | <a href="mp3.aspx">MP3 search</a></p>
	<p><asp:PlaceHolder id="Letters" runat="server" /></p>
	<table><tr>
		<td valign="top"><asp:PlaceHolder id="Hosts" runat="server" /></td>
		<td valign="top"><asp:PlaceHolder id="Results" runat="server" /></td>
	</tr></table>
</body>
</html>
