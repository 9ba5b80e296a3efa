using UnityEngine;

namespace SelvoVio
{
    /// <summary>
    /// A point light marker used only by the ending.
    /// </summary>
    public sealed class EndingLight : ILightSource
    {
        public Vector3  Pos;
        public Color    Col       = Color.white;
        /// <summary>
        /// Starts at zero, as does Intensity.
        /// </summary>
        public float    Radius;
        public float    Intensity;

        /// <summary>
        /// Reads the fields on every access, so later edits show through.
        /// </summary>
        public Vector3 LightPosition  => Pos;
        public float   LightRadius    => Radius;
        public float   LightIntensity => Intensity;
        public Color   LightColor     => Col;
    }
}
