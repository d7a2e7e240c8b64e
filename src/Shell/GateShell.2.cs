/*
 * Lists the roles a page's chrome element can take: none, title, toolbar or views.
 */
namespace Dalvodor.Windows.ClientGate.Shell;

public enum PageChromeRole
{
    None,
    Title,
    Toolbar,
    Views,
}
