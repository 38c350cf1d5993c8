<%@ Page Language="C#" AutoEventWireup="true" CodeBehind="Default.aspx.cs" Inherits="GroupGridSample.Default" %>
<%@ Register Assembly="CustomControls" Namespace="CustomControls" TagPrefix="cc" %>

<!DOCTYPE html>
<html>
<head runat="server">
    <title>GroupGrid Sample</title>
    <script type="text/javascript" src="groupGrid.js"></script>
</head>
<body>
    <form id="form1" runat="server">
        <cc:GroupGrid ID="gridViewList" runat="server" GroupBy="City" EnableFilter="true"
            DetailsSourcePath="Orders" AutoGenerateColumns="false">
            <Columns>
                <asp:BoundColumn DataField="Id" HeaderText="Id" />
                <asp:BoundColumn DataField="Name" HeaderText="Name" />
                <asp:BoundColumn DataField="City" HeaderText="City" />
                <asp:BoundColumn DataField="Product" HeaderText="Product" />
                <asp:BoundColumn DataField="OrderValue" HeaderText="OrderValue" />
            </Columns>
            <DetailFields>
                <cc:DetailedItem DataField="OrderId" HeaderText="Order" />
                <cc:DetailedItem DataField="ProductName" HeaderText="Product" />
                <cc:DetailedItem DataField="OrderDate" HeaderText="Date" />
            </DetailFields>
        </cc:GroupGrid>
    </form>
</body>
</html>
