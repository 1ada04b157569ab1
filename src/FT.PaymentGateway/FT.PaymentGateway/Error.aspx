<%@ Page Language="C#" %>
<!DOCTYPE html>
<html>
<head><title>Error</title></head>
<body><h3>The Funds View could not be opened. Please open it again from your trading application.</h3></body>
</html>
