/*
 * Queries an evaluation board over a serial port and uses the replies to correct raw pressure
 * readings. Each query writes a command, discards the first line read back and parses the second
 * as fixed-width hex fields. CheckExtLin fills LinBlock entries 0 and 1, which ConvertExtLin then
 * reads by index. A serial timeout makes either query return false and leaves its ref arguments
 * and LinBlock unchanged.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace AUAVEval
{
    class AUAV_Ops
    {
        public byte[] InBuf;
        public byte[] OutBuf;
        /// <summary>
        /// ConvertExtLin reads the entry at Partnum, and CheckExtLin fills entries 0 and 1.
        /// </summary>
        public LinBlock_t[] LinBlock;

        public bool DLC_DoLF { get ; set ; }

        /// <summary>
        /// ConvertExtLin subtracts this from Tin, and the sign of the difference picks TC50H or
        /// TC50L.
        /// </summary>
        private const int TrefCounts = 7576807;
        private const double TC50Scale = 1.677722e+09;

        public AUAV_Ops()
        {
            InBuf = new byte[30];
            OutBuf = new byte[30];
            // set up extended linearization structures
            LinBlock = new LinBlock_t[24];
        }

        /// <summary>
        /// Parses the first four characters of the reply as two hex bytes, so "0A14" gives Drange
        /// 10 and Arange 20. Only timeouts are caught; a reply shorter than four characters throws
        /// from Substring.
        /// </summary>
        public bool GetPRange(SerialPort spt,ref ushort Drange, ref ushort Arange)
        {
            string RangeLine;
            RangeLine = "XX";
            try
            {
                spt.WriteLine("RID");	// send command to Eval Board
                spt.ReadLine();
                RangeLine = spt.ReadLine();
            }
            catch (TimeoutException)
            {
                return false;
            }

            Drange = Convert.ToUInt16(RangeLine.Substring(0, 2), 16);
            Arange = Convert.ToUInt16(RangeLine.Substring(2, 2), 16);

            return true;
        }

        /// <summary>
        /// Each reply line holds four 8-digit coefficients at offsets 0, 8, 16 and 24 and 2-digit
        /// fields at 32, 34 and 38, so it needs at least 40 characters. Both lines are read before
        /// any parsing takes place.
        /// </summary>
        public bool CheckExtLin(SerialPort spt, ref Int32 TempUL)
        {
            Int32 tempi;
            double tempd;
            String DAe0, DAe1, DAe2, DAe3, DAtc50h, DAtc50l, DAes;
            String AAe0, AAe1, AAe2, AAe3, AAtc50h, AAtc50l, AAes;
            String DLine;
            String ALine;

            try
            {
                // *************** Check for Extended Linearization
                spt.WriteLine("DEXT");	// send command to Eval Board to get extd lin parameters
                spt.ReadLine();
                DLine = spt.ReadLine();
                spt.WriteLine("AEXT");	// send command to Eval Board to get extd lin parameters
                spt.ReadLine();
                ALine = spt.ReadLine();
            }
            catch (TimeoutException)
            {
                return false;
            }

            DAe0 = DLine.Substring(0, 8);
            DAe1 = DLine.Substring(8, 8);
            DAe2 = DLine.Substring(16, 8);
            DAe3 = DLine.Substring(24, 8);
            DAtc50h = DLine.Substring(32, 2);
            DAtc50l = DLine.Substring(34, 2);
            DAes = DLine.Substring(38, 2);

            TempUL = 110;

            AAe0 = ALine.Substring(0, 8);
            AAe1 = ALine.Substring(8, 8);
            AAe2 = ALine.Substring(16, 8);
            AAe3 = ALine.Substring(24, 8);
            AAtc50h = ALine.Substring(32, 2);
            AAtc50l = ALine.Substring(34, 2);
            AAes = ALine.Substring(38, 2);

            // Entry 0 takes the DEXT fields and entry 1 takes the AEXT fields.
            for (Int32 i = 0; i < 2; i++)
            {
                LinBlock[i].Active = true;
                if (i == 0)
                    tempi = Convert.ToInt32(DAe0, 16);
                else
                    tempi = Convert.ToInt32(AAe0, 16);

                // Base-16 ToInt32 reads the digits as two's complement, so "40000000" gives about
                // 0.5 and "C0000000" about -0.5.
                LinBlock[i].A = Convert.ToDouble(tempi);
                LinBlock[i].A /= Int32.MaxValue;
                if (LinBlock[i].A > 1)
                    LinBlock[i].A -= 2;

                if (i == 0)
                    tempi = Convert.ToInt32(DAe1, 16);
                else
                    tempi = Convert.ToInt32(AAe1, 16);

                LinBlock[i].B = Convert.ToDouble(tempi);
                LinBlock[i].B /= Int32.MaxValue;
                if (LinBlock[i].B > 1)
                    LinBlock[i].B -= 2;

                if (i == 0)
                    tempi = Convert.ToInt32(DAe2, 16);
                else
                    tempi = Convert.ToInt32(AAe2, 16);

                LinBlock[i].C = Convert.ToDouble(tempi);
                LinBlock[i].C /= Int32.MaxValue;
                if (LinBlock[i].C > 1)
                    LinBlock[i].C -= 2;

                if (i == 0)
                    tempi = Convert.ToInt32(DAe3, 16);
                else
                    tempi = Convert.ToInt32(AAe3, 16);

                LinBlock[i].D = Convert.ToDouble(tempi);
                LinBlock[i].D /= Int32.MaxValue;
                if (LinBlock[i].D > 1)
                    LinBlock[i].D -= 2;

                // ToSByte gives -128..127, so "7F" maps to 1.0, "81" to -1.0 and "80" to about
                // -1.008.
                if (i == 0)
                    tempi = Convert.ToSByte(DAtc50h, 16);
                else
                    tempi = Convert.ToSByte(AAtc50h, 16);

                tempd = Convert.ToDouble(tempi);
                LinBlock[i].TC50H = tempd / 127;

                if (i == 0)
                    tempi = Convert.ToSByte(DAtc50l, 16);
                else
                    tempi = Convert.ToSByte(AAtc50l, 16);

                tempd = Convert.ToDouble(tempi);
                LinBlock[i].TC50L = tempd / 127;

                if (LinBlock[i].TC50H > 1)
                    LinBlock[i].TC50H -= 2;

                if (LinBlock[i].TC50L > 1)
                    LinBlock[i].TC50L -= 2;

                if (i == 0)
                    tempi = Convert.ToSByte(DAes, 16);
                else
                    tempi = Convert.ToSByte(AAes, 16);

                tempd = Convert.ToDouble(tempi);
                LinBlock[i].Es = tempd / 127;

                if (LinBlock[i].Es > 1)
                    LinBlock[i].Es -= 2;

            }
            return true;

        }

        /// <summary>
        /// Pin is taken as an offset-binary count centred at 2^23. The method returns true on every
        /// path, and Pout is always assigned.
        /// </summary>
        public Boolean ConvertExtLin(Int32 Partnum, Int32 Pin, Int32 Tin, ref Int32 Pout)
        {
            bool goodflag = true;
            double POD;
            double cubic, square, linear;
            double correction;
            Int32 iCorrection;

            Int32 pin_shifted = Pin - (1 << 23);
            Int32 t_m_trefC = Tin - TrefCounts;

            // Pin 8388608 gives 0 and Pin 16777215 gives 1.
            POD = pin_shifted;
            POD /= (1 << 23) - 1;
            cubic = LinBlock[Partnum].A * POD * POD * POD;
            square = LinBlock[Partnum].B * POD * POD;
            linear = LinBlock[Partnum].C * POD;

            correction = cubic + square + linear + LinBlock[Partnum].D;

            // correction at +25C
            correction = POD + correction;
            // With POD 0 and D 0 the result is 8388608; the cast truncates toward zero.
            iCorrection = (Int32)(correction * ((1 << 23) - 1));
            iCorrection += (1 << 23);

            // When Es is zero, Pout keeps the count corrected only at +25C.
            if (LinBlock[Partnum].Es != 0)
            {
                //temperature coefficient estimation
                //a: orientation
                double a = (correction + 1) / 2;
                //b: temp sensitive factor
                double b;


                if (t_m_trefC > 0)
                    b = LinBlock[Partnum].TC50H;
                else
                    b = LinBlock[Partnum].TC50L;

                //new P
                double c;
                double h;

                // c is the distance of a from mid-scale, from 0 to 0.5. At the ends of the range
                // it shrinks the temperature term by 1.25 times Es.
                if (a > 0.5)
                {
                    c = a - 0.5;
                } else
                {
                    c = 0.5 - a;
                }

                h = (1.0 - LinBlock[Partnum].Es*2.5* c) * b * t_m_trefC / TC50Scale;

                double newP = a - h;
                // This path scales the 0..1 fraction by 2^24-1 instead of re-centring, which gives
                // nearly the same counts. At Tin equal to TrefCounts with correction 0, a is 0.5
                // and the output is 8388607, one below the Es-zero result.
                Int32 newPP = (Int32)(newP * ((1 << 24) - 1));
                iCorrection = newPP;
            }


            Pout = iCorrection;
            return goodflag;

        }
    }
}
