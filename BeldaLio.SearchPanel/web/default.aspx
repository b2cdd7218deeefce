<%@ Page Language="C#" %>
<%@ Import Namespace="BeldaLio.SearchPanel.Functions" %>
<%@ Import Namespace="BeldaLio.SearchPanel.Stats" %>
<script runat="server">
	void Page_Load(object sender, EventArgs e)
	{
		Configure.CheckConnection();
		foreach (string type in Configure.GetUserTypes())
		{
			Kinds.Text += "<option value=\"" + Server.HtmlEncode(type) + "\">" + Server.HtmlEncode(type) + "</option>";
		}
		Stats.Text = "Hosts: " + Statistica.HostsCount + ", files: " + Statistica.FilesCount
			+ ", folders: " + Statistica.FoldersCount + ", MP3 files: " + Statistica.MP3FilesCount
			+ ", total size: " + Lib.HumanSize(Statistica.TotalSize == "" ? "0" : Statistica.TotalSize);
		if (Request.QueryString["q"] == null)
		{
			return;
		}
		QueryParams parameters = new QueryParams();
		parameters.Query = Request.QueryString["q"];
		parameters.Filter = Request.QueryString["t"];
		parameters.Type = Request.QueryString["st"] == null ? SearchType.ALL.ToString() : Request.QueryString["st"];
		parameters.Size = Request.QueryString["s"];
		parameters.Exclude = Request.QueryString["e"];
		parameters.Added = Request.QueryString["a"];
		parameters.From = Request.QueryString["f"];
		parameters.Count = Request.QueryString["c"];
		Results.Controls.Add(Lib.GenerateTable("./default.aspx?", parameters));
	}
</script>
<html>
<head><title>Network search</title></head>
<body>
	<form method="get" action="default.aspx">
		<input type="text" name="q" size="50" value="<%= Server.HtmlEncode(Request.QueryString["q"] ?? "") %>" />
		<select name="t">
			<option value="All">All</option>
			<option value="Folders">Folders</option>
			<option value="Files">Files</option>
			<asp:Literal id="Kinds" runat="server" />
		</select>
		<select name="st">
			<option value="ALL">SMB and FTP</option>
			<option value="SMB">SMB</option>
			<option value="FTP">FTP</option>
		</select>
		Exclude paths: <input type="text" name="e" size="15" />
		Added within (days): <input type="text" name="a" size="3" />
		<input type="submit" value="Search" />
	</form>
	<p><a href="browser.aspx">Browse</a> | <a href="mp3.aspx">MP3 search</a></p>
	<p><asp:Literal id="Stats" runat="server" /></p>
	<asp:PlaceHolder id="Results" runat="server" />
</body>
</html>
