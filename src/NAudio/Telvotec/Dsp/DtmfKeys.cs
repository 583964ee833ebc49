namespace NAudio.Telvotec.Dsp
{
    /// <summary>
    /// defines the set of keys on the numeric key pad
    /// </summary>
    public enum DtmfKeys
    {
        /// <summary>
        /// reserved for US DTMF DialTone: 350.0 + 440.0 Hz
        /// </summary>
        one,

        /// <summary>
        /// reserved for US DTMF RingBack: 440.0 + 480.0 Hz
        /// </summary>
        two,

        /// <summary>
        /// reserved
        /// </summary>
        three,

        /// <summary>
        /// A - reserved for US-Style Cust. Special Dial Tone AudibleIndication: 350.0 + 440.0 Hz, 0.1 sec On, 0.1 sec Off, repeating
        /// </summary>
        A,

        /// <summary>
        /// reserved
        /// </summary>
        four,

        /// <summary>
        /// reserved
        /// </summary>
        five,

        /// <summary>
        /// reserved
        /// </summary>
        six,

        /// <summary>
        /// B - reserved for US-Style Modified Special Dial Tone to indicate message(s) waiting: 350.0 + 440.0 Hz
        /// </summary>
        B,

        /// <summary>
        /// reserved
        /// </summary>
        seven,

        /// <summary>
        /// reserved
        /// </summary>
        eight,

        /// <summary>
        /// reserved
        /// </summary>
        nine,

        /// <summary>
        /// C - reserved for US-Style Ring Tone: 440.0+480.0 Hz
        /// </summary>
        C,

        /// <summary>
        /// reserved
        /// </summary>
        star,

        /// <summary>
        /// reserved
        /// </summary>
        zero,

        /// <summary>
        /// reserved
        /// </summary>
        pound,

        /// <summary>
        /// D - reserved for Alert Tone: 350.0 + 440.0 Hz, 0.1 sec On, 0.1 sec Off, repeating
        /// </summary>
        D,

        /// <summary>
        /// pause carries no tone comment; as the last member it follows D, so adding keys before it
        /// shifts its value
        /// </summary>
        pause
    }
}
