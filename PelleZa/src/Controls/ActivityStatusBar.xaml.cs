/*
 * A status-bar control whose static AnimationsEnabled flag says whether animations should run. The
 * flag is worked out once from the process render mode and the graphics render tier.
 */
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace PelleZa.Controls;

public partial class ActivityStatusBar : UserControl
{
    // Decided once per process, not per control instance.
    public static bool AnimationsEnabled { get; } = ComputeAnimationsEnabled();

    private static bool ComputeAnimationsEnabled()
    {
        // The render tier is held in the high word of RenderCapability.Tier, hence the shift by
        // 16; tier 0 means no hardware acceleration. Any exception leaves animations on.
        try
        {
            // Software rendering: no animations.
            if (System.Windows.Media.RenderOptions.ProcessRenderMode == RenderMode.SoftwareOnly)
            {
                return false;
            }

            // Otherwise animate only when the render tier is above zero.
            return (RenderCapability.Tier >> 16) > 0;
        }
        catch
        {
            return true; // can't tell — default to enabled.
        }
    }

    public ActivityStatusBar()
    {
        InitializeComponent();
    }
}
