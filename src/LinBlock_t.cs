namespace AUAVEval
{
    // Extended-linearization coefficients of one part, filled by AUAV_Ops.CheckExtLin.
    struct LinBlock_t
    {
        public bool Active;
        public double A;
        public double B;
        public double C;
        public double D;
        public double TC50H;
        public double TC50L;
        public double Es;
    }
}
