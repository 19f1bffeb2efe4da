/*
 * Shell that locks the flyout open on every top-level item while the main display is in landscape
 * and makes it collapsible otherwise, checking again on each size allocation.
 */
using HiveGateway.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace HiveGateway
{
    public partial class AppShell : Shell
    {
        public AppShell()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Null until the first size allocation, so the first check always applies a behavior.
        /// </summary>
        FlyoutBehavior? currentFlyoutBehavior;
        protected override void OnSizeAllocated(double width, double height)
        {
            // Orientation comes from the device display, not from the width and height passed in.
            SetItemsFlyoutBehavior(DeviceDisplay.MainDisplayInfo.Orientation == DisplayOrientation.Landscape ? FlyoutBehavior.Locked : FlyoutBehavior.Flyout);
            base.OnSizeAllocated(width, height);
        }
        void SetItemsFlyoutBehavior(FlyoutBehavior behavior)
        {
            // Resizes that don't change orientation return here without touching any item.
            if (currentFlyoutBehavior == behavior)
                return;

            currentFlyoutBehavior = behavior;

            foreach (var shellItem in Items)
                Shell.SetFlyoutBehavior(shellItem, behavior);
        }
    }
}
