<%@ Page Language="C#" MasterPageFile="~/_layouts/application.master" %>
<%@ Register TagPrefix="Lorlevo" Namespace="Lorlevo.MOSS2007.Features" Assembly="Lorlevo.MOSS2007.Features" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<Lorlevo:AutoNumConfig ID="AutoNumConfig1" runat="server" />
</asp:Content>
