namespace SelvoVio
{
    /// <summary>
    /// One run, as it ended.
    /// </summary>
    public class RunRecord
    {
        /// <summary>
        /// These are plain public fields; any field left unset stays zero or null.
        /// </summary>
        public int Mode;
        public int Difficulty;
        public float Seconds;     // play time
        public int Cities;
        public int Returns;
        public int Saved;
        public string Date;       // display only
    }
}
