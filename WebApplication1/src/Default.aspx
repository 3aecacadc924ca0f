<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="WebApplication1.Default" %>
<!DOCTYPE html>
<html>
<head runat="server">
    <title>Employees</title>
</head>
<body>
    <form id="form1" runat="server">
        <asp:Panel ID="Panel2" runat="server">
            <asp:GridView ID="GridView1" runat="server" AutoGenerateColumns="true" />
        </asp:Panel>
        <asp:Panel ID="Panel1" runat="server">
            First Name <asp:TextBox ID="TextBox1" runat="server" />
            Last Name <asp:TextBox ID="TextBox2" runat="server" />
            Birth Date <asp:TextBox ID="TextBox3" runat="server" />
            Sex <asp:TextBox ID="TextBox4" runat="server" />
            Occupation <asp:TextBox ID="TextBox5" runat="server" />
            <asp:Button ID="Button1" runat="server" Text="Add" OnClick="Button1_Click1" />
            <asp:Button ID="Button2" runat="server" Text="Remove" OnClick="Button2_Click" />
        </asp:Panel>
        <asp:Panel ID="Panel3" runat="server">
            <asp:RadioButtonList ID="RadioButtonList1" runat="server">
                <asp:ListItem Selected="True">XLS</asp:ListItem>
                <asp:ListItem>XLSX</asp:ListItem>
                <asp:ListItem>CSV</asp:ListItem>
                <asp:ListItem>HTML</asp:ListItem>
            </asp:RadioButtonList>
            <asp:Button ID="Button3" runat="server" Text="Export" OnClick="Button3_Click" />
        </asp:Panel>
    </form>
</body>
</html>
