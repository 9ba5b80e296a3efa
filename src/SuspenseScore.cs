/*
 * Synthesizes a 24-second looping stereo score as four separately rendered layers. Each layer
 * comes back as an interleaved left/right float buffer of Frames*2 samples. Pad and Pressure
 * compute every frame straight from time, and LoopHz makes each of their oscillators complete
 * whole cycles per loop. Motif, Pulse and the Pressure accents place enveloped notes through Tone,
 * which wraps any tail past the end back to the start, so the buffer joins seamlessly. Render then
 * applies one shared gain.
 */
using System;

namespace SelvoVio
{
    public static class SuspenseScore
    {
        public const int Rate = 32000;
        public const int Layers = 4;             // pad, motif, pulss, surve
        public const double Beat = 0.75;         // tempo
        public const double Duration = 24.0;
        /// <summary>
        /// Frames equals Rate times Duration (32000 × 24), so the buffer holds exactly one loop.
        /// </summary>
        public const int Frames = 768000;
        private const double Tau = Math.PI * 2.0;

        public static float[] Render(int layer)
        {
            // Layers outside 0..3 throw, so the final else branch only ever receives 3.
            if (layer < 0 || layer >= Layers) throw new ArgumentOutOfRangeException("layer");
            float[] data = new float[Frames * 2];
            if (layer == 0) Pad(data);
            else if (layer == 1) Motif(data);
            else if (layer == 2) Pulse(data);
            else Pressure(data);
            // Gain is applied after all mixing with no clamping, so summed peaks can exceed ±1.
            for (int i = 0; i < data.Length; i++) data[i] *= 1.32f;
            return data;
        }

        private static double Hz(int midi)
        {
            // MIDI note to frequency: note 69 gives 440 Hz and every 12 steps doubles it, so note
            // 57 gives 220 Hz.
            return 440.0 * Math.Pow(2.0, (midi - 69) / 12.0);
        }

        private static double LoopHz(double hz)
        {
            // Rounds to a whole number of cycles per loop: Hz(28) ≈ 41.203, × 24 ≈ 988.9, rounds
            // to 989, giving 41.208 Hz, which ends the loop at its starting phase.
            return Math.Round(hz * Duration) / Duration;
        }

        private static double Sin(double phase)
        {
            // Phase is in cycles, not radians, so Sin(f * t) runs at f Hz and Sin(t / 12.0) has a
            // 12-second period.
            return Math.Sin(Tau * phase);
        }

        private static void Pad(float[] data)
        {
            double pedalA = LoopHz(Hz(28));
            double pedalB = LoopHz(Hz(40));
            double chordA = LoopHz(Hz(47));
            double chordB = LoopHz(Hz(55));
            double chordC = LoopHz(Hz(53));
            for (int i = 0; i < Frames; i++)
            {
                double t = i / (double)Rate;
                double swell = 0.7 + 0.18 * Sin(t / 12.0) + 0.08 * Sin(t / 8.0);
                double pedal = 0.075 * Sin(pedalA * t) + 0.045 * Sin(pedalB * t);
                double wire = 0.060 * Sin(chordA * t + 0.13 * Sin(t / 6.0)) + 0.038 * Sin(chordB * t) + 0.017 * Sin(chordC * t);
                // Detuning by 1/24 Hz adds exactly one cycle per loop, so the channels drift apart
                // and back once per loop and still join seamlessly.
                double wire2 = 0.060 * Sin((chordA + 1.0 / 24.0) * t + 0.13 * Sin(t / 6.0)) + 0.038 * Sin((chordB - 1.0 / 24.0) * t) + 0.017 * Sin(chordC * t + 0.2);
                data[i * 2] = (float)(pedal + wire * swell);
                data[i * 2 + 1] = (float)(pedal + wire2 * swell);
            }
        }

        private static void Motif(float[] data)
        {
            int[] notes = { 64, 71, 65, 64, 62, 59, 65, 64, 67, 65, 59, 64 };
            // Start times are in beats; at Beat 0.75 the last note starts at 22.5 s, and its
            // echoes reach the loop start through Tone's wrap.
            double[] start = { 0.5, 3.5, 6.0, 8.5, 11.5, 14.0, 16.5, 19.5, 22.0, 24.5, 27.0, 30.0 };
            for (int n = 0; n < notes.Length; n++)
            {
                double pan = (n % 2 == 0) ? -0.38 : 0.38;
                double level = (n % 3 == 0) ? 0.2 : 0.14;
                Tone(data, start[n] * Beat, Hz(notes[n]), 3.8, level, pan, 0);
                Tone(data, start[n] * Beat + 0.375, Hz(notes[n]), 3.8, level * 0.3, -pan, 0);
                Tone(data, start[n] * Beat + 0.825, Hz(notes[n]), 4.3, level * 0.14, pan * 0.5, 0);
            }
        }

