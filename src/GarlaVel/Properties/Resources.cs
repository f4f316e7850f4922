using System.IO;

namespace GarlaVel.Properties
{
    internal static class Resources
    {
        // The tone looped during an exposure, embedded in the assembly
        internal static Stream BeamOnTone
        {
            get { return typeof(Resources).Assembly.GetManifestResourceStream("GarlaVel.Properties.BeamOnTone.wav"); }
        }
    }
}
