/*
 * The page shown in the window after sign-in; it sends the window back to the app's root.
 */
namespace GALDALIA.BEM.FileTransfer.Helper;

public static class HtmlHelper
{
    public const string HtmlRedirectPage = @"<!DOCTYPE html>
<html>
<head><meta charset=""utf-8""><meta http-equiv=""refresh"" content=""0; url=/""><title>Kirjautuminen</title></head>
<body><a href=""/"">Palaa sovellukseen</a><script>window.location.replace('/');</script></body>
</html>";
}
