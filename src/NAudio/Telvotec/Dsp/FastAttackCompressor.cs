/*
 * Compresses audio one sample (or stereo pair) at a time: a smoothed squared level gives the
 * envelope, its excess over the threshold in dB is smoothed with attack or release coefficients,
 * turned into gain reduction by the ratio, then applied with makeup gain and a wet/dry mix. The
 * envelope, running dB and running ratio carry over between calls, so an instance must see one
 * continuous stream in sample order. The constructor stores the sample rate and then sets default
 * properties, whose setters precompute the linear values used per sample.
 */
using System;
using System.Linq;
using System.Diagnostics;

using CommonLibrary;


namespace NAudio.Telvotec.Dsp
{
    //Based on http://www.musicdsp.org/archive.php?classid=4#117

    /// <summary>
    /// A very fast attack Compressor algorithm with ALLIN and ONECOMP processing modes.
    /// </summary>
    internal class FastAttackCompressor
    {
        private const string className = "FastAttackCompressor";
        private float sampleRate;
        private float cratio;
        /// <summary>
        /// log2db is 20/ln(10), turning a natural log into decibels; db2log is ln(10)/20, so
        /// Math.Exp(dB * db2log) equals 10^(dB/20).
        /// </summary>
        private const float log2db =  8.685889f;
        private const float db2log = 0.115129255f;
        private float rundb = 0;
        private float overdb = 0;

        private float ratatcoef;
        private float ratrelcoef;

        private float averatio;
        private float runratio;

        private float maxover;
        private float runmax;
        private float runave;
        private float cthreshv;

        private float threshold;
        private float makeupv;
        private float makeUpGain;

        private float atcoef;
        private float attackTime;
        private float relcoef;
        private float releaseTime;
   
        private float allin;
        private float ratio;
        
        public float Threshold
        {
            get { return threshold; }
            set
            {
                threshold = value;

                // The threshold is kept as a linear level for comparison with the detector; the
                // default -16 dB gives about 0.158.
                cthreshv = (float)Math.Exp(threshold * db2log);
            }
        }

        public float MakeUpGain
        {
            get { return makeUpGain; }
            set
            {
                makeUpGain = value;
                makeupv = (float)Math.Exp(makeUpGain * db2log);
            }
        }

        public float AttackTime
        {
            get { return attackTime; }
            set
            {
                attackTime = value;
                // One-pole smoothing coefficient exp(-1/(seconds * rate)); at 44100 Hz, 0.01 s
                // gives exp(-1/441), about 0.9977, so the level moves slowly toward its target.
                atcoef = (float)Math.Exp(-1 / (attackTime * sampleRate));
            }
        }

        public float ReleaseTime
        {
            get { return releaseTime; }
            set
            {
                releaseTime = value;
                relcoef = (float)Math.Exp(-1 / (releaseTime * sampleRate));
            }
        }

        public float Ratio
        {
            get { return ratio; }
            set
            {
                ratio = value;
                // A ratio of exactly 20 switches on the allin mode, in which ProcessSamples
                // ignores this stored ratio and uses 12 plus the running average ratio.
                if (ratio == 20f)
                {
                    allin = 1;
                    cratio = 20f;
                }
                else
                {
                    allin = 0;
                    cratio = ratio;
                }
            }
        }

        /// <summary>
        /// 0.0-1.0
        /// </summary>
        public float Mix { get; set; }

        public FastAttackCompressor(float sampleRate)
        {
            string methodName = "::" + "FastAttackCompressor";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            this.sampleRate = sampleRate;

            initializeProperties();
        }

        /// <summary>
        /// Only the sample-rate constructor is public, so the time coefficients are never computed
        /// without a rate.
        /// </summary>
        private FastAttackCompressor()
        {
        }

        public void ProcessSamples(ref float spl0)
        {
            string methodName = "::" + "ProcessSamples";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));


            float inspl0 = spl0;

            float curr = Math.Abs(spl0);
            //decoupling laterals for Stereo detector b4 signal Processing
            curr *= curr;
            // Exponential average of the squared level. ratatcoef is small (about 0.10 at 44100
            // Hz), so the detector follows peaks almost at once.
            runave = curr + ratatcoef * (runave - curr);
            float detect1 = (float)Math.Sqrt(Math.Max(0, runave));

            // Amount over the threshold in dB, scaled by 2.08136898. Below the threshold the log
            // is negative, and silence gives a log of negative infinity; the clamp below turns
            // both into 0.
            overdb = (float)(2.08136898f * Math.Log(detect1 / cthreshv) * log2db);


            if (overdb < 0)
                overdb = 0;
            else
                overdb = Math.Max(0, overdb);            

