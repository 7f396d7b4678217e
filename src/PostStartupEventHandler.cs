/*
 * Callback signature that StartupAsync accepts for post-startup work.
 */
namespace IXVEVO.PdsmqManaged.Extra.Tracking
{
    using System.Runtime.InteropServices;


    [ComVisible(false)]
    public delegate void PostStartupEventHandler(object sender, PostStartupEventArgs e);
}
