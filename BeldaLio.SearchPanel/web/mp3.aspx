<%@ Page Language="C#" %>
<%@ Import Namespace="BeldaLio.SearchPanel.Functions" %>
<%@ Import Namespace="BeldaLio.SearchPanel.MP3" %>
<script runat="server">
	void Page_Load(object sender, EventArgs e)
	{
		Configure.CheckConnection();
		if (Request.QueryString["q"] == null)
		{
			return;
		}
		MP3QueryParams parameters = new MP3QueryParams();
		parameters.Query = Request.QueryString["q"];
		parameters.Year = Request.QueryString["y"];
		parameters.Genre = Request.QueryString["g"];
		parameters.From = Request.QueryString["f"];
		parameters.Count = Request.QueryString["c"];
		Results.Controls.Add(Mp3lib.FindMp3Files(parameters));
	}
</script>
<html>
<head><title>MP3 search</title></head>
<body>
	<form method="get" action="mp3.aspx">
		Title, artist or album: <input type="text" name="q" size="40" value="<%= Server.HtmlEncode(Request.QueryString["q"] ?? "") %>" />
		Year: <input type="text" name="y" size="4" />
		Genre number: <input type="text" name="g" size="3" />
		<input type="submit" value="Search" />
	</form>
	<p><a href="default.aspx">Search</a> | <a href="browser.aspx">Browse</a></p>
	<asp:PlaceHolder id="Results" runat="server" />
</body>
</html>
