<%@ Page Language="C#" MasterPageFile="~/_layouts/application.master" %>
<%@ Register TagPrefix="Lorlevo" Namespace="Lorlevo.MOSS2007.Features" Assembly="Lorlevo.MOSS2007.Features" %>
<asp:Content ContentPlaceHolderID="PlaceHolderMain" runat="server">
<script type="text/javascript">
// Returns "<field title>^<internal name>" of the chosen field to the page that opened the dialog.
function wsp_ok()
{
    var res = '';
    var inputs = document.getElementsByTagName('input');
    for (var i = 0; i < inputs.length; i++)
    {
        if (inputs[i].type == 'radio' && inputs[i].checked)
            res = document.querySelector("label[for='" + inputs[i].id + "']").textContent + '^' + inputs[i].value;
    }
    window.returnValue = res;
    window.close();
}
</script>
<Lorlevo:SPListFieldsPicker ID="SPListFieldsPicker1" runat="server" />
<input type="button" class="ms-ButtonHeightWidth" value="OK" onclick="wsp_ok()" />
<input type="button" class="ms-ButtonHeightWidth" value="Cancel" onclick="window.returnValue = ''; window.close();" />
</asp:Content>
