<%@ Page Language="C#" %>
<%@ Import Namespace="System.Data" %>
<script runat="server">
    protected void Page_Load(object sender, EventArgs e)
    {
        DataSet game = new DataSet();
        game.ReadXmlSchema(Server.MapPath("~/Players.xsd"));
        this.RegisterDataService("Game", game);
    }
</script>
<html>
<body>The game's data service answers POSTs to this page.</body>
</html>
