<%@ Page Language="C#" Inherits="Elnerex.SharePoint.ConnectSP.CreateNewMmap, Elnerex.SharePoint.ConnectSP.2010" %>
<!DOCTYPE html>
<html>
<head>
    <title><asp:Literal ID="NewForm_Title" runat="server" /></title>
    <style type="text/css">
        .uitemplates td { vertical-align: top; }
        .uitemplateLabel { font-weight: bold; }
        .uitemplateImage { max-width: 120px; }
    </style>
</head>
<body>
<form id="aspnetForm" runat="server">
    <p><asp:Literal ID="NewForm_Description" runat="server" /></p>
    <div id="NewForm_Panel" runat="server"></div>
    <div id="templates" style="<%= UseTemplateFlag ? "" : "display:none" %>">
        <h3><asp:Literal ID="NewForm_Templates" runat="server" /></h3>
        <asp:RadioButtonList ID="ui_templates" runat="server" RepeatColumns="4" RepeatDirection="Horizontal" />
    </div>
    <p>
        <asp:Literal ID="NewForm_FileName" runat="server" />
        <asp:TextBox ID="ui_fileName" runat="server" /><asp:Literal ID="ui_fileExtension" runat="server" Text=".mmap" />
    </p>
    <asp:Label ID="MeetingInstanceId" runat="server" style="display:none" />
    <p id="message"></p>
    <p>
        <asp:Button ID="ui_OkButton" runat="server" OnClientClick="return createMap();" />
        <asp:Button ID="ui_CancelButton" runat="server" OnClientClick="history.back(); return false;" />
        <a href="javascript:history.back()"><asp:Literal ID="ui_returnLink" runat="server" /></a>
    </p>
</form>
<script type="text/javascript">
    var serviceUrl = '<%= serviceUrl %>';
    var useTemplates = <%= UseTemplateFlag ? "true" : "false" %>;
    function query(name) {
        var m = new RegExp('[?&]' + name + '=([^&]*)').exec(location.search);
        return m ? decodeURIComponent(m[1].replace(/\+/g, ' ')) : '';
    }
    function createMap() {
        var name = document.getElementById('<%= ui_fileName.ClientID %>').value;
        var template = '';
        if (useTemplates) {
            var radios = document.getElementsByName('<%= ui_templates.UniqueID %>');
            for (var i = 0; i < radios.length; i++) if (radios[i].checked) template = radios[i].value;
        }
        // Common.svc over SOAP (Mono's WCF cannot read a JSON call with several parameters); the operation answers
        // the player's URL for the new map, or a message.
        var operation = template ? 'CreateMmap' : 'CreateDefaultMmap';
        var args = [['filename', name], ['rootfolder', query('RootFolder')], ['source', query('Source')]];
        if (template) args.push(['templatePath', template]);
        var body = '';
        for (var j = 0; j < args.length; j++) {
            var value = args[j][1].replace(/&/g, '&amp;').replace(/</g, '&lt;').replace(/>/g, '&gt;');
            body += '<' + args[j][0] + '>' + value + '</' + args[j][0] + '>';
        }
        var request = new XMLHttpRequest();
        request.open('POST', serviceUrl, true);
        request.setRequestHeader('Content-Type', 'text/xml; charset=utf-8');
        request.setRequestHeader('SOAPAction', '"http://tempuri.org/ICommon/' + operation + '"');
        request.onreadystatechange = function () {
            if (request.readyState != 4) return;
            var result = request.responseXML ? request.responseXML.getElementsByTagName(operation + 'Result')[0] : null;
            var text = result ? result.textContent : request.responseText;
            if (result && text.indexOf('/_layouts/Elnerex/ConnectSP.aspx?') >= 0) location.href = text;
            else document.getElementById('message').innerText = text;
        };
        request.send('<s:Envelope xmlns:s="http://schemas.xmlsoap.org/soap/envelope/"><s:Body><' + operation
            + ' xmlns="http://tempuri.org/">' + body + '</' + operation + '></s:Body></s:Envelope>');
        return false;
    }
</script>
</body>
</html>
