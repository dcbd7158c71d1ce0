/*
 * Gives a Pickup folder directly under the application's startup directory, e.g. <startup>\Pickup.
 */
using System.Windows.Forms;

namespace CalroLia.Configuration
{
    public static class UsersPickupPath
    {
        public static string Value => $@"{Application.StartupPath}\Pickup";
    }
}
