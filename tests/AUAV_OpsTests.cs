/*
 * Checks the AUAV_Ops conversion math on hand-set coefficients, and checks its serial reads
 * against a Python board stub started for each test. The ConvertExtLin tests set LinBlock fields
 * and compare Pout with hand-traced values. The serial tests write canned reply lines to a temp
 * file, start the stub on a unique temp path, open that path as a SerialPort and run one call. An
 * empty reply file models a board that never answers.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Ports;
using System.Threading;
using Xunit;

namespace AUAVEval
{
    public class AUAV_OpsTests
    {
        [Fact]
        public void ConvertExtLin_Es0_AddsCubicToPod()
        {
            AUAV_Ops ops = new AUAV_Ops();
            Int32 Pout = 0;
            ops.LinBlock[0].A = 0.125;
            ops.LinBlock[0].B = -0.25;
            ops.LinBlock[0].C = 0.0625;
            // Pin 2^24-1: POD = 1; correction = 1 + 0.125 - 0.25 + 0.0625 = 0.9375;
            // 0.9375 * 8388607 = 7864319.0625 -> 7864319, + 8388608 = 16252927.
            Assert.True(ops.ConvertExtLin(0, 16777215, 0, ref Pout));
            Assert.Equal(16252927, Pout);
        }

        [Fact]
        public void ConvertExtLin_Es_PicksTC50BySignOfTemperature()
        {
            AUAV_Ops ops = new AUAV_Ops();
            Int32 Pout = 0;
            ops.LinBlock[1].Es = 0.5;
            ops.LinBlock[1].TC50H = 0.5;
            ops.LinBlock[1].TC50L = -0.25;
            // Pin 2^24-1: correction = 1, a = 1, c = 0.5, 1 - 0.5 * 2.5 * 0.5 = 0.375.
            // Tin = TrefCounts + 1677722: h = 0.375 * 0.5 * 1677722 / 1.677722e9 = 0.0001875;
            // 0.9998125 * 16777215 = 16774069.27 -> 16774069.
            ops.ConvertExtLin(1, 16777215, 7576807 + 1677722, ref Pout);
            Assert.Equal(16774069, Pout);
            // Tin = TrefCounts - 1677722: h = 0.375 * -0.25 * -1677722 / 1.677722e9 = 0.00009375;
            // 0.99990625 * 16777215 = 16775642.14 -> 16775642.
            ops.ConvertExtLin(1, 16777215, 7576807 - 1677722, ref Pout);
            Assert.Equal(16775642, Pout);
        }

        [Fact]
        public void GetPRange_ReadsBothRanges()
        {
            ushort Drange = 0, Arange = 0;
            // The reply carries both ranges as hex after RID: 1A for Drange, then 05 for Arange.
            Assert.True(WithBoard("RID 1A05\n", spt => new AUAV_Ops().GetPRange(spt, ref Drange, ref Arange)));
            Assert.Equal(0x1A, Drange);
            Assert.Equal(0x05, Arange);
        }

        [Fact]
        public void CheckExtLin_FillsDFromDEXTAndAFromAEXT()
        {
            AUAV_Ops ops = new AUAV_Ops();
            Int32 TempUL = 0;
            string replies = "DEXT 40000000C000000000000000200000007F800040\n"
                + "AEXT 0000000020000000C0000000E0000000C0400081\n";
            Assert.True(WithBoard(replies, spt => ops.CheckExtLin(spt, ref TempUL)));
            Assert.Equal(110, TempUL);
            // Words are divided by 2^31-1 (0x40000000 -> 0.5), bytes are signed and divided by 127.
            AssertBlock(ops.LinBlock[0], 0.5, -0.5, 0, 0.25, 1, -128 / 127.0, 64 / 127.0);
            AssertBlock(ops.LinBlock[1], 0, 0.25, -0.5, -0.25, -64 / 127.0, 64 / 127.0, -1);
        }

        [Fact]
        public void SilentBoard_ReturnsFalse()
        {
            ushort Drange = 0, Arange = 0;
            Int32 TempUL = 0;
            AUAV_Ops ops = new AUAV_Ops();
            // No line ever arrives, so each call is expected to return false rather than hang. The
            // port's one-second read timeout bounds each wait.
            Assert.False(WithBoard("", spt => ops.GetPRange(spt, ref Drange, ref Arange)));
            Assert.False(WithBoard("", spt => ops.CheckExtLin(spt, ref TempUL)));
        }

        private static void AssertBlock(LinBlock_t lb, double A, double B, double C, double D, double TC50H, double TC50L, double Es)
        {
            Assert.True(lb.Active);
            // Fields are paired by position and then compared to nine decimal places, so divided
            // values such as -128/127 need not match bit for bit.
            double[] expected = { A, B, C, D, TC50H, TC50L, Es };
            double[] actual = { lb.A, lb.B, lb.C, lb.D, lb.TC50H, lb.TC50L, lb.Es };
            for (Int32 i = 0; i < expected.Length; i++)
                Assert.Equal(expected[i], actual[i], 9);
        }

        // Runs call against stubs/evalboard.py on a port of its own, opened as the main window does.
        private static bool WithBoard(string replies, Func<SerialPort, bool> call)
        {
            // A GUID suffix gives each test its own port path, so concurrent tests do not collide.
            // The reply file sits beside it with a .txt extension.
            string port = Path.Combine(Path.GetTempPath(), "ttyAUAV" + Guid.NewGuid().ToString("N"));
            File.WriteAllText(port + ".txt", replies);
            // The stub is found four directories above the test output folder, so the tests depend
            // on the usual build output layout.
            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/evalboard.py");
            // The stub gets the port path and the reply file path as its two arguments.
            Process board = Process.Start("python3", script + " " + port + " " + port + ".txt");
            try
            {
                // Polls up to 100 times at 50 ms, about five seconds, for the stub to create the
                // port path. If the path never appears, Open is attempted anyway.
                for (Int32 i = 0; i < 100 && !File.Exists(port); i++)
                    Thread.Sleep(50);
                // Disposing closes the port before the finally block kills the stub.
                using (SerialPort spt = new SerialPort(port))
                {
                    spt.ReadTimeout = 1000;
                    spt.Open();
                    return call(spt);
                }
            }
            finally
            {
                // The stub is killed and both temp files are deleted even when Open or the call
                // throws.
                board.Kill();
                File.Delete(port);
                File.Delete(port + ".txt");
            }
        }
    }
}