            // A jump of more than 5 dB above the running level resets the ratio average to 4
            // before it is smoothed.
            if (overdb - rundb > 5.0f)
                averatio = 4f;

            // Rising levels are smoothed with the attack coefficient and falling ones with the
            // release coefficient, for both the dB level and the ratio.
            if (overdb > rundb)
            {
                rundb = overdb + atcoef * (rundb - overdb);
                runratio = averatio + ratatcoef * (runratio - averatio);
            }
            else
            {
                rundb = overdb + relcoef * (rundb - overdb);
                runratio = averatio + ratrelcoef * (runratio - averatio);
            }

            overdb = rundb;
            averatio = runratio;

            if (allin != 0f)
                cratio = 12f + averatio; // ALLIN mode defaults to this configuration
            else
                cratio = Ratio;

            // Gain reduction in dB. With overdb 6 and cratio 4, gr is -4.5 dB and gv is about
            // 0.596; a ratio of 1 gives 0 dB, no change. The processed signal is then scaled by
            // Mix and the dry input by 1 - Mix, so Mix 1 outputs only the compressed signal.
            float gr = (float)(-overdb * (cratio - 1f) / cratio);
            float gv = (float)Math.Exp(gr * db2log);

            // ONECOMP uses this as main for controlling compression inputdata in process_mode 1 = OC
            runmax = maxover + relcoef * (runmax - maxover);
            maxover = runmax;

            //Apply the calculations to data
            spl0 = spl0 * (gv * makeupv * Mix);

            //Apply effect or not
            spl0 = spl0 + (inspl0 * (1f - Mix));


        }

        /// <summary>
        /// Stereo form of the same steps, sharing the same state fields as the mono form. The
        /// detector takes the louder channel, so both channels get the same gain.
        /// </summary>
        public void ProcessSamples(ref float spl0, ref float spl1)
        {
            string methodName = "::" + "ProcessSamples";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));


            float inspl0 = spl0;
            float inspl1 = spl1;

            float curr0 = Math.Abs(spl0);
            float curr1 = Math.Abs(spl1);

            float curr = Math.Max(curr0, curr1);
            //decoupling laterals for Stereo detector b4 signal Processing
            curr *= curr;
            runave = curr + ratatcoef * (runave - curr);
            float detect1 = (float)Math.Sqrt(Math.Max(0, runave));

            overdb = (float)(2.08136898f * Math.Log(detect1 / cthreshv) * log2db);


            if (overdb < 0)
                overdb = 0;
            else
                overdb = Math.Max(0, overdb);            

            if (overdb - rundb > 5.0f)
                averatio = 4f;

            if (overdb > rundb)
            {
                rundb = overdb + atcoef * (rundb - overdb);
                runratio = averatio + ratatcoef * (runratio - averatio);
            }
            else
            {
                rundb = overdb + relcoef * (rundb - overdb);
                runratio = averatio + ratrelcoef * (runratio - averatio);
            }

            overdb = rundb;
            averatio = runratio;

            if (allin != 0f)
                cratio = 12f + averatio; // ALLIN mode defaults to this configuration
            else
                cratio = Ratio;

            float gr = (float)(-overdb * (cratio - 1f) / cratio);
            float gv = (float)Math.Exp(gr * db2log);

            // ONECOMP uses this as main for controlling compression inputdata in process_mode 1 = OC
            runmax = maxover + relcoef * (runmax - maxover);
            maxover = runmax;

            //Apply the calculations to data
            spl0 = spl0 * (gv * makeupv * Mix);
            spl1 = spl1 * (gv * makeupv * Mix);

            //Apply effect or not
            spl0 = spl0 + (inspl0 * (1f - Mix));
            spl1 = spl1 + (inspl1 * (1f - Mix));
        }


        #region private methods

        private void initializeProperties()
        {
            string methodName = "::" + "initializeProperties";

            Debugging.TRACE_EVENT(TraceEventType.Verbose, (int)Trace.PROC_BEGIN, (className + methodName));

            cratio = 0;

            rundb = 0;
            overdb = 0;

            // The ratio average rises with a 10 µs time constant and falls with a 0.5 s one, both
            // from the sample rate given to the constructor.
            ratatcoef = (float)Math.Exp(-1f / (0.00001f * sampleRate));
            ratrelcoef = (float)Math.Exp(-1f / (0.5f * sampleRate));

            Threshold = -16f;
            MakeUpGain = 0;
            AttackTime = 0.01f;
            ReleaseTime = 0.1f;
            // 1:1 until a caller sets a ratio; a ratio of 0 would divide by zero in the gain.
            Ratio = 1;

            // Starts fully wet; with ratio 1 and 0 dB makeup this passes samples through
            // unchanged.
            Mix = 1;
        }
        #endregion private methods
    }
}
