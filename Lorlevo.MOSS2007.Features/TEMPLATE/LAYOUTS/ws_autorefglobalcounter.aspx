<%@ Page Language="C#" MasterPageFile="~/_layouts/application.master" %>
<%@ Register TagPrefix="Lorlevo" Namespace="Lorlevo.MOSS2007.Features" Assembly="Lorlevo.MOSS2007.Features" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<script type="text/javascript" src="/_layouts/ws_autoref.js"></script>
<Lorlevo:GlobalCounterEdit ID="GlobalCounterEdit1" runat="server" />
</asp:Content>
