/*
 * Derives from Label without adding members, so it behaves exactly as Label.
 */
using Xamarin.Forms;

namespace HiveGateway.Controls
{
    public class AutoLabel : Label
    {
    }
}