        private static void Pulse(float[] data)
        {
            int[] bass = { 40, 40, 47, 41, 40, 43, 47, 41 };
            // Thirty-two one-beat slots cover exactly 24 s. Each bass note holds for four slots (3
            // s), and the first slot of each group is louder.
            for (int slot = 0; slot < 32; slot++)
            {
                double start = slot * Beat;
                Tone(data, start, Hz(bass[(slot / 4) % bass.Length]), 0.65, (slot % 4 == 0) ? 0.27 : 0.19, 0.0, 1);
                Tone(data, start + 0.375, Hz(52 + ((slot % 4 == 3) ? 1 : 0)), 0.24, 0.065, (slot % 2 == 0) ? -0.28 : 0.28, 1);
            }
        }

        private static void Pressure(float[] data)
        {
            for (int i = 0; i < Frames; i++)
            {
                double t = i / (double)Rate;
                // Squared raised cosine: 0.25 at t = 0, 12 and 24 s, and 1.0 at 6 and 18 s.
                double swell = 0.25 + 0.75 * Math.Pow(0.5 - 0.5 * Math.Cos(Tau * t / 12.0), 2.0);
                double flutter = 0.65 + 0.35 * Sin(t * 8.0);
                double hz = LoopHz(Hz(64));
                double a = Sin(hz * t + 0.12 * Sin(t / 3.0)) + 0.55 * Sin(LoopHz(Hz(65)) * t) + 0.3 * Sin(LoopHz(Hz(70)) * t);
                double b = Sin(LoopHz(Hz(64) + 0.4) * t + 0.12 * Sin(t / 3.0)) + 0.55 * Sin(LoopHz(Hz(65) - 0.3) * t) + 0.3 * Sin(LoopHz(Hz(70)) * t + 0.3);
                data[i * 2] = (float)(a * 0.052 * swell * flutter);
                data[i * 2 + 1] = (float)(b * 0.052 * swell * flutter);
            }
            Tone(data, 10.5, Hz(76), 5.5, 0.12, -0.65, 2);
            // Starts at 22.5 s and runs 5.5 s, so its last 4 s wrap onto the start of the buffer.
            Tone(data, 22.5, Hz(77), 5.5, 0.12, 0.65, 2);
        }

        private static void Tone(float[] data, double start, double hz, double length, double level, double pan, int voice)
        {
            int offset = (int)Math.Round(start * Rate);
            int frames = (int)(length * Rate);
            // Equal-power pan: left² + right² = 1. Pan 0 gives 0.707 to each side, and pan -1 puts
            // everything in the even (first) samples.
            double left = Math.Sqrt((1.0 - pan) * 0.5);
            double right = Math.Sqrt((1.0 + pan) * 0.5);
            for (int i = 0; i < frames; i++)
            {
                double t = i / (double)Rate;
                // Voices 0 and 1 have a time constant of about 5.6 ms; voice 2 swells in over
                // about 0.14 s.
                double attack = 1.0 - Math.Exp(-t * ((voice == 2) ? 7.0 : 180.0));
                // Linear fade to zero over the last 0.12 s of the note, so it does not end
                // abruptly.
                double release = Math.Min(1.0, (length - t) / 0.12);
                double v;
                if (voice == 0) v = (Sin(hz * t) + 0.25 * Sin(hz * 2.002 * t) * Math.Exp(-t * 2.4) + 0.12 * Sin(hz * 3.99 * t) * Math.Exp(-t * 5.0)) * Math.Exp(-t * 1.5);
                else if (voice == 1) v = (Sin(hz * t) + 0.25 * Sin(hz * 2.0 * t) + 0.1 * Sin(hz * 3.0 * t)) * Math.Exp(-t * 8.0);
                else v = (Sin(hz * t) + 0.38 * Sin(hz * 1.483 * t) + 0.2 * Sin(hz * 2.713 * t)) * Math.Exp(-t * 0.9);
                v *= level * attack * release;
                // The modulo wrap folds samples past the loop end back to its start. Samples are
                // added to what is already there, so overlapping notes mix.
                int frame = (offset + i) % Frames;
                data[frame * 2] += (float)(v * left);
                data[frame * 2 + 1] += (float)(v * right);
            }
        }
    }
}
