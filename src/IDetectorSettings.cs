/*
 * Stored user settings: the display window size in minutes, defaulting to 20, and whether each of
 * the four channels is selected, defaulting to false.
 */
using System.ComponentModel;

namespace DetectorControl
{
    public interface IDetectorSettings
    {
        [DefaultValue(20.0)]
        double WindowSize { get; set; }

        [DefaultValue(false)]
        bool Channel1Selected { get; set; }

        [DefaultValue(false)]
        bool Channel2Selected { get; set; }

        [DefaultValue(false)]
        bool Channel3Selected { get; set; }

        [DefaultValue(false)]
        bool Channel4Selected { get; set; }
    }
}
