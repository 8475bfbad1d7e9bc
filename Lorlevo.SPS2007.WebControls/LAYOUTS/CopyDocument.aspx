<%@ Page Language="C#" %>
<%@ Register TagPrefix="lorlevo" Namespace="Lorlevo.SPS2007.WebControls" Assembly="Lorlevo.SPS2007.WebControls, Version=1.0.0.0, Culture=neutral, PublicKeyToken=a1631a5b9e073791" %>
<html>
<head>
    <title>Copy document</title>
    <script type="text/javascript">
        // Cancel
        function Back() {
            history.back();
        }

        // a click on a tree node picks its URL for OK instead of navigating
        function PickNode(e) {
            e = e || window.event;
            var a = e.target || e.srcElement;
            while (a && a.tagName != "A") a = a.parentNode;
            var tree = document.getElementById("copy_WebTreeView");
            if (!a || !tree.contains(a) || /^javascript:/.test(a.getAttribute("href"))) return true;
            document.getElementById("copy_tbURL").value = decodeURIComponent(a.getAttribute("href"));
            var selected = tree.getElementsByTagName("A");
            for (var i = 0; i < selected.length; i++) selected[i].style.fontWeight = "";
            a.style.fontWeight = "bold";
            return false;
        }
        document.onclick = PickNode;
    </script>
</head>
<body>
    <form runat="server">
        <lorlevo:csCopyControl ID="copy" runat="server" />
    </form>
</body>
</html>
