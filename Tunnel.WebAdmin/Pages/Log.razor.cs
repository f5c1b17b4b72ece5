using Microsoft.AspNetCore.Components;

namespace Tunnel.WebAdmin.Pages
{
    /// <summary>
    /// Log Page
    /// </summary>
    public class Log : ComponentBase
    {
    }
}
